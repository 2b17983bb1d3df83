/*
 * 예제: 로그인 서버 하나와 플레이어들.
 * The server listens on the address given as the first argument (default 127.0.0.1) and on
 * NetworkSetting.gameServerPorts[0]; each of its sessions encrypts, answers PKS_CS_REQ_LOGIN with
 * PKS_SC_REQ_LOGIN and registers the id with DupleChecker. Then one player per remaining argument
 * (default: alice bob alice) connects, waits for the key exchange and logs in. A second login under
 * one id kicks the first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using NetworkLibrary.Login;
using NetworkLibrary.Server;

namespace NetworkLibrary.Example
{
	// 접속마다 암호화하는 LoginSession을 만드는 로그인 서버.
	public class LoginServer : Server.Server
	{
		public LoginServer( string serverIP, int serverPort ) : base( serverIP, serverPort, new LoginPacket(), 10 )
		{
		}

		public override Client InstantiateClient( Socket socket )
		{
			return new LoginSession( socket, m_packetType );
		}
	}

	public class LoginSession : Client
	{
		private string m_id;

		public LoginSession( Socket socket, Packet packetType ) : base( socket, packetType, false, true, false )
		{
		}

		public override void ProcessPacket( Packet.PKS_PACKET packet )
		{
			LoginPacket.PKS_CS_REQ_LOGIN req = packet as LoginPacket.PKS_CS_REQ_LOGIN;
			if( req == null )
				return;

			m_id = req.id.str;
			DupleChecker.AddClient( m_id, this );

			LoginPacket.PKS_SC_REQ_LOGIN reply = new LoginPacket.PKS_SC_REQ_LOGIN();
			reply.result.n = 1;
			reply.guid.guid = Guid.NewGuid();
			SendPacket( reply );
		}

		public override void OnDisconnected()
		{
			// 중복 접속으로 끊긴 세션은 이미 새 세션이 id를 가지고 있다.
			if( DupleChecker.RemoveDupleClient( this ) == false )
				DupleChecker.RemoveClient( m_id );
		}
	}

	public class Player : Client
	{
		public ManualResetEventSlim initCrypt = new ManualResetEventSlim();
		public ManualResetEventSlim loggedIn = new ManualResetEventSlim();
		public ManualResetEventSlim disconnected = new ManualResetEventSlim();

		public Player( string strAddress, int iPort, string strName ) : base( new LoginPacket(), strAddress, iPort, strName )
		{
		}

		public override void OnInitCryptCallBack()
		{
			initCrypt.Set();
		}

		public override void ProcessPacket( Packet.PKS_PACKET packet )
		{
			LoginPacket.PKS_SC_REQ_LOGIN reply = packet as LoginPacket.PKS_SC_REQ_LOGIN;
			if( reply == null )
				return;

			Log.PrintLog( string.Format( "{0} logged in: result {1}, guid {2}", pConnectInfo.strName, reply.result.n, reply.guid.guid ) );
			loggedIn.Set();
		}

		public override void OnDisconnected()
		{
			Log.PrintLog( string.Format( "{0} (port {1}) disconnected", pConnectInfo.strName, GetLocalEndPointPort() ) );
			disconnected.Set();
		}
	}

	class Program
	{
		const int WAIT = 5000;

		static int Main( string[] args )
		{
			string ip = args.Length > 0 ? args[0] : "127.0.0.1";
			string[] ids = args.Length > 1 ? args[1..] : new string[] { "alice", "bob", "alice" };
			int port = NetworkSetting.gameServerPorts[0];

			DupleChecker.Initialize();
			LoginServer server = new LoginServer( ip, port );
			server.AcceptClient();

			List<Player> players = new List<Player>();
			foreach( string id in ids )
			{
				Player player = new Player( ip, port, id );
				Socket socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
				socket.Connect( player.pConnectInfo.strIP, player.pConnectInfo.iPort );
				player.InitClient( socket, false, true, false );

				if( player.initCrypt.Wait( WAIT ) == false )
				{
					Log.PrintError( id + ": no key exchange" );
					return 1;
				}

				LoginPacket.PKS_CS_REQ_LOGIN req = new LoginPacket.PKS_CS_REQ_LOGIN();
				req.id.str = id;
				req.pw.str = "pw";
				req.devid.str = "device-" + players.Count;
				player.SendPacket( req );

				if( player.loggedIn.Wait( WAIT ) == false )
				{
					Log.PrintError( id + ": no login reply" );
					return 1;
				}
				players.Add( player );
			}

			// 같은 id로 나중에 로그인한 플레이어가 있으면 먼저 로그인한 쪽은 끊긴다.
			for( int i = 0; i < players.Count; i++ )
			{
				if( Array.IndexOf( ids, ids[i], i + 1 ) >= 0 && players[i].disconnected.Wait( WAIT ) == false )
				{
					Log.PrintError( ids[i] + ": was not kicked" );
					return 1;
				}
			}
			return 0;
		}
	}
}
