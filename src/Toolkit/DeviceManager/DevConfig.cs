/*
 * Settings sent to a device to change its login, IP addressing, DHCP and HTTP port; defaults are
 * empty strings, port 80 and all flags off.
 */
namespace Toolkit.DeviceManager
{
	public class DevConfig
	{
		public string strMac = "";
		public string strUserName = "";
		public string strPassword = "";
		public string strIP = "";
		public string strIPMask = "";
		public string strGateway = "";
		public bool bDhcpEnable = false;
		public int httpPort = 80;
		public bool bOnlyModifyHttpPort = false;
		public bool bAutoIncIP = false;
	}
}
