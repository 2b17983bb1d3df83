/*
 * Wraps a connected socket and exchanges messages framed by a two-byte length prefix, optionally
 * encrypted after a key exchange. Listen sends this side's key-exchange packet when it initiates,
 * then posts the first header read. Receive runs as a two-phase state machine (header, then body)
 * driven by m_packetSize and m_receivedSize, and hands each finished message either to the server
 * client on the thread pool or to a queue read by GetPacketFromQueue. Once a message is handed
 * off, Receive posts no further read, so PostRecv must be called to resume. Socket failures from
 * reads and sends funnel into DisconnectedEvent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkLibrary
{
    public class Connection
    {
		/// <summary>
		/// Process-wide switch checked in both constructors; when true it overrides useEncrypt for
		/// every connection created afterwards.
		/// </summary>
		public static bool CRYPT_FORCE_OFF = false;

		private Socket m_socket;
        private bool m_bAlive;

		/// <summary>
		/// Body length announced by the current header; 0 means the next completed read still
		/// belongs to the two-byte header.
		/// </summary>
		private int m_packetSize;
		/// <summary>
		/// Bytes received so far into the current buffer, header or body; reset whenever a new
		/// buffer is started.
		/// </summary>
		private int m_receivedSize;

        /// <summary>
        /// True only for connections built with a server client: finished packets then go to that
        /// client's ProcessPacket on the thread pool instead of m_packetQueue.
        /// </summary>
        private bool m_bInvoke;

		private bool m_bUseRawPacket;
		private bool m_bUseEncrypt;

		/// <summary>
		/// Holds packets for polling when m_bInvoke is false; guarded by locking the queue itself.
		/// </summary>
		private Queue<Packet.PKS_PACKET> m_packetQueue;

		/// <summary>
		/// Run once the key exchange completes in Receive.
		/// </summary>
		private Action m_initializedCallBack;
		private Action m_disconnectedCallBack;

		private Packet PacketUtil;

        private Server.Client m_client;

        private CryptoGraphy m_cryptoGraphy;

		/// <summary>
		/// When set before Listen, a connection that has a server client still sends its own
		/// key-exchange packet first and takes the initiating side's path in Receive.
		/// </summary>
		public bool m_bIsConnector;

		public Socket socket { get { return m_socket; } }

		/// <summary>
		/// Given an unconnected socket, the constructor returns early, leaving the socket, queue
		/// and crypto fields null and m_bAlive false; Listen then does nothing, sends return false
		/// and GetPacketFromQueue returns null.
		/// </summary>
		public Connection(Socket socket, Packet packetType, Action disconnectedCallBack, bool useRawPacket, bool useEncrypt, bool usePacketVersioning)
		{
			if (socket.Connected == false)
				return;

			if (CRYPT_FORCE_OFF)
				useEncrypt = false;

            m_socket = socket;
			m_bInvoke = false;
			m_bAlive = true;
			
			m_packetSize = 0;
			m_receivedSize = 0;
			
			m_bUseRawPacket = useRawPacket;
			m_bUseEncrypt = useEncrypt;

            if(m_bUseEncrypt)
            {
				m_cryptoGraphy = new CryptoGraphy();
			}

			m_packetQueue = new Queue<Packet.PKS_PACKET>();

			m_disconnectedCallBack += disconnectedCallBack;

			PacketUtil = packetType;

		}

        /// <summary>
        /// Same as the constructor above, but it binds a server client and sets m_bInvoke, so
        /// received packets are dispatched to that client rather than queued.
        /// </summary>
        public Connection(Socket socket, Packet packetType, Action disconnectedCallBack, bool useRawPacket, bool useEncrypt, bool usePacketVersioning, Server.Client client)
        {
			if (socket.Connected == false)
				return;

			if (CRYPT_FORCE_OFF)
				useEncrypt = false;

			m_socket = socket;
			m_bInvoke = true;
			m_client = client;
			m_bAlive = true;
			
			m_packetSize = 0;
			m_receivedSize = 0;
			
			m_bUseRawPacket = useRawPacket;
			m_bUseEncrypt = useEncrypt;

			if (m_bUseEncrypt)
			{
				m_cryptoGraphy = new CryptoGraphy();
			}

			m_packetQueue = new Queue<Packet.PKS_PACKET>();

			m_disconnectedCallBack += disconnectedCallBack;

			PacketUtil = packetType;
		}

		public void SetClientPacketVersion(int ver)
		{
		}

        public void SetInitializedCallBack(Action initializedCallBack)
		{
			m_initializedCallBack = initializedCallBack;
		}

		public void SetRelay(bool relay)
		{
		}

		/// <summary>
		/// Resets the framing state and starts the first header read. With encryption on, a
		/// connection without a server client, or one marked as connector, first sends its
		/// key-exchange packet; the other side then treats the first message it receives as that
		/// packet.
		/// </summary>
		public void Listen()
        {
			if (m_socket == null)
				return;

            byte[] remote = new byte[2];
			m_packetSize = 0;
			m_receivedSize = 0;
            if (m_bUseEncrypt)
            {
				if (m_client == null || m_bIsConnector)
				{
					//Key Exchange
					byte[] sizeArr = new byte[2];
					byte[] cryptInitPacket = m_cryptoGraphy.MakeInitPacket();
					Util.ShortToByteArr((short)cryptInitPacket.Length, sizeArr, 0);

					try
					{
						// The length prefix is queued before the body; both sends are
						// fire-and-forget, with no completion callback.
						m_socket.BeginSend(sizeArr, 0, sizeArr.Length, SocketFlags.None, null, null);
						m_socket.BeginSend(cryptInitPacket, 0, cryptInitPacket.Length, SocketFlags.None, null, null);
					}
					catch (SocketException)
					{
						DisconnectedEvent();
					}
					catch (ObjectDisposedException)
					{
						DisconnectedEvent();
					}
				}
			}

            try
            {
                m_socket.BeginReceive(remote, 0, 2, SocketFlags.None,
					new AsyncCallback(Receive), remote);
            }
            catch (SocketException)
            {
				DisconnectedEvent();
			}
            catch(ObjectDisposedException)
            {
				DisconnectedEvent();
			}
        }

		/// <summary>
		/// Sends this side's key-exchange packet unconditionally; m_cryptoGraphy exists only when
		/// encryption was enabled at construction.
		/// </summary>
		public void TestEncrypt()
		{
			//Key Exchange
			byte[] sizeArr = new byte[2];
			byte[] cryptInitPacket = m_cryptoGraphy.MakeInitPacket();
			Util.ShortToByteArr((short)cryptInitPacket.Length, sizeArr, 0);

			try
			{
				m_socket.BeginSend(sizeArr, 0, sizeArr.Length, SocketFlags.None, null, null);
				m_socket.BeginSend(cryptInitPacket, 0, cryptInitPacket.Length, SocketFlags.None, null, null);
			}
			catch (SocketException)
			{
				DisconnectedEvent();
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
			}
		}

        /// <summary>
        /// Blocking form of the initiator's key exchange, run only when there is no server client.
        /// It returns false only when a send throws, and true when encryption is off or the packet
        /// was sent.
        /// </summary>
        public bool CryptoGraphyInitialize()
        {
			if (m_bUseEncrypt && m_client == null)
			{
				//Key Exchange
				byte[] sizeArr = new byte[2];
				byte[] cryptInitPacket = m_cryptoGraphy.MakeInitPacket();
				Util.ShortToByteArr((short)cryptInitPacket.Length, sizeArr, 0);

				try
				{
					m_socket.Send(sizeArr, 0, sizeArr.Length, SocketFlags.None);
					m_socket.Send(cryptInitPacket, 0, cryptInitPacket.Length, SocketFlags.None);
				}
				catch (SocketException)
				{
					DisconnectedEvent();
					return false;
				}
                catch (ObjectDisposedException)
                {
                    DisconnectedEvent();
					return false;
                }
            }

            return true;
        }

		/// <summary>
		/// Completion handler for every read. AsyncState carries the buffer being filled, and
		/// m_packetSize decides which phase this completion belongs to: 0 for the two-byte header,
		/// otherwise the body.
		/// </summary>
		public void Receive(IAsyncResult ar)
		{
			byte[] receivebuff = (byte[])ar.AsyncState;
			if (m_packetSize == 0)
			{
				int read;
				try
				{
					// A zero-byte read means the peer closed the connection.
					read = m_socket.EndReceive(ar);
					if (read == 0)
					{
                        DisconnectedEvent();
                        return;
                    }
                    m_receivedSize += read;
                }
                catch (SocketException)
                {
					DisconnectedEvent();
					return;
				}
                catch (ObjectDisposedException)
                {
					DisconnectedEvent();
					return;
				}

                if (m_receivedSize == 0)
                {
                    DisconnectedEvent();
                    return;
                }

                // Only one of the two header bytes arrived; the read is reposted into the same
                // buffer at offset 1 for the remaining byte.
                if (m_receivedSize < 2) //does not have wanted size
                {
                    try
                    {
						m_socket.BeginReceive(receivebuff, m_receivedSize, receivebuff.Length - m_receivedSize, SocketFlags.None, new AsyncCallback(Receive), receivebuff);
					}
					catch (SocketException)
					{
						DisconnectedEvent();
						return;
					}
                    catch (ObjectDisposedException)
                    {
						DisconnectedEvent();
						return;
					}
                    return;
                }
                //have sizeofpacket

                m_packetSize = Util.ByteArrToShort(receivebuff, 0);

                // The header is read as a short, so a body is 1 to 32767 bytes; zero or a negative
                // value ends the connection.
                if (m_packetSize <= 0)
                {
                    DisconnectedEvent();
                    return;
                }

                // Example: a header of 300 allocates 300 bytes; reads of 120 and then 180 bring
                // m_receivedSize to 300, and the body is processed.
                byte[] packetBuff = new byte[m_packetSize];
                m_receivedSize = 0;
                try
                {
                    m_socket.BeginReceive(packetBuff, 0, m_packetSize, SocketFlags.None, new AsyncCallback(Receive), packetBuff);
                }
                catch (SocketException)
                {
                    DisconnectedEvent();
                    return;
                }
                catch (ObjectDisposedException)
                {
                    DisconnectedEvent();
                    return;
                }
			}
			else
            {
                int read;
				try
				{
					read = m_socket.EndReceive(ar);
					if (read == 0)
					{
                        DisconnectedEvent();
                        return;
                    }
                    m_receivedSize += read;
                }
                catch (SocketException)
                {
                    DisconnectedEvent();
                    return;
                }
                catch (ObjectDisposedException)
                {
                    DisconnectedEvent();
                    return;
                }

                // Partial body: the next read continues at m_receivedSize for the remaining
                // length, because the buffer was sized to exactly m_packetSize.
                if (m_receivedSize < m_packetSize) //does not have wanted size
                {
                    try
                    {
						m_socket.BeginReceive(receivebuff, m_receivedSize, receivebuff.Length - m_receivedSize, SocketFlags.None, new AsyncCallback(Receive), receivebuff);
					}
					catch (SocketException)
					{
						DisconnectedEvent();
						return;
					}
                    catch (ObjectDisposedException)
                    {
						DisconnectedEvent();
						return;
					}
                }
                else //same size
                {
					if (m_bUseEncrypt)
                    {
						// Once keys are set, every body is decrypted; a failed decrypt or
						// conversion drops the message and reads the next header.
						if (m_cryptoGraphy.IsInitialized())
						{
							receivebuff = m_cryptoGraphy.Decrypt(receivebuff);
							if (receivebuff != null)
							{
								Packet.PKS_PACKET packet = null;
								if (m_bUseRawPacket)
								{
									packet = PacketUtil.ConvertToRawPacket(receivebuff);
								}
								else
								{
									packet = PacketUtil.ConvertToPacket(receivebuff);
								}

								if (packet != null)
								{
									// Handing the packet off ends this receive chain; the next
									// header read is posted only when PostRecv is called.
									if (m_bInvoke)
									{
										ThreadPool.QueueUserWorkItem(m_client.ProcessPacket, packet);
									}
									else
									{
										lock (m_packetQueue)
											m_packetQueue.Enqueue(packet);
									}
								}
								else
								{
									PostRecv();
								}
							}
							else
							{
								PostRecv();
							}
						}
						else
                        {
							// Before initialization, the first body received is the peer's
							// key-exchange packet. The responding side (server client, not
							// connector) applies it and replies with its own packet, built before
							// Initialize runs; the initiating side already sent its packet in
							// Listen and only applies the reply.
							if (m_client != null && m_bIsConnector == false)
							{
								byte[] cryptInitPacket = m_cryptoGraphy.MakeInitPacket();
								if (m_cryptoGraphy.Initialize(receivebuff) == false)
								{
									Disconnect();
									return;
								}

								byte[] sizeArr = new byte[2];
								Util.ShortToByteArr((short)cryptInitPacket.Length, sizeArr, 0);
								
								try
								{
									m_socket.BeginSend(sizeArr, 0, sizeArr.Length, SocketFlags.None, null, null);
									m_socket.BeginSend(cryptInitPacket, 0, cryptInitPacket.Length, SocketFlags.None, null, null);
								}
								catch (SocketException)
								{
									DisconnectedEvent();
								}
								catch (ObjectDisposedException)
								{
									DisconnectedEvent();
								}
								// The callback and PostRecv run whether or not the reply sends
								// threw.
								if (m_initializedCallBack != null)
								{
									m_initializedCallBack();
								}
								PostRecv();
							}
							else
							{
								if (m_cryptoGraphy.Initialize(receivebuff))
								{
									if (m_initializedCallBack != null)
										m_initializedCallBack();

									PostRecv();
								}
								else
                                {
									Disconnect();
								}
							}
						}
					}
					else
					{
						// Without encryption, each body goes straight to conversion and dispatch,
						// as in the decrypted branch above.
						Packet.PKS_PACKET packet = null;
						if (m_bUseRawPacket)
						{
							packet = PacketUtil.ConvertToRawPacket(receivebuff);
						}
						else
						{
							packet = PacketUtil.ConvertToPacket(receivebuff);
						}

						if (packet != null)
						{
							if (m_bInvoke)
							{
								ThreadPool.QueueUserWorkItem(m_client.ProcessPacket, packet);
							}
							else
							{
								lock (m_packetQueue)
									m_packetQueue.Enqueue(packet);
							}
						}
						else
						{
							PostRecv();
						}
					}
				}
            }
        }

		/// <summary>
		/// Resets the framing state and posts a header read, skipping it when the socket is no
		/// longer connected; this is how receiving resumes after Receive hands off a packet.
		/// Exceptions other than socket and disposal errors are swallowed.
		/// </summary>
		public void PostRecv()
		{
			m_packetSize = 0;
			m_receivedSize = 0;

			byte[] remote = new byte[2];
			try
			{
				if (m_socket.Connected)
				{
					m_socket.BeginReceive(remote, 0, 2, SocketFlags.None,
						new AsyncCallback(Receive), remote);
				}
			}
			catch (SocketException)
			{
				DisconnectedEvent();
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Blocking drain of data already waiting on the socket: reads whole framed messages and
		/// discards them until Available is 0. A header of 0 yields an empty body, and a negative
		/// header disconnects. Socket exceptions end the drain without raising the disconnect
		/// callback.
		/// </summary>
		public void RemovePacket()
        {
			while (m_socket != null && m_socket.Available > 0)
			{
				byte[] sizeArr = new byte[2];
				int received = 0;
				while (received < 2)
				{
					try
					{
						int read = m_socket.Receive(sizeArr, received, 2 - received, SocketFlags.None);
						if (read == 0)
						{
							DisconnectedEvent();
							return;
						}
						received += read;
					}
					catch (SocketException)
					{
						return;
					}
					catch (ObjectDisposedException)
					{
						return;
					}
				}

				int packetSize = Util.ByteArrToShort(sizeArr, 0);
				if (packetSize < 0)
				{
					DisconnectedEvent();
					return;
				}
				sizeArr = new byte[packetSize];

				received = 0;
				while (received < packetSize)
				{
					try
					{
						int read = m_socket.Receive(sizeArr, received, packetSize - received, SocketFlags.None);
						if (read == 0)
						{
							DisconnectedEvent();
							return;
						}
						received += read;
					}
					catch (SocketException)
					{
						return;
					}
					catch (ObjectDisposedException)
					{
						return;
					}
				}

				// Discarded messages are not passed to Decrypt, so the receive seed is advanced
				// once for each of them here.
				if (m_bUseEncrypt)
					m_cryptoGraphy.IncreaseReceiveSeed();
			}
		}

        /// <summary>
        /// Returns null when nothing is queued or the connection was built with an unconnected
        /// socket.
        /// </summary>
        public Packet.PKS_PACKET GetPacketFromQueue()
        {
			if (m_packetQueue == null || m_packetQueue.Count == 0)
				return null;

			lock (m_packetQueue)
				return m_packetQueue.Dequeue();
		}

		/// <summary>
		/// Serialises the packet and queues it asynchronously. The buffer from ConvertToByteBuff
		/// has a two-byte prefix slot; encryption works on the bytes after it, and the prefix is
		/// then rewritten with the encrypted body length. Bodies over short.MaxValue are not sent.
		/// The packet is disposed only when bDispose is true and queuing raised no exception.
		/// </summary>
		public bool SendPacket(Packet.PKS_PACKET packet, bool bDispose = true)
		{
			if (m_bAlive == false)
				return false;

			byte[] sendBytes = PacketUtil.ConvertToByteBuff(packet);

			try
			{
				if(m_bUseEncrypt)
                {
                    // The lock covers both encryption and BeginSend, so messages reach the socket
                    // in the order they were encrypted.
                    lock (m_cryptoGraphy)
                    {
						sendBytes = m_cryptoGraphy.Encrypt(sendBytes, 2);
						if (sendBytes != null)
						{
							Util.ShortToByteArr((short)(sendBytes.Length - 2), sendBytes, 0);
							if (sendBytes.Length - 2 <= short.MaxValue)
								m_socket.BeginSend(sendBytes, 0, sendBytes.Length, SocketFlags.None, null, null);
						}
					}
                }
                else
                {
					if (sendBytes.Length - 2 <= short.MaxValue)
						m_socket.BeginSend(sendBytes, 0, sendBytes.Length, SocketFlags.None, null, null);
				}
			}
			catch (SocketException)
			{
				DisconnectedEvent();
				return false;
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
				return false;
			}

			if (bDispose)
			{
				packet.Dispose();
			}

			return true;
		}

		/// <summary>
		/// Blocking send. RemovePacket first discards pending incoming data; the packet is disposed
		/// whenever the send raises no exception.
		/// </summary>
		public bool SendPacketSync(Packet.PKS_PACKET packet)
        {
			if (m_bAlive == false)
				return false;

			RemovePacket();

			byte[] sendBytes = PacketUtil.ConvertToByteBuff(packet);

			try
			{
				if (m_bUseEncrypt)
				{
					lock (m_cryptoGraphy)
                    {
						sendBytes = m_cryptoGraphy.Encrypt(sendBytes, 2);

						if (sendBytes != null)
						{
							Util.ShortToByteArr((short)(sendBytes.Length - 2), sendBytes, 0);
							if (sendBytes.Length - 2 <= short.MaxValue)
								m_socket.Send(sendBytes, 0, sendBytes.Length, SocketFlags.None);
						}
					}
				}
				else
				{
					if (sendBytes.Length - 2 <= short.MaxValue)
						m_socket.Send(sendBytes, 0, sendBytes.Length, SocketFlags.None);
				}
			}
			catch (SocketException)
			{
				DisconnectedEvent();
				return false;
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
				return false;
			}

			packet.Dispose();

			return true;
		}

		/// <summary>
		/// Frames a caller-supplied array: the whole array is encrypted when enabled (no reserved
		/// prefix), and its length goes out in a separate two-byte send ahead of it.
		/// </summary>
		public bool SendRawPacket(byte[] raw)
        {
			if (m_bAlive == false)
				return false;

			try
			{
				if (m_bUseEncrypt)
				{
					lock (m_cryptoGraphy)
                    {
						raw = m_cryptoGraphy.Encrypt(raw);
						if(raw != null)
						{
							if (raw.Length <= short.MaxValue)
							{
								byte[] sizeArr = new byte[2];
								Util.ShortToByteArr((short)raw.Length, sizeArr, 0);
								m_socket.BeginSend(sizeArr, 0, sizeArr.Length, SocketFlags.None, null, null);
								m_socket.BeginSend(raw, 0, raw.Length, SocketFlags.None, null, null);
							}
						}
					}
				}
				else
				{
					if (raw.Length <= short.MaxValue)
					{
						byte[] sizeArr = new byte[2];
						Util.ShortToByteArr((short)raw.Length, sizeArr, 0);
						m_socket.BeginSend(sizeArr, 0, sizeArr.Length, SocketFlags.None, null, null);
						m_socket.BeginSend(raw, 0, raw.Length, SocketFlags.None, null, null);
					}
				}
			}
			catch (SocketException)
			{
				DisconnectedEvent();
				return false;
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sends 256 zero bytes with no length prefix.
		/// </summary>
		public void SendTest()
		{
			if (m_bAlive == false)
				return;

			byte[] buff = new byte[256];

			try
			{
				m_socket.BeginSend(buff, 0, buff.Length, SocketFlags.None, null, null);
			}
			catch (SocketException)
			{
				DisconnectedEvent();
			}
			catch (ObjectDisposedException)
			{
				DisconnectedEvent();
			}
		}

		/// <summary>
		/// Clears m_bAlive first, so later socket errors no longer raise the callback through
		/// DisconnectedEvent; here the disconnected callback runs from DisconnectCallback once the
		/// socket is closed.
		/// </summary>
		public void Disconnect()
		{
			m_bAlive = false;
			try
			{
				m_socket.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), null);
			}
			catch (NullReferenceException)
			{ }
			catch (ObjectDisposedException)
			{ }
		}

		public void DisconnectCallback(IAsyncResult ar)
		{
			m_socket.Close();
			if (m_disconnectedCallBack != null)
				m_disconnectedCallBack();
		}

		/// <summary>
		/// Only a call made while m_bAlive is still true raises the callback, and it clears the
		/// flag before doing so.
		/// </summary>
		private void DisconnectedEvent()
		{
			if (m_bAlive)
			{
				m_bAlive = false;
				if (m_disconnectedCallBack != null)
					m_disconnectedCallBack();
			}
		}

        public bool IsAlive()
        {
            return m_bAlive;
        }

		/// <summary>
		/// Each endpoint getter returns an empty string or 0 when the socket is null or the
		/// endpoint lookup throws.
		/// </summary>
		public string GetRemoteEndPointIP()
		{
			if (m_socket == null)
				return "";

			string address = "";
			try
			{
				address = ((IPEndPoint)m_socket.RemoteEndPoint).Address.ToString();
			}
			catch (Exception)
			{
			}

			return address;
		}

		public int GetRemoteEndPointPort()
		{
			if (m_socket == null)
				return 0;

			int port = 0;
			try
			{
				port = ((IPEndPoint)m_socket.RemoteEndPoint).Port;
			}
			catch (Exception)
			{
			}

			return port;
		}

		public string GetLocalEndPointIP()
		{
			if (m_socket == null)
				return "";

			string address = "";
			try
			{
				address = ((IPEndPoint)m_socket.LocalEndPoint).Address.ToString();
			}
			catch (Exception)
			{
			}

			return address;
		}

		public int GetLocalEndPointPort()
		{
			if (m_socket == null)
				return 0;
				
			int port = 0;
			try
			{
				port = ((IPEndPoint)m_socket.LocalEndPoint).Port;
			}
			catch (Exception)
			{
			}

			return port;
		}
	}
}
