/*
 * Holds one endpoint's address, port and name, plus the type, manage type and server index that
 * Client.SetConInfo fills in once, while btType is still 0.
 */
using System.Net.Sockets;

namespace NetworkLibrary.Server
{
	public class CConnectInfo
	{
		public	string			strIP = "";							// Server or Client IP
		public	int				iPort;						// Server or Client Port
		public	string			strName = "";							// Server or Client Name
		public	Socket			socket;

		public	byte			btType;
		public	byte			btManageType;
		public	short			sServerIdx;

		public	byte			btServiceState;

		public	long			lTryConnectTime;

		public CConnectInfo( string ip, int port, string name)
		{
			strIP	= ip;
			iPort	= port;
			strName = name;
		}
	}
}
