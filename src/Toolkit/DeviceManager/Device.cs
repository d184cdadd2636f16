/*
 * Describes one device found on the network, together with the state of the operation currently
 * running against it, for a view bound through INotifyPropertyChanged. Its properties are plain
 * auto-properties that raise nothing when set. A caller changes values, then calls
 * CallPropertyChanged to announce all of them at once. Clone copies every property into a new
 * Device, so a list can be snapshotted before edits, and the copy starts with no PropertyChanged
 * subscribers.
 */
using System;
using System.ComponentModel;


namespace Toolkit.DeviceManager
{
    public class Device : IDevice, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only through prochanged, that is, only while CallPropertyChanged runs.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 选择标志
        /// </summary>
        public bool Selected { get; set; } = false;
        /// <summary>
        /// 操作进度 0--100
        /// </summary>
        public int OptProgress { get; set; }
        /// <summary>
        /// 操作结果
        /// </summary>
        public OptResultType OptResult { get; set; } = OptResultType.None;
        /// <summary>
        /// 操作提示
        /// </summary>
        public string OptMessage { get; set; } = "";
        /// <summary>
        /// 设备ID(序号)
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// 是否单播模式发现
        /// </summary>
        public bool IsUnicast { get; set; } = false;
        /// <summary>
        /// 设备MAC
        /// </summary>
        public string MAC { get; set; } = "";
        /// <summary>
        /// 设备IP
        /// </summary>
        public string IP { get; set; } = "";
        /// <summary>
        /// 设备网关
        /// </summary>
        public string Gateway { get; set; } = "";
        /// <summary>
        /// 设备子网掩码
        /// </summary>
        public string SubnetMask { get; set; } = "";
        /// <summary>
        /// Dhcp使能
        /// </summary>
        public bool DhcpEnable { get; set; }
        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Http端口
        /// </summary>
        public int HttpPort { get; set; }
        /// <summary>
        /// 设备系列号
        /// </summary>
        public string SerialNo { get; set; }
        /// <summary>
        /// 设备类型
        /// </summary>
        public string DeviceClass { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// 报警输入通道数
        /// </summary>
        public int AlarmInputChannels { get; set; }
        /// <summary>
        /// 报警输出通道数
        /// </summary>
        public int AlarmOutputChannels { get; set; }
        /// <summary>
        /// 视频输入通道数
        /// </summary>
        public int VideoInputChannels { get; set; }
        /// <summary>
        /// 视频输出通道数
        /// </summary>
        public int VideoOutputChannels { get; set; }
        /// <summary>
        /// 数字视频输入通道数
        /// </summary>
        public int RemoteVideoInputChannels { get; set; }

        /// <summary>
        /// Only ID and IP are set here. Every other string starts empty except SerialNo, which
        /// starts null; numbers start at 0 and OptResult starts at None.
        /// </summary>
        public Device(int id, string ip)
        {
            ID = id;
            IP = ip;
        }
        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public Device Clone()
        {
            // ID and IP pass through the constructor and are assigned again below. Shared strings
            // cannot be altered through either object, since .NET strings are immutable.
            Device dvc = new Device(ID, IP);
            dvc.Selected = Selected;
            dvc.OptResult = OptResult;
            dvc.OptProgress = OptProgress;
            dvc.OptMessage = OptMessage;

            dvc.IsUnicast = IsUnicast;
            dvc.ID = ID;
            dvc.MAC = MAC;
            dvc.IP = IP;
            dvc.Gateway = Gateway;
            dvc.SubnetMask = SubnetMask;
            dvc.DhcpEnable = DhcpEnable;
            dvc.Port = Port;
            dvc.HttpPort = HttpPort;
            dvc.SerialNo = SerialNo;
            dvc.DeviceClass = DeviceClass;
            dvc.DeviceType = DeviceType;
            dvc.MachineName = MachineName;
            dvc.Manufacturer = Manufacturer;
            dvc.Vendor = Vendor;
            dvc.Version = Version;
            dvc.AlarmInputChannels = AlarmInputChannels;
            dvc.AlarmOutputChannels = AlarmOutputChannels;
            dvc.VideoInputChannels = VideoInputChannels;
            dvc.VideoOutputChannels = VideoOutputChannels;
            dvc.RemoteVideoInputChannels = RemoteVideoInputChannels;
            return dvc;
        }
        /// <summary>
        /// 调用属性改变通知
        /// </summary>
        public void CallPropertyChanged()
        {
            // Names are passed as literal strings, so renaming a property without updating this
            // list silently stops its notification; the 25 names cover every property of the
            // class.
            prochanged("Selected");
            prochanged("OptResult");
            prochanged("OptProgress");
            prochanged("OptMessage");

            prochanged("IsUnicast");
            prochanged("ID");
            prochanged("MAC");
            prochanged("IP");
            prochanged("Gateway");
            prochanged("SubnetMask");
            prochanged("DhcpEnable");
            prochanged("Port");
            prochanged("HttpPort");
            prochanged("SerialNo");
            prochanged("DeviceClass");
            prochanged("DeviceType");
            prochanged("MachineName");
            prochanged("Manufacturer");
            prochanged("Vendor");
            prochanged("Version");
            prochanged("AlarmInputChannels");
            prochanged("AlarmOutputChannels");
            prochanged("VideoInputChannels");
            prochanged("VideoOutputChannels");
            prochanged("RemoteVideoInputChannels");

        }

        void prochanged(string info)
        {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
