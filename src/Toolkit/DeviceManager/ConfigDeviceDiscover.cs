/*
 * Holds one process-wide set of device discovery settings: a multicast switch, a unicast switch, a
 * starting IP address and an address count. The singleton is created on first use with multicast
 * on, unicast off and 255 addresses. SetConfig validates a new Param and replaces the whole
 * struct, and GetConfig returns a copy.
 */
using System.Net;
using LitJson;

namespace Toolkit.DeviceManager
{
    public class ConfigDeviceDiscover
    {
        static ConfigDeviceDiscover _inst = null;//单例变量
        public static ConfigDeviceDiscover Instance { get { if (_inst == null) _inst = new ConfigDeviceDiscover(); return _inst; } }

        /// <summary>
        /// Param is a struct, so one taken from GetConfig is the caller's own copy; edits count
        /// only once passed back through SetConfig.
        /// </summary>
        public struct Param
        {
            public bool bMulticast;
            public bool bUnicast;
            public string strIPStart;
            public int nIPNum;
        }

        const string CFG_NAME = "DeviceDiscover";

        Param _param = new Param();//注意赋初值

        
        private ConfigDeviceDiscover()
        {
            _param.bMulticast = true;
            _param.bUnicast = false;
            _param.strIPStart = "192.168.1.1";
            _param.nIPNum = 255;
        }
        
        public bool SetConfig(Param param, out string msg)
        {
            try
            {
                IPAddress.Parse(param.strIPStart);
            }
            catch
            {
                msg = "Invalid IP Address";
                return false;
            }
            // The count must be 1 to 1000. 255 is accepted, while 0 or 1001 returns false with msg
            // set and the stored settings unchanged.
            if (param.nIPNum <= 0 || param.nIPNum > 1000)
            {
                msg = "The number of IP should be between 1~1000";
                return false;
            }
            else
            {
                _param = param;
                msg = "设备搜索配置保存成功!";
                return true;
            }
        }
        
        public bool GetConfig(out Param param)
        {
            param = _param;
            return true;
        }

    }
}
