/*
 * Declares the contract for one device entry. It covers selection state, the result, message and
 * progress of an operation, network addressing and ports, identity and version strings, and
 * channel counts. Every property is readable and writable, and a CallPropertyChanged method is
 * also required.
 */
using System;

namespace Toolkit.DeviceManager
{
    public interface IDevice
    {
        bool Selected { get; set; }

        OptResultType OptResult { get; set; }
        string OptMessage { get; set; }
        int OptProgress { get; set; }

        bool IsUnicast { get; set; }

        int ID { get; set; }
        string MAC { get; set; }
        string IP { get; set; }
        string Gateway { get; set; }
        string SubnetMask { get; set; }
        bool DhcpEnable { get; set; }

        /// <summary>
        /// DeviceSearch 协议端口
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Http端口号
        /// </summary>
        int HttpPort { get; set; }

        string SerialNo { get; set; }
        string DeviceClass { get; set; }
        string DeviceType { get; set; }
        string MachineName { get; set; }
        string Manufacturer { get; set; } // 设备生产厂家
        string Vendor { get; set; } // OEM 厂家
        string Version { get; set; } // 设备软件版本

        int AlarmInputChannels { get; set; } // 报警输入通道数
        int AlarmOutputChannels { get; set; }// 报警输出通道数
        int VideoInputChannels { get; set; }// 视频输入通道数
        int VideoOutputChannels { get; set; }// 视频输出通道数
        int RemoteVideoInputChannels { get; set; } // 远端视频输入通道数(设备最多能接入的网络摄像机个数)


        void CallPropertyChanged();
    }

    /// <summary>
    /// Values for OptResult, in declaration order from 0: None, OK, NG and Progress.
    /// </summary>
    public enum OptResultType
    {
        None,
        OK,
        NG,
        Progress,

    }
}
