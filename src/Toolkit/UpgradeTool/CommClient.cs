/*
 * Holds a TcpClient and a SerialPort passed in together and exposes them read-only; either may be
 * null, since the constructor stores what it gets without checks.
 */
using System.Net.Sockets;
using System.IO.Ports;


namespace Toolkit.UpgradeTool
{
    public class CommClient
    {
        private TcpClient _tc = null;
        private SerialPort _sp = null;

        public CommClient(TcpClient tc, SerialPort sp)
        {
            _tc = tc;
            _sp = sp;
        }
        public TcpClient tc
        {
            get { return _tc; }
        }

        public SerialPort sp
        {
            get { return _sp; }
        }
    }
}
