/*
 * The constructor opens a non-blocking IPv4 TCP listener on the given address. AcceptClient then
 * starts a chain of asynchronous accepts. Each completed accept becomes a Client through the
 * overridable InstantiateClient, and the callback posts a new accept so the number of pending
 * accepts stays constant.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkLibrary.Server 
{
	public class Server
	{
		
		protected string		m_serverIP;
		protected int			m_serverPort;
		protected Socket 		m_serverSocket;
		
		protected Packet		m_packetType;

		public Server(string serverIP, int serverPort, Packet packetType, int backlog)
		{
			m_serverIP = serverIP;
			m_serverPort = serverPort;
            
            m_packetType = packetType;
			
			OpenListeningSocket( backlog );
			Log.PrintLog("Server Initialized");
		}

		// 상속계층을 통해 구현.
		public virtual void OnInitialized()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void ExitApplication()
		{
		}

		public void OpenListeningSocket( int backlog )
		{
			try
			{
				m_serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				IPAddress ip = IPAddress.Parse(m_serverIP);
				IPEndPoint endPoint = new IPEndPoint(ip, m_serverPort);
				m_serverSocket.Bind(endPoint);

				m_serverSocket.Blocking = false;
				m_serverSocket.Listen( backlog );
			}
			catch(SocketException ex)
			{
				Log.PrintError(ex.ToString());
				throw;
			}
			Log.PrintLog("Server Socket Initializing Success");
		}

		public virtual void AcceptCallBack(IAsyncResult ar)
		{
			Socket server = (Socket)ar.AsyncState;

			try
			{
				Socket client = server.EndAccept(ar);

				client.Blocking = false;

				// 로직단에서 오버라이딩 해서 구현해주어어야함.
				Client newClient = InstantiateClient(client);

				// A null from an override rejects the player: the accepted socket is disconnected
				// without reuse and closed, and the accept chain still continues below.
				if (newClient == null)
				{
					// 접속 불가.
					client.Disconnect(false);
					client.Close();
				}
			}
			catch (SocketException ex)
			{// Boost에 비교하면 WSAECONNRESET을 격정하긴 해야함.
				//상대측이 disconnect 해버리는 경우..
				Log.PrintError("SocketException Error : " + ex.Message);
			}
			catch (ObjectDisposedException ex)
			{
				// 이 예외는 서버가 종료되기 때문에 ...  AcceptCallback 콜백에서 생성하는 에러임.
				// 손산이 날리는 것이 아님으로 따로 체크하지 않음.
				Log.PrintError("ObjectDisposedException Error (socket closed!!) : " + ex.Message);
				// Returning here ends this accept chain, which happens once the listening socket
				// is closed; a SocketException, by contrast, is logged and the chain goes on.
				return;
			}

			m_serverSocket.BeginAccept(new AsyncCallback(AcceptCallBack), m_serverSocket);
		}

		public virtual Client InstantiateClient(Socket socket)
		{
			return new Client(socket, m_packetType, false, false, false);
		}

		public void AcceptClient()
		{
			// 외부로 부터 접속 요청을 받습니다.
			// 소켓을 서버에 등록하고 연습요청이 들어오기를 기다립니다.
			// 소켓 접속에 대한 AsyncCallback를 지정하고 GETAccept와 메소드를 지정합니다.
			for (int i =0 ; i < 10 ; ++i)
			{
				// Ten accepts are posted together, and since every callback re-posts one, up to
				// ten connections can be waiting to complete at once.
				m_serverSocket.BeginAccept(new AsyncCallback(AcceptCallBack), m_serverSocket);
			}
		}
	}
}
