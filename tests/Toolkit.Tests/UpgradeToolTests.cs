/*
 * Starts two StandInDevice servers on loopback addresses, one plain device and one NVR, for the
 * batch upgrade and model query tests. xUnit builds a new instance for each test and disposes it
 * afterwards, so every test gets fresh devices and a fresh temp file. Firmware builds test images
 * that begin with "DH", and WaitEnd polls an UpgradeWorker until its run ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Toolkit.UpgradeTool;
using Xunit;

namespace Toolkit.Tests
{
    /// <summary>
    /// The batch upgrade's parts, ImageMaker on the chosen file and UpgradeWorker, and the model
    /// query's VSWebClient, against the stand-in.
    /// </summary>
    public class UpgradeToolTests : IDisposable
    {
        /// <summary>
        /// SerialNo SN-A reappears in the "Login to SN-A" string used to derive the authorization.
        /// </summary>
        readonly StandInDevice _ipc = new StandInDevice { IP = "127.0.0.2", SerialNo = "SN-A", Password = "pass-a" };
        readonly StandInDevice _nvr = new StandInDevice { IP = "127.0.0.3", MAC = "02:00:00:00:00:03", SerialNo = "SN-B", DeviceClass = "NVR", Password = "nvr-password" };
        /// <summary>
        /// GetTempFileName creates an empty file; each test overwrites it and Dispose deletes it.
        /// </summary>
        readonly string _strFile = Path.GetTempFileName();

        public UpgradeToolTests()
        {
            _ipc.Start();
            _nvr.Start();
        }

        public void Dispose()
        {
            _ipc.Dispose();
            _nvr.Dispose();
            File.Delete(_strFile);
        }

        /// <summary>
        /// Each byte is i*7 cut to 8 bits, so index 37 gives 259, stored as 3. The first two bytes
        /// are then forced to "D" and "H".
        /// </summary>
        static byte[] Firmware(int nLength)
        {
            byte[] firmware = Enumerable.Range(0, nLength).Select(i => (byte)(i * 7)).ToArray();
            firmware[0] = (byte)'D';
            firmware[1] = (byte)'H';
            return firmware;
        }

        static UpgradeResult WaitEnd(UpgradeWorker worker)
        {
            // Polls up to 300 times at 50 ms intervals, about 15 s in all. The state is returned
            // even if the run is still going.
            for (int i = 0; i < 300 && worker.UpgradeResult.State == UpgradeResult.UpgradeState.Running; i++)
                Thread.Sleep(50);
            return worker.UpgradeResult;
        }

        [Fact]
        public void ImageMakerTakesPlainAndEncodedFirmware()
        {
            byte[] plain = Firmware(600);
            File.WriteAllBytes(_strFile, plain);
            // A plain image that starts with "DH" comes back unchanged.
            Assert.Equal(plain, ImageMaker.Create(ImageType.All, _strFile));

            // each byte XOR 72 XOR the low byte of its index
            File.WriteAllBytes(_strFile, plain.Select((b, i) => (byte)(b ^ 72 ^ (i & 0xFF))).ToArray());
            // ImageMaker must undo the encoding. For example, index 0 holds 'D' 68 ^ 72 ^ 0 = 12,
            // and index 1 holds 'H' 72 ^ 72 ^ 1 = 1.
            Assert.Equal(plain, ImageMaker.Create(ImageType.All, _strFile));

            // Read raw, the first byte is not 'D'. Decoded, the header reads "DX" rather than
            // "DH", so neither form is accepted and Create returns null.
            File.WriteAllBytes(_strFile, new byte[] { (byte)'D' ^ 72, (byte)'X' ^ 73, 1, 2 });
            Assert.Null(ImageMaker.Create(ImageType.All, _strFile));
        }

        [Fact]
        public void UpgradeDeliversTheWholeFirmware()
        {
            // Two full packets plus a 100-byte remainder, so the final short packet is also sent.
            byte[] firmware = Firmware(UpgradeWorker.PACKET_SIZE * 2 + 100);
            UpgradeWorker worker = new UpgradeWorker();
            // This derived value goes to StartUpgrade with true, while the NVR cases pass plain
            // passwords with false.
            string strPassword = VSWebClient.EncryptAuthorization("admin", "pass-a", "Login to SN-A", "");

            Assert.True(worker.StartUpgrade(_ipc.IP, _ipc.HttpPort, "admin", strPassword, true, firmware));
            UpgradeResult result = WaitEnd(worker);

            Assert.Equal((UpgradeResult.UpgradeState.Success, 100), (result.State, result.Progress));
            Assert.Equal(firmware, _ipc.Firmware);
        }

        [Fact]
        public void QueryModelGivesTheDevicesDefinitions()
        {
            VSWebClient client = new VSWebClient(_ipc.IP, _ipc.HttpPort, "admin", "pass-a");
            Assert.True(client.Login(out string msg), msg);
            Assert.True(client.GetProductDefinition("Device", out LitJson.JsonData data, out msg), msg);
            Assert.Equal("PD-STANDIN", data.ValueAsString());
            Assert.True(client.GetBootParameter("PRODUCT_3A_NAME", out data, out msg), msg);
            Assert.Equal("3A-STANDIN", data["PRODUCT_3A_NAME"].ValueAsString());
            // An unknown boot parameter fails with the device's "Unknown name" message.
            Assert.False(client.GetBootParameter("PRODUCT_NAME", out data, out msg));
            Assert.Equal("Unknown name", msg);
            Assert.True(client.Logout(out msg), msg);
            // After Logout the session is gone, so a further request fails.
            Assert.False(client.GetProductDefinition("Device", out data, out msg));

            Assert.False(new VSWebClient(_ipc.IP, _ipc.HttpPort, "admin", "pass-b").Login(out msg));
            Assert.Equal("Wrong password", msg);
            Assert.False(new VSWebClient("127.0.0.9", _ipc.HttpPort, "admin", "pass-a").Login(out msg));
            Assert.Equal("Device unreachable", msg);
        }

        [Fact]
        public void UpgradeFailsWithAWrongPasswordARefusalOrNoDevice()
        {
            // One worker is reused for every case, so each StartUpgrade must begin a clean run.
            UpgradeWorker worker = new UpgradeWorker();
            Assert.True(worker.StartUpgrade(_nvr.IP, _nvr.HttpPort, "admin", "pass-a", false, Firmware(10)));
            Assert.Equal((UpgradeResult.UpgradeState.Fail, "Login fail, wrong password"), (WaitEnd(worker).State, worker.UpgradeResult.Description));
            // A null Firmware shows that nothing reached the device.
            Assert.Null(_nvr.Firmware);

            byte[] noHeader = Firmware(10);
            // The header now reads "DX", which the NVR rejects.
            noHeader[1] = (byte)'X';
            Assert.True(worker.StartUpgrade(_nvr.IP, _nvr.HttpPort, "admin", "nvr-password", false, noHeader));
            Assert.Equal((UpgradeResult.UpgradeState.Fail, "Device refused the firmware"), (WaitEnd(worker).State, worker.UpgradeResult.Description));
            Assert.Null(_nvr.Firmware);

            Assert.True(worker.StartUpgrade("127.0.0.9", _nvr.HttpPort, "admin", "nvr-password", false, Firmware(10)));
            Assert.Equal((UpgradeResult.UpgradeState.Fail, "Device unreachable"), (WaitEnd(worker).State, worker.UpgradeResult.Description));

            // An empty image is refused straight away: StartUpgrade returns false and LastError
            // holds the reason.
            Assert.False(worker.StartUpgrade(_nvr.IP, _nvr.HttpPort, "admin", "nvr-password", false, new byte[0]));
            Assert.NotEmpty(worker.LastError.Message);
        }
    }
}
