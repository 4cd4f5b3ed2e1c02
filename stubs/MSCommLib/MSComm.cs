// Stand-in for the interop of the MSComm serial control (MSCommLib), a Windows COM control that
// can't be had here: only the members RSMSComm uses, handed on to System.IO.Ports.SerialPort.
// CommPort N is the port named "COM" + N; Settings is "baud,parity,data,stop".
using System;
using System.IO.Ports;

namespace MSCommLib
{
    public enum HandshakeConstants { comNone }

    public enum InputModeConstants { comInputModeBinary }

    public enum CommEventConstants { comEvReceive }

    public interface MSComm
    {
        event Action OnComm;
        short CommPort { get; set; }
        string Settings { get; set; }
        short RThreshold { get; set; }
        HandshakeConstants Handshaking { get; set; }
        InputModeConstants InputMode { get; set; }
        short InputLen { get; set; }
        bool PortOpen { get; set; }
        short InBufferSize { set; }
        short OutBufferSize { get; set; }
        short InBufferCount { get; }
        CommEventConstants CommEvent { get; }
        object Input { get; }
        object Output { set; }
    }

    public class MSCommClass : MSComm
    {
        private readonly SerialPort _port = new SerialPort();

        public MSCommClass()
        {
            // Only DataReceived raises OnComm here, always as comEvReceive; the MSComm control
            // also raises it for errors and line changes.
            _port.DataReceived += delegate
            {
                if (RThreshold <= 0)
                    return;
                CommEvent = CommEventConstants.comEvReceive;
                if (OnComm != null)
                    OnComm();
            };
        }

        public event Action OnComm;
        public short CommPort { get; set; }
        public string Settings { get; set; }
        public short RThreshold { get; set; }
        /// <summary>
        /// Handshaking is stored but never given to the SerialPort, whereas the control applies it;
        /// for comNone, the only value here, the SerialPort default Handshake.None matches.
        /// </summary>
        public HandshakeConstants Handshaking { get; set; }
        public InputModeConstants InputMode { get; set; }
        public short InputLen { get; set; }
        public CommEventConstants CommEvent { get; private set; }

        public bool PortOpen
        {
            get { return _port.IsOpen; }
            set
            {
                if (!value)
                {
                    _port.Close();
                    return;
                }
                string[] s = Settings.Split(',');
                _port.PortName = "COM" + CommPort;
                _port.BaudRate = int.Parse(s[0]);
                _port.Parity = (Parity)"noems".IndexOf(s[1]);
                _port.DataBits = int.Parse(s[2]);
                _port.StopBits = (StopBits)int.Parse(s[3]);
                _port.Open();
            }
        }

        public short InBufferSize
        {
            set { _port.ReadBufferSize = value; }
        }

        public short OutBufferSize
        {
            get { return (short)_port.WriteBufferSize; }
            set { _port.WriteBufferSize = value; }
        }

        public short InBufferCount
        {
            get { return (short)_port.BytesToRead; }
        }

        public object Input
        {
            get
            {
                int count = _port.BytesToRead;
                if (InputLen > 0 && InputLen < count)
                    count = InputLen;
                byte[] bytes = new byte[count];
                Array.Resize(ref bytes, _port.Read(bytes, 0, count));
                return bytes;
            }
        }

        public object Output
        {
            set
            {
                byte[] bytes = (byte[])value;
                _port.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
