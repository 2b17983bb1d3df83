using System.Collections.Generic;


namespace NetworkLibrary.Server
{
	public class DupleChecker
	{
		static Dictionary<string, Client> clientDic;
		static List<Client> closeClientList;

		public static void Initialize()
		{
            Log.PrintLog("Duple Checker Initialized");

            clientDic = new Dictionary<string, Client>();
			closeClientList = new List<Client>();
		}

        public static void AddClient(string id, Client client)
        {
			Client prevClient;
			clientDic.TryGetValue(id, out prevClient);
			if (prevClient != null)
            {
				prevClient.Disconnect();
				lock(closeClientList) 
					closeClientList.Add(prevClient);

				lock (clientDic)
					clientDic[id] = client;
			}
			else
            {
				lock (clientDic) 
					clientDic.Add(id, client);
			}
		}

        public static void RemoveClient(string id)
        {
            if (id == null || id == "")
                return;

            if(clientDic.ContainsKey(id))
            {
                lock(clientDic)
                    clientDic.Remove(id);
            }
        }

		public static bool RemoveDupleClient(Client client)
		{
			if (closeClientList.Contains(client))
			{
				lock (closeClientList) 
					closeClientList.Remove(client);

				return true;
			}

			return false;
		}
	}
}
