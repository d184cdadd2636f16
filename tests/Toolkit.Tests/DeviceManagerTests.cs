using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Toolkit.DeviceManager;
using Xunit;

// DeviceManager and ConfigDeviceDiscover are singletons and the stand-ins share fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Toolkit.Tests
{
    /// <summary>
    /// DeviceManager driven as MainWindow drives it, over two stand-ins found by a range search
    /// with multicast off.
    /// </summary>
    public class DeviceManagerTests : IDisposable
    {
        readonly StandInDevice _ipc = new StandInDevice { IP = "127.0.0.2", MAC = "02:00:00:00:00:02", SerialNo = "SN-A", DeviceType = "IPC-A100", Version = "2.1.0", Password = "pass-a", ResetKey = "KEY-A" };
        /// <summary>
        /// DeviceClass NVR makes ModifyIP run the password through GetSuperencipherment first; the
        /// IPC sets no class and is expected to read back as IPC.
        /// </summary>
        readonly StandInDevice _nvr = new StandInDevice { IP = "127.0.0.3", MAC = "02:00:00:00:00:03", SerialNo = "SN-B", DeviceClass = "NVR", DeviceType = "NVR-B8", Version = "3.0.1", Password = "pass-b", HttpPort = 8081 };

        public DeviceManagerTests()
        {
            ConfigDeviceDiscover.Param param = new ConfigDeviceDiscover.Param { bMulticast = false, bUnicast = true, strIPStart = "127.0.0.2", nIPNum = 2 };
            Assert.True(ConfigDeviceDiscover.Instance.SetConfig(param, out string msg), msg);
            _ipc.Start();
            _nvr.Start();
        }

        public void Dispose()
        {
            _ipc.Dispose();
            _nvr.Dispose();
        }

        /// <summary>
        /// Starts a search, waits for a list of nCount devices, then stops it as the Stop button
        /// does.
        /// </summary>
        static List<IDevice> Search(int nCount)
        {
            List<IDevice> listFound = null;
            ManualResetEventSlim found = new ManualResetEventSlim();
            DeviceManager.DeviceManager.DeviceUpdateEventHandler handler = list =>
            {
                // DeviceUpdate fires for each change; only a list of exactly nCount is kept, and
                // it is copied so the kept list does not follow later changes to the one handed
                // in.
                if (list.Count == nCount)
                {
                    listFound = new List<IDevice>(list);
                    found.Set();
                }
            };
            DeviceManager.DeviceManager.Instance.DeviceUpdate += handler;
            DeviceManager.DeviceManager.Instance.startSearch();
            bool bFound = found.Wait(5000);
            // Stop runs even after a timeout, so a failed search does not leave the shared manager
            // searching.
            DeviceManager.DeviceManager.Instance.stopSearch();
            while (DeviceManager.DeviceManager.Instance.IsSearch)
                Thread.Sleep(20);
            DeviceManager.DeviceManager.Instance.DeviceUpdate -= handler;
            // Asserting only after the handler is removed keeps a failed search from leaving it
            // attached to the singleton.
            Assert.True(bFound, "no list of " + nCount + " devices");
            return listFound;
        }

        /// <summary>
        /// The request MainWindow's btnOption_Click builds for one device.
        /// </summary>
        static bool ModifyIP(Device dev, string strPassword, string strIP, out string msg)
        {
            DevConfig cfg = new DevConfig { strMac = dev.MAC, strUserName = "admin", strIP = strIP, strIPMask = "255.255.0.0", strGateway = dev.Gateway, httpPort = 8088 };
            // Comparing in lower case lets the class NVR match.
            string strPwd = dev.DeviceClass.ToLower() == "nvr" ? DeviceManager.DeviceManager.GetSuperencipherment(strPassword) : strPassword;
            cfg.strPassword = DeviceManager.DeviceManager.EncryptAuthorization(cfg.strUserName, strPwd, "Login to " + dev.SerialNo);
            // A unicast device gets the request at dev.IP; any other device gets an empty address.
            return DeviceManager.DeviceManager.Instance.SetConfig(cfg, out msg, dev.IsUnicast ? dev.IP : "");
        }

        [Fact]
        public void RangeSearchListsBothDevicesInArrivalOrder()
        {
            List<IDevice> listCleared = null;
            // The ?? keeps only the first list handed out, the one from the start of the search.
            DeviceManager.DeviceManager.DeviceUpdateEventHandler handler = list => listCleared = listCleared ?? list;
            DeviceManager.DeviceManager.Instance.DeviceUpdate += handler;
            List<IDevice> list = Search(2);
            DeviceManager.DeviceManager.Instance.DeviceUpdate -= handler;

            // the list handed to the window at the start stays as it was handed
            Assert.Empty(listCleared);

            // IDs count from 1 in the order the answers arrived.
            Assert.Equal(new[] { 1, 2 }, list.Select(d => d.ID));
            Assert.All(list, d => Assert.True(d.IsUnicast));
            IDevice ipc = list.Single(d => d.MAC == _ipc.MAC);
            Assert.Equal(("127.0.0.2", "255.0.0.0", "127.0.0.1", "SN-A", "IPC", "IPC-A100", "2.1.0", 1), (ipc.IP, ipc.SubnetMask, ipc.Gateway, ipc.SerialNo, ipc.DeviceClass, ipc.DeviceType, ipc.Version, ipc.VideoInputChannels));
            // Port is the discovery port, while HttpPort is the NVR's own 8081.
            Assert.Equal((DeviceDiscover.DISCOVER_PORT, 8081), (list.Single(d => d.MAC == _nvr.MAC).Port, list.Single(d => d.MAC == _nvr.MAC).HttpPort));
        }

        [Fact]
        public void ModifyIPTakesEffectOnlyWithTheRightPassword()
        {
            Search(2);
            Device nvr = DeviceManager.DeviceManager.Instance.getDevice(_nvr.MAC);
            Device ipc = DeviceManager.DeviceManager.Instance.getDevice(_ipc.MAC);

            Assert.True(ModifyIP(nvr, "pass-b", "127.0.0.13", out string msg), msg);
            Assert.False(ModifyIP(ipc, "wrong", "127.0.0.12", out msg));
            Assert.Equal("Wrong password", msg);
            ipc.IP = "127.0.0.9";
            Assert.False(ModifyIP(ipc, "pass-a", "127.0.0.12", out msg));
            Assert.Equal("Timeout", msg);

            // the NVR now answers at its new address
            ConfigDeviceDiscover.Param param = new ConfigDeviceDiscover.Param { bMulticast = false, bUnicast = true, strIPStart = "127.0.0.2", nIPNum = 12 };
            Assert.True(ConfigDeviceDiscover.Instance.SetConfig(param, out msg), msg);
            List<IDevice> list = Search(2);
            IDevice nvrAfter = list.Single(d => d.MAC == _nvr.MAC);
            Assert.Equal(("127.0.0.13", "255.255.0.0", 8088), (nvrAfter.IP, nvrAfter.SubnetMask, nvrAfter.HttpPort));
            Assert.Equal("127.0.0.2", list.Single(d => d.MAC == _ipc.MAC).IP);
            Assert.True(ModifyIP(DeviceManager.DeviceManager.Instance.getDevice(_nvr.MAC), "pass-b", "127.0.0.3", out msg), msg);
        }

        [Fact]
        public void PasswordResetNeedsTheDevicesKey()
        {
            Search(2);
            Device ipc = DeviceManager.DeviceManager.Instance.getDevice(_ipc.MAC);

            string strRequest = DeviceManager.DeviceManager.Instance.GetEncryptString(ipc.MAC, out string msg, ipc.IP);
            // The text built for the reset holds the device's serial.
            Assert.Contains("SN-A", strRequest);
            Assert.False(DeviceManager.DeviceManager.Instance.ResetPassword(ipc.MAC, "KEY-B", "", "Default", out msg, ipc.IP));
            Assert.Equal(("Wrong key", "pass-a"), (msg, _ipc.Password));
            Assert.True(DeviceManager.DeviceManager.Instance.ResetPassword(ipc.MAC, "KEY-A", "", "Default", out msg, ipc.IP), msg);
            Assert.Equal(StandInDevice.DEFAULT_PASSWORD, _ipc.Password);
        }

        [Fact]
        public void FilterNarrowsTheListAndSelection()
        {
            Search(2);
            DeviceManager.DeviceManager mgr = DeviceManager.DeviceManager.Instance;
            List<IDevice> listShown = null;
            DeviceManager.DeviceManager.DeviceUpdateEventHandler handler = list => listShown = new List<IDevice>(list);
            mgr.DeviceUpdate += handler;

            // case-sensitive substring of IP, type, serial or version
            mgr.TextFilter = "nvr";
            mgr.SyncDeviceToUI();
            // No field of either device contains lower-case nvr, while the NVR's type NVR-B8
            // matches NVR.
            Assert.Empty(listShown);
            mgr.TextFilter = "NVR";
            mgr.SyncDeviceToUI();
            Assert.Equal(_nvr.MAC, Assert.Single(listShown).MAC);

            mgr.SelectDevice("All", false);
            // Clearing all and then selecting the filtered devices picks only the NVR. With the
            // filter on, that one device is the whole shown list, so IsAllSelected holds; an empty
            // filter also shows the unselected IPC, and then it fails.
            mgr.SelectDevice("Filter", true);
            Assert.Equal(1, mgr.DeviceSelectedCount);
            Assert.True(mgr.IsAllSelected);
            mgr.TextFilter = "";
            Assert.False(mgr.IsAllSelected);
            mgr.SelectDevice("All", true);
            Assert.Equal(2, mgr.getSelectedDevices().Count);
            Assert.True(mgr.IsAllSelected);
            mgr.DeviceUpdate -= handler;
        }
    }
}
