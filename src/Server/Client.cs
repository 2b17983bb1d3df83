/*
 * Wraps one connection behind a set of overridable handlers. An accepted socket goes through the
 * socket constructor, which records the remote address and starts listening at once. An outgoing
 * client is built from an address first and gets its Connection only when InitClient is called
 * with a socket. Received packets arrive through ProcessPacket(object), which hands them to the
 * typed handler and then asks the connection for the next receive. Endpoint and state queries
 * return empty values until a connection exists.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Text;

namespace NetworkLibrary.Server 
{
	public class Client
	{
		protected Connection 		m_connection;
		protected Packet			PacketUtil;
		 
		protected CConnectInfo		m_pConnectInfo;

		// client가 나를 가지고 서버에 접속할 때 쓰는 생성자.
		public Client( Packet packetType, string strAddress, int iPort, string strName )
		{
			PacketUtil = packetType;
			m_pConnectInfo = new CConnectInfo( strAddress, iPort, strName );
		}

		/// <summary>
		/// When encryption is on, the crypt callback is registered and m_bIsConnector is set before
		/// Listen is called. A SocketException while reading the remote endpoint or building the
		/// connection is only logged.
		/// </summary>
		public Client( Socket clientSocket, Packet packetType, bool useRawPacket, bool useEncrypt, bool usePacketVersioning )
		{
			try
			{
				IPEndPoint endPoint = (IPEndPoint)clientSocket.RemoteEndPoint;
				string endPointIP = endPoint.Address.ToString();
				int endPointPort = endPoint.Port;
				m_pConnectInfo = new CConnectInfo( endPointIP, endPointPort, "" );

				m_connection = new Connection( clientSocket
											 , packetType
											 , OnDisconnected
											 , useRawPacket
											 , useEncrypt
											 , usePacketVersioning
											 , this );

				if( useEncrypt )
				{
					SetInitializedCallBack( OnInitCryptCallBack );
					m_connection.m_bIsConnector = true;
				}
			}
			catch(SocketException ex)
			{
				Log.PrintError(ex.ToString());
			}

			PacketUtil = packetType;
			if( m_connection != null )
				m_connection.Listen();
		}

		// connector용
		public virtual void OnInitCryptCallBack()
		{
			Console.WriteLine( "OnInitCryptCallBack" );
		}

		// connectInfo정보를 셋팅한다.
		public bool SetConInfo( byte btType, byte btManageType, short sServerIdx, string strName )
		{
			if( m_pConnectInfo == null )
				return false;

			// Connection details can be set only while btType is still 0, which marks them as
			// unset. A first call with btType 2 returns true and a repeat returns false; a call
			// passing btType 0 leaves the slot open for a later call.
			if( m_pConnectInfo.btType != 0 )
				return false;

			m_pConnectInfo.btType = btType;
			m_pConnectInfo.btManageType = btManageType;
			m_pConnectInfo.sServerIdx = sServerIdx;
			m_pConnectInfo.strName = strName;

			return true;
		}

		public void InitClient( Socket clientSocket, bool useRawPacket, bool useEncrypt, bool usePacketVersioning )
		{
			try
			{
				m_connection = new Connection( clientSocket
											 , PacketUtil
											 , OnDisconnected
											 , useRawPacket
											 , useEncrypt
											 , usePacketVersioning
											 , this );

				// Unlike the accepting constructor, this path does not set m_bIsConnector.
				if( useEncrypt )
				{
					SetInitializedCallBack( OnInitCryptCallBack );
				}
				m_connection.Listen();
			}
			catch(SocketException ex)
			{
				Log.PrintError(ex.ToString());
			}
			catch(Exception ex)
			{
				Log.PrintError(ex.ToString());
			}
		}

		public virtual void OnInitialized()
		{
			Console.WriteLine( "OnInitialized" );
		}

		// 상속계층을 통해 구현.
		public virtual void Update()
		{
		}

		public virtual void ExitApplication()
		{
		}

		public string GetRemoteEndPointIP()
		{
			if (m_connection == null)
			{
				return "";
			}
			return m_connection.GetRemoteEndPointIP();
		}

		public int GetRemoteEndPointPort()
		{
			if (m_connection == null)
			{
				return 0;
			}
			return m_connection.GetRemoteEndPointPort();
		}

		public string GetLocalEndPointIP()
		{
			if (m_connection == null)
			{
				return "";
			}
			return m_connection.GetLocalEndPointIP();
		}

		public int GetLocalEndPointPort()
		{
			if (m_connection == null)
            {
                return 0;
            }
			return m_connection.GetLocalEndPointPort();
		}

		public void SetInitializedCallBack(Action initializedCallBack)
		{
			if (m_connection != null)
			{
				m_connection.SetInitializedCallBack(initializedCallBack);
			}
		}

		public bool IsAlive()
		{
			if (m_connection == null)
			{
				return false;
			}
			return m_connection.IsAlive();
		}
		
		public void Disconnect()
		{
			if( m_connection != null )
			{
				try
				{
					// An ObjectDisposedException from an already closed socket is swallowed, so
					// repeated calls do not throw it.
					m_connection.Disconnect();
				}
				catch(ObjectDisposedException)
				{
				}
			}
		}

		public virtual void OnDisconnected()
		{
		}

		// C#문제로 파라메터를 Packet으로 넘긴다.
		public virtual void ProcessPacket(Packet.PKS_PACKET packet)
		{
		}

		// C#문제로 파라메터를 Packet으로 넘긴다.
		public void ProcessPacket(object packetobj)
		{
			// The cast throws InvalidCastException for anything that is not a PKS_PACKET, and
			// PostRecv is then skipped.
			Packet.PKS_PACKET packet = ( Packet.PKS_PACKET )packetobj;

			// The argument's static type is PKS_PACKET, so this calls the virtual overload rather
			// than recursing. PostRecv runs only after that handler returns, so each packet is
			// handled before the next receive is posted.
			ProcessPacket( packet );

			m_connection.PostRecv();
		}

		public CConnectInfo	pConnectInfo
		{
			get {return m_pConnectInfo;}
			set {m_pConnectInfo = value;}
		}

		public Connection pConnect
		{
			get {return m_connection;}
			set {m_connection = value;}
		}

		public bool	SendPacket( Packet.PKS_PACKET packet, bool bDispose = true )
		{
			return m_connection.SendPacket( packet, bDispose );
		}

		const string strFormat = "{0} [len:{1}] [sup:{2}] [sub:{3}] [ver:{4}] [err:{5}] [data:{6}]";

		public void PrintPacketInfo( string msg, Packet.PKS_PACKET packet )
		{
			byte[] buff = PacketUtil.ConvertToByteBuff( packet );
			// len leaves out two bytes of the converted buffer, so a 10-byte buffer reports len 8.
			int len = buff.Length - 2;

			int sup = packet.GetSUP();
			int sub = packet.GetSUB();
			int version = packet.GetPacketVersion();
			Int16 sErr	= packet.sError;

			Log.PrintLog( string.Format( strFormat, msg, len, sup, sub, version, sErr, ConvertToHexString( buff ) ) );
		}

		/// <summary>
		/// Each byte becomes two uppercase hex digits followed by a colon, so {0x0A, 0xFF} gives
		/// "0A:FF:" with a trailing colon, and an empty array gives an empty string.
		/// </summary>
		public static string ConvertToHexString( byte[] buff )
		{
			StringBuilder sb = new StringBuilder();
			foreach ( byte b in buff )
			{
				sb.Append( string.Format( CultureInfo.InvariantCulture
					, "{0:X2}:"
					, b
					)
				);
			}
			return sb.ToString();
		} 

		public void OutputDebugPacket( string msg, Packet.PKS_PACKET packet )
		{
			byte[] buff = PacketUtil.ConvertToByteBuff( packet );

			int sup = packet.GetSUP();
			int sub = packet.GetSUB();
			int version = packet.GetPacketVersion();
			Int16 sErr	= packet.sError;

			System.Diagnostics.Debug.WriteLine( string.Format( strFormat, msg, buff.Length - 2, sup, sub, version, sErr, ConvertToHexString( buff ) ) );
		}
	}
}
