/// <summary>
/// Holds network endpoints as public static fields, which any code can read or overwrite at run
/// time. Most connections are a pair of arrays named by direction, such as sessionToLogicIPs with
/// sessionToLogicPorts, where the address at index i goes with the port at index i. Every pair here
/// has equal lengths, with either one or two entries. Single-value fields describe one endpoint
/// each, such as opServerIP with opServerPort. The database entries give one address and port per
/// role, followed by a shared DBID and DBPassword.
/// </summary>
public class NetworkSetting
{
    public static string[] gameServerIPs = { "203.0.113.10" };
    public static int[] gameServerPorts = { 8012 };

    public static string[] commServerIPs = { "203.0.113.10" };
    public static int[] commServerPorts = { 8013 };

    public static string[] csServerIPs = { "192.168.3.107" };
    public static int[] csServerPorts = { 8035 };

    public static string opServerIP = "203.0.113.10";
    public static int opServerPort = 8058;

    public static string opServerDaemonListenIP = "203.0.113.10";
    public static int opServerDaemonListenPort = 8059;

    public static string[] sessionToLogicIPs = { "192.168.3.107", "192.168.3.107" };
    public static int[] sessionToLogicPorts = { 8014, 8015 };

    public static string[] logicToSessionIPs = { "203.0.113.10", "192.168.3.243" };
    public static int[] logicToSessionPorts = { 8081, 8082 };

    public static string[] paymentToSessionIPs = { "203.0.113.10" };
    public static int[] paymentToSessionPorts = { 8083 };

    public static string[] logicToSimulIPs = { "192.168.3.107" };
    public static int[] logicToSimulPorts = { 8018 };

    public static string[] simulToLogicIPs = { "192.168.3.107", "192.168.3.107" };
    public static int[] simulToLogicPorts = { 8020, 8021 };

    public static string[] logicToMatchIPs = { "192.168.3.107" };
    public static int[] logicToMatchPorts = { 8050 };

    public static string[] matchToLogicIPs = { "192.168.3.107", "192.168.3.107" };
    public static int[] matchToLogicPorts = { 8051, 8052 };

    public static string[] sessionToSessionIPs = { "203.0.113.10", "203.0.113.10" };
    public static int[] sessionToSessionPorts = { 8022, 8023 };

    public static string[] logicToLogicIPS = { "192.168.3.107", "192.168.3.107" };
    public static int[] logicToLogicPorts = { 8024, 8025 };

    public static string[] sessionToControlIPs = { "203.0.113.10" };
    public static int[] sessionToControlPorts = { 8030 };

    public static string[] logicToControlIPs = { "203.0.113.10" };
    public static int[] logicToControlPorts = { 8031 };

    public static string[] simulToControlIPs = { "203.0.113.10" };
    public static int[] simulToControlPorts = { 8032 };

    public static string[] commToControlIPs = { "203.0.113.10" };
    public static int[] commToControlPorts = { 8033 };

    public static string[] pushToControlIPs = { "203.0.113.10" };
    public static int[] pushToControlPorts = { 8034 };

    public static string[] matchToControlIPs = { "203.0.113.10" };
    public static int[] matchToControlPorts = { 8035 };

    public static string[] paymentToControlIPs = { "203.0.113.10" };
    public static int[] paymentToControlPorts = { 8036 };

    public static string logicDBIP = "192.168.3.107";
    public static int logicDBPort = 8011;

    public static string simulDBIP = "192.168.3.107";
    public static int simulDBPort = 8011;

    public static string sessionDBIP = "192.168.3.107";
    public static int sessionDBPort = 8011;

    public static string commDBIP = "192.168.3.107";
    public static int commDBPort = 8011;

    public static string logDBIP = "192.168.3.107";
    public static int logDBPort = 8011;

    public static string DBID = "db_user";
    public static string DBPassword = "<DB_PASSWORD>";
}
