/*
 * Keeps one client per id: registering an id again disconnects the earlier client and remembers
 * it, so RemoveDupleClient can later report once that it was displaced.
 */
using System.Collections.Generic;


namespace NetworkLibrary.Server
{
	public class DupleChecker
	{
		static Dictionary<string, Client> clientDic;
		static List<Client> closeClientList;

		/// <summary>
		/// Must run before any other call, because the other methods lock on these collections.
		/// </summary>
		public static void Initialize()
		{
            Log.PrintLog("Duple Checker Initialized");

            clientDic = new Dictionary<string, Client>();
			closeClientList = new List<Client>();
		}

        public static void AddClient(string id, Client client)
        {
			lock (clientDic)
			{
				Client prevClient;
				clientDic.TryGetValue(id, out prevClient);
				if (prevClient != null)
				{
					lock(closeClientList) 
						closeClientList.Add(prevClient);
					// The old client is disconnected while clientDic is still locked, then
					// replaced.
					prevClient.Disconnect();

					clientDic[id] = client;
				}
				else
				{
					clientDic.Add(id, client);
				}
			}
		}

        public static void RemoveClient(string id)
        {
            if (id == null || id == "")
                return;

            lock(clientDic)
            {
                if(clientDic.ContainsKey(id))
                    clientDic.Remove(id);
            }
        }

		public static bool RemoveDupleClient(Client client)
		{
			lock (closeClientList) 
			{
				if (closeClientList.Contains(client))
				{
					closeClientList.Remove(client);
					return true;
				}
			}

			return false;
		}
	}
}
