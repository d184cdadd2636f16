// Stand-in for a device (see README): starts one StandInDevice from "Name=value" arguments and
// runs until Enter is pressed or the process is stopped.
using System;
using System.Threading;

namespace DeviceStandIn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            StandInDevice device = new StandInDevice();
            foreach (string arg in args)
                device.SetSetting(arg);
            device.Start();
            Console.WriteLine("Device " + device.SerialNo + " (" + device.MAC + ") on " + device.IP + ", discovery port " + Toolkit.DeviceManager.DeviceDiscover.DISCOVER_PORT);
            if (Console.IsInputRedirected)
                Thread.Sleep(Timeout.Infinite);
            Console.ReadLine();
            device.Dispose();
        }
    }
}
