using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Toolkit.UpgradeTool
{
    /// <summary>
    /// Upgrades one device over TCP: a DVRIP login, then the firmware in DVRIP upgrade packets,
    /// each answered by the device. StartUpgrade returns at once and UpgradeResult follows the run.
    /// </summary>
    public class UpgradeWorker
    {
        // 设备应答: 与请求相同的 32 字节头, 第 0 字节为所应答的命令, 第 8 字节为结果
        public const int ANSWER_LENGTH = 32;
        public const int ANSWER_RESULT_OFFSET = 8;
        public const byte RESULT_OK = 0;
        public const byte RESULT_WRONG_PASSWORD = 1;
        public const byte RESULT_FAIL = 2;

        // 每个升级包携带的固件字节数
        public const int PACKET_SIZE = 4096;
        const int CONNECT_TIMEOUT = 5000;
        const int ANSWER_TIMEOUT = 10000;

        /// <summary>
        /// Set by the caller to the device it upgrades; "" while the worker is free.
        /// </summary>
        public string Tag { get; set; } = "";
        public UpgradeResult UpgradeResult { get; private set; } = new UpgradeResult();
        public Exception LastError { get; private set; }

        string _ip;
        int _port;
        string _userName;
        string _password;
        bool _bMd5Encrypt;
        byte[] _firmware;

        /// <summary>
        /// False, with LastError set, when the worker is busy or there is no firmware; else the
        /// upgrade runs on a background thread.
        /// </summary>
        public bool StartUpgrade(string ip, int port, string userName, string password, bool bMd5Encrypt, byte[] firmware)
        {
            if (UpgradeResult.State == UpgradeResult.UpgradeState.Running)
            {
                LastError = new InvalidOperationException("Upgrade is running");
                return false;
            }
            if (firmware == null || firmware.Length == 0)
            {
                LastError = new ArgumentException("No firmware");
                return false;
            }
            _ip = ip;
            _port = port;
            _userName = userName;
            _password = password;
            _bMd5Encrypt = bMd5Encrypt;
            _firmware = firmware;

            UpgradeResult.Reset();
            UpgradeResult.Description = "Connecting";
            UpgradeResult.State = UpgradeResult.UpgradeState.Running;
            Thread thread = new Thread(new ThreadStart(ThreadUpgrade));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        void ThreadUpgrade()
        {
            Stopwatch watch = Stopwatch.StartNew();
            string strFail = Upgrade();
            UpgradeResult.UseMillSecond = (int)watch.ElapsedMilliseconds;
            // State goes last, since the caller reads the rest once it is no longer Running.
            if (strFail == null)
            {
                UpgradeResult.Progress = 100;
                UpgradeResult.Description = "Upgrade success";
                UpgradeResult.State = UpgradeResult.UpgradeState.Success;
            }
            else
            {
                UpgradeResult.Description = strFail;
                UpgradeResult.State = UpgradeResult.UpgradeState.Fail;
            }
        }

        /// <summary>
        /// Null on success, else a short phrase saying what failed.
        /// </summary>
        string Upgrade()
        {
            CommClient client = new CommClient(new TcpClient(), null);
            try
            {
                if (!client.tc.ConnectAsync(_ip, _port).Wait(CONNECT_TIMEOUT))
                    return "Device unreachable";
                client.tc.ReceiveTimeout = ANSWER_TIMEOUT;
                client.tc.SendTimeout = ANSWER_TIMEOUT;
                NetworkStream stream = client.tc.GetStream();

                UpgradeResult.Description = "Login";
                byte result = Exchange(stream, DVRIP.Login(_userName, _password, _bMd5Encrypt));
                if (result == RESULT_WRONG_PASSWORD)
                    return "Login fail, wrong password";
                if (result != RESULT_OK)
                    return "Login fail";

                // Start first, End last; a firmware of one packet is followed by an empty End.
                UpgradeResult.Description = "Upgrading";
                int nSent = 0;
                DVRIP.UpgradeFlag flag;
                do
                {
                    int nSize = Math.Min(PACKET_SIZE, _firmware.Length - nSent);
                    flag = nSent == 0 ? DVRIP.UpgradeFlag.Start : (nSent + nSize == _firmware.Length ? DVRIP.UpgradeFlag.End : DVRIP.UpgradeFlag.Normal);
                    if (Exchange(stream, DVRIP.Upgrade(flag, _firmware.Length, _firmware, nSent, nSize)) != RESULT_OK)
                        return "Device refused the firmware";
                    nSent += nSize;
                    UpgradeResult.Progress = (int)(nSent * 100L / _firmware.Length);
                } while (flag != DVRIP.UpgradeFlag.End);
                return null;
            }
            catch (IOException)
            {
                return "Connection dropped";
            }
            catch (AggregateException)
            {
                return "Device unreachable";
            }
            catch (SocketException)
            {
                return "Device unreachable";
            }
            finally
            {
                client.tc.Close();
            }
        }

        /// <summary>
        /// Sends one request and reads the device's answer; an answer to another command counts as
        /// a failure.
        /// </summary>
        static byte Exchange(NetworkStream stream, byte[] request)
        {
            stream.Write(request, 0, request.Length);
            byte[] answer = new byte[ANSWER_LENGTH];
            for (int nRead = 0; nRead < answer.Length;)
            {
                int nLen = stream.Read(answer, nRead, answer.Length - nRead);
                if (nLen == 0)
                    throw new IOException("Connection dropped");
                nRead += nLen;
            }
            return answer[0] == request[0] ? answer[ANSWER_RESULT_OFFSET] : RESULT_FAIL;
        }
    }
}
