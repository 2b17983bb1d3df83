/*
 * Loopback tests of Server, Client and Connection. TestServer listens on a port the system picks
 * and queues each server-side session that its factory builds, while Peer plays both the player
 * and the session. Peer answers any login request and queues every packet it receives, so a test
 * can check both ends. Each wait is bounded by WAIT so that a fault fails the test instead of
 * hanging it. The shared static state (CRYPT_FORCE_OFF and DupleChecker) means the tests run one
 * after another.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetworkLibrary.Login;
using NetworkLibrary.Server;
using Xunit;

namespace NetworkLibrary.Tests
{
	// CRYPT_FORCE_OFF는 static이라 이 클래스의 테스트는 차례로 돈다.
	public class NetworkTests
	{
		/// <summary>
		/// Milliseconds allowed for each wait.
		/// </summary>
		const int WAIT = 5000;

		static T Take<T>(BlockingCollection<T> items)
		{
			// Fails with a message when nothing arrives within WAIT.
			Assert.True(items.TryTake(out T item, WAIT), "nothing arrived in time");
			return item;
		}

		// 게임 서버가 하듯 InstantiateClient를 오버라이드한 서버. 포트는 시스템이 고른다.
		class TestServer : Server.Server
		{
			/// <summary>
			/// InstantiateClient fills this on the accept path, and Join and ConnectSocket take
			/// from it. A session pairs with its connect only because each test connects one socket
			/// at a time.
			/// </summary>
			public BlockingCollection<Peer> sessions = new BlockingCollection<Peer>();
			/// <summary>
			/// Builds the session for an accepted socket; returning null rejects that socket.
			/// </summary>
			Func<Socket, Peer> make;

			/// <summary>
			/// Port 0 lets the system choose. Accepting starts in the constructor, so connecting
			/// right after new succeeds.
			/// </summary>
			public TestServer(Func<Socket, Peer> make) : base("127.0.0.1", 0, new LoginPacket(), 10)
			{
				this.make = make;
				AcceptClient();
			}

			/// <summary>
			/// Reads the chosen port back from the listening socket.
			/// </summary>
			public int Port { get { return ((IPEndPoint)m_serverSocket.LocalEndPoint).Port; } }

			// 플레이어 하나를 접속시키고 서버 쪽 세션을 받는다.
			public Peer Join(bool useEncrypt, out Peer session)
			{
				var player = new Peer(Port);
				player.Connect(useEncrypt);
				session = Take(sessions);
				return player;
			}

			// 맨 소켓 하나를 접속시키고 서버 쪽 세션을 받는다.
			public Socket ConnectSocket(out Peer session)
			{
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.Connect("127.0.0.1", Port);
				session = Take(sessions);
				return socket;
			}

			public override Client InstantiateClient(Socket socket)
			{
				// A null session is not queued; the server gets null and closes that socket.
				Peer session = make(socket);
				if (session != null)
					sessions.Add(session);
				return session;
			}
		}

		// 서버의 세션이자 플레이어. 로그인 요청에는 결과와 새 guid로 답한다.
		class Peer : Client
		{
			/// <summary>
			/// Every received packet, requests included.
			/// </summary>
			public BlockingCollection<Packet.PKS_PACKET> packets = new BlockingCollection<Packet.PKS_PACKET>();
			/// <summary>
			/// Set when the key exchange finishes.
			/// </summary>
			public ManualResetEventSlim crypt = new ManualResetEventSlim();
			public ManualResetEventSlim disconnected = new ManualResetEventSlim();

			/// <summary>
			/// Server side: wraps an accepted socket, with raw mode and encryption chosen by the
			/// test.
			/// </summary>
			public Peer(Socket socket, bool useRawPacket, bool useEncrypt) : base(socket, new LoginPacket(), useRawPacket, useEncrypt, false) { }

			/// <summary>
			/// Player side, named "player", connected later by Connect.
			/// </summary>
			public Peer(int port) : base(new LoginPacket(), "127.0.0.1", port, "player") { }

			public void Connect(bool useEncrypt)
			{
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				socket.Connect(pConnectInfo.strIP, pConnectInfo.iPort);
				InitClient(socket, false, useEncrypt, false);
			}

			public override void OnInitCryptCallBack() { crypt.Set(); }

			public override void OnDisconnected() { disconnected.Set(); }

			/// <summary>
			/// A login request is answered before it is queued, so the reply may reach the player
			/// before the test takes the request.
			/// </summary>
			public override void ProcessPacket(Packet.PKS_PACKET packet)
			{
				if (packet is LoginPacket.PKS_CS_REQ_LOGIN)
				{
					var reply = new LoginPacket.PKS_SC_REQ_LOGIN();
					reply.result.n = 1;
					reply.guid.guid = Guid.NewGuid();
					SendPacket(reply, false);
				}
				packets.Add(packet);
			}
		}

		static LoginPacket.PKS_CS_REQ_LOGIN Request(string id)
		{
			var req = new LoginPacket.PKS_CS_REQ_LOGIN();
			req.id.str = id;
			req.pw.str = "pw";
			return req;
		}

		/// <summary>
		/// Checks both ends: the session receives the id that was sent, and the player gets result
		/// 1 with a new guid.
		/// </summary>
		static void LoginExchange(Peer player, Peer session, string id)
		{
			Assert.True(player.SendPacket(Request(id)));
			Assert.Equal(id, Assert.IsType<LoginPacket.PKS_CS_REQ_LOGIN>(Take(session.packets)).id.str);
			var reply = Assert.IsType<LoginPacket.PKS_SC_REQ_LOGIN>(Take(player.packets));
			Assert.Equal(1, reply.result.n);
			Assert.NotEqual(Guid.Empty, reply.guid.guid);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void LoginOverLoopback(bool useEncrypt)
		{
			// The session's encryption setting matches the player's, since both ends must agree.
			var server = new TestServer(s => new Peer(s, false, useEncrypt));
			var player = server.Join(useEncrypt, out Peer session);

			if (useEncrypt)
			{
				// Both sides must finish the key exchange before any login is sent.
				Assert.True(player.crypt.Wait(WAIT));
				Assert.True(session.crypt.Wait(WAIT));

				// 복호화되지 않는 패킷은 버려지고 수신은 이어진다.
				byte[] bad = new byte[2 + 15];
				Util.ShortToByteArr(15, bad, 0);
				// The bad packet goes out on the bare socket, skipping encryption; the logins
				// after it show that receiving went on.
				player.pConnect.socket.Send(bad);
			}
			LoginExchange(player, session, "alice");
			// A Korean id checks that non-ASCII text survives the encrypted round trip.
			LoginExchange(player, session, "앨리스");
		}

		[Fact]
		public void BadKeyPacketClosesTheConnection()
		{
			var server = new TestServer(s => new Peer(s, false, true));
			Socket socket = server.ConnectSocket(out Peer session);

			// A 496-byte zero payload in place of the key packet must make the session drop the
			// connection without finishing the key exchange.
			byte[] bad = new byte[2 + 496];
			Util.ShortToByteArr(496, bad, 0);
			socket.Send(bad);

			Assert.True(session.disconnected.Wait(WAIT));
			Assert.False(session.crypt.IsSet);
		}

		[Fact]
		public void CryptForceOffTalksInTheClear()
		{
			// Static, so it affects every connection made while it is set; finally clears it for
			// the later tests.
			Connection.CRYPT_FORCE_OFF = true;
			try
			{
				var server = new TestServer(s => new Peer(s, false, true));
				var player = server.Join(true, out Peer session);

				LoginExchange(player, session, "alice");
				// With encryption forced off, neither side's crypt callback fires.
				Assert.False(player.crypt.IsSet || session.crypt.IsSet);
			}
			finally
			{
				Connection.CRYPT_FORCE_OFF = false;
			}
		}

		[Fact]
		public void RawPacketArrivesWithItsBytes()
		{
			// Only the session is in raw mode.
			var server = new TestServer(s => new Peer(s, true, false));
			var player = server.Join(false, out Peer session);

			byte[] raw = new LoginPacket().ConvertToRawByteBuff(Request("alice"));
			// 14바이트가 안 되는 raw 패킷은 버려진다.
			Assert.True(player.pConnect.SendRawPacket(new byte[4]));
			Assert.True(player.pConnect.SendRawPacket(raw));

			Packet.PKS_PACKET got = Take(session.packets);
			Assert.Equal((int)LoginPacket.SUB.PK_CS_REQ_LOGIN, got.GetSUB());
			// The raw packet keeps its exact bytes, and its sub code can still be read.
			Assert.Equal(raw, got.GetRawData());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void QueueModeConnection(bool useEncrypt)
		{
			var server = new TestServer(s => new Peer(s, false, useEncrypt));
			// The session is not needed; the test drives its own Connection on this socket.
			Socket socket = server.ConnectSocket(out _);
			// 서버의 키가 이미 와 있을 때 Listen한다.
			Assert.True(!useEncrypt || SpinWait.SpinUntil(() => socket.Available > 0, WAIT));

			var initialized = new ManualResetEventSlim();
			// The close callback does nothing, so only the initialized callback is observed.
			var connection = new Connection(socket, new LoginPacket(), () => { }, false, useEncrypt, false);
			// Set before Listen, so an initialization during Listen is not missed.
			connection.SetInitializedCallBack(initialized.Set);
			connection.Listen();
			Assert.True(!useEncrypt || initialized.Wait(WAIT));

			for (int i = 0; i < 2; i++)
			{
				Assert.True(connection.SendPacketSync(Request("alice")));
				Packet.PKS_PACKET reply = null;
				// Queue mode hands over packets only through GetPacketFromQueue, so it is polled.
				Assert.True(SpinWait.SpinUntil(() => (reply = connection.GetPacketFromQueue()) != null, WAIT));
				Assert.IsType<LoginPacket.PKS_SC_REQ_LOGIN>(reply);
				// PostRecv is called after each reply is taken; the second pass checks that a
				// reply still arrives after that call.
				connection.PostRecv();
			}
		}

		[Fact]
		public void SendPacketSyncEndsWhenThePeerClosesMidPacket()
		{
			var server = new TestServer(s => new Peer(s, false, false));
			Socket socket = server.ConnectSocket(out Peer session);

			// 길이의 첫 바이트만 보내고 끊는다.
			session.pConnect.socket.Send(new byte[] { 5 });
			// The session closes right after the first byte of the length, leaving a half-read
			// length for the peer.
			session.Disconnect();
			// Waits until that byte has reached the client socket.
			Assert.True(SpinWait.SpinUntil(() => socket.Available > 0, WAIT));

			var closed = new ManualResetEventSlim();
			var connection = new Connection(socket, new LoginPacket(), closed.Set, false, false, false);
			// The send runs on a background thread, so a blocked call cannot keep the test process
			// alive.
			var send = new Thread(() => connection.SendPacketSync(Request("alice"))) { IsBackground = true };
			send.Start();
			// The call must return and the close callback must fire, since the peer closed partway
			// through a packet.
			Assert.True(send.Join(WAIT));
			Assert.True(closed.IsSet);
		}

		[Fact]
		public void NullFromInstantiateClientClosesThatSocketOnly()
		{
			int accepted = 0;
			// Interlocked counts accepts, so only the first socket is rejected with null.
			var server = new TestServer(s => Interlocked.Increment(ref accepted) == 1 ? null : new Peer(s, false, false));
			var rejected = new Peer(server.Port);
			rejected.Connect(false);
			// The rejected player sees its connection closed.
			Assert.True(rejected.disconnected.Wait(WAIT));

			var player = new Peer(server.Port);
			player.Connect(false);
			// The server still accepts after a rejection, and the next player logs in normally.
			LoginExchange(player, Take(server.sessions), "bob");

			// 이미 쓰이는 포트에는 서버를 열 수 없다.
			Assert.Throws<SocketException>(() => new Server.Server("127.0.0.1", server.Port, new LoginPacket(), 10));
		}

		[Fact]
		public void DisconnectAndZeroLengthDropThePeer()
		{
			var server = new TestServer(s => new Peer(s, false, false));
			var player = server.Join(false, out Peer session);
			// 연결을 만들지 못한 InitClient는 쓰던 연결을 그대로 둔다.
			player.InitClient(null, false, false, false);
			// A login on the old connection proves it was kept.
			LoginExchange(player, session, "alice");
			player.Disconnect();
			// A player's Disconnect reaches the session's OnDisconnected.
			Assert.True(session.disconnected.Wait(WAIT));

			player = server.Join(false, out session);
			player.pConnect.SendTest();
			// After SendTest the session must disconnect and report itself not alive.
			Assert.True(session.disconnected.Wait(WAIT));
			Assert.False(session.IsAlive());

			// 접속되지 않은 소켓으로는 살아 있지 않은 클라이언트가 된다.
			player = new Peer(server.Port);
			// The socket was never connected.
			player.InitClient(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), false, false, false);
			Assert.False(player.IsAlive());
		}

		[Fact]
		public void DupleCheckerKicksTheFirstClient()
		{
			// Called before any AddClient in this test.
			DupleChecker.Initialize();
			var server = new TestServer(s => new Peer(s, false, false));
			var first = server.Join(false, out Peer firstSession);
			server.Join(false, out Peer secondSession);

			DupleChecker.AddClient("alice", firstSession);
			// A second AddClient under the same id kicks the first client; only the newer session
			// stays alive.
			DupleChecker.AddClient("alice", secondSession);
			Assert.True(first.disconnected.Wait(WAIT));
			Assert.True(secondSession.IsAlive());
			// RemoveDupleClient is true once for a kicked client, then false, and false for the
			// current holder.
			Assert.True(DupleChecker.RemoveDupleClient(firstSession));
			Assert.False(DupleChecker.RemoveDupleClient(firstSession));
			Assert.False(DupleChecker.RemoveDupleClient(secondSession));

			// 같은 id가 두 스레드에서 동시에 들어오면 하나만 남고 다른 하나는 끊긴다.
			var a = new Client[10000];
			var b = new Client[10000];
			for (int i = 0; i < a.Length; i++)
			{
				a[i] = new Client(new LoginPacket(), "127.0.0.1", 0, "");
				b[i] = new Client(new LoginPacket(), "127.0.0.1", 0, "");
			}
			// Each round, both threads pass the barrier together and then add the same id "race" +
			// i, so the adds collide.
			var start = new Barrier(2);
			Action<Client[]> add = clients =>
			{
				try
				{
					for (int i = 0; i < clients.Length; i++)
					{
						start.SignalAndWait();
						DupleChecker.AddClient("race" + i, clients[i]);
					}
				}
				finally
				{
					// Leaving the barrier in finally keeps the other thread from blocking forever
					// if this one throws.
					start.RemoveParticipant();
				}
			};
			Parallel.Invoke(() => add(a), () => add(b));
			for (int i = 0; i < a.Length; i++)
				Assert.True(DupleChecker.RemoveDupleClient(a[i]) != DupleChecker.RemoveDupleClient(b[i]));
		}

		[Fact]
		public void SetConInfoTakesOnlyTheFirstCall()
		{
			var client = new Client(new LoginPacket(), "127.0.0.1", 0, "");
			Assert.True(client.SetConInfo(2, 1, 3, "login"));
			// Only the first call is accepted; the second returns false and the name stays
			// "login".
			Assert.False(client.SetConInfo(4, 1, 3, "other"));
			Assert.Equal("login", client.pConnectInfo.strName);
		}
	}
}
