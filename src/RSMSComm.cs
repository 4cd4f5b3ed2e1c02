/*
 * Wraps an MSComm serial control as an ICommuniClient/ICommunication endpoint. InitSerialPort
 * configures the port and Connect opens it. From then on, the control's OnComm event drives
 * reception: new bytes are appended after any leftover bytes counted by NumOfRemainBytes, and the
 * IResolver cuts datagrams out of them, each of which is raised through OnReceived. Failures are
 * stored as text for GetLastErr and signalled through OnErrorAppeared with null sender and
 * arguments, so subscribers must call GetLastErr for the details.
 */
using System;
using System.Collections.Generic;

using MSCommLib;
using log4net;

namespace cmmLib
{
    public class RSMSComm : ICommuniClient, ICommunication
    {
         ILog _logger = LogManager.GetLogger(typeof( RSMSComm));
        private string _lastError  = "";
        private MSComm _sPort = new MSCommClass();
        /// <summary>
        /// Holds received bytes not yet turned into datagrams; NumOfRemainBytes counts how many of
        /// them are valid, starting from index 0.
        /// </summary>
        byte[] _ReceiveBuffer = new byte[8192];
        private IResolver _Resolver;
        private int NumOfRemainBytes;
        private IDatagram _Datagram;

        public RSMSComm()
        {
            // Every MSComm event, whether a receive or not, arrives at _sPort_OnComm through this
            // subscription.
            _sPort.OnComm += _sPort_OnComm;
        }

        public bool Connected
        {
            get { return _sPort.PortOpen; }
        }
    
     
        public string GetLastErr()
        {
            return _lastError;
            
            
        }

        public void InitSerialPort(short portNumber, int baudRate, int parity, int dataBits, int stopBits)
        {
            _sPort.CommPort = portNumber;            
            // parity as System.IO.Ports.Parity: 0 none, 1 odd, 2 even, 3 mark, 4 space
            _sPort.Settings = string.Format("{0},{1},{2},{3}",baudRate,"noems"[parity],dataBits,stopBits); 
            // A threshold of 1 makes MSComm raise a receive event as soon as one byte is buffered.
            _sPort.RThreshold = 1;
            _sPort.Handshaking = HandshakeConstants.comNone;
            // Binary mode makes Input return the byte array that _sPort_OnComm casts, and InputLen
            // 0 makes each read take everything buffered.
            _sPort.InputMode = InputModeConstants.comInputModeBinary;
            _sPort.InputLen = 0;
           
        }

        private void _sPort_OnComm()

        {
            // Any event other than a receive is only reported as an error, with its event code in
            // the message.
            if (_sPort.CommEvent != MSCommLib.CommEventConstants.comEvReceive)
            {
                _lastError = string.Format("<ReceiveMsg> [485] OnComm receive Event[{0}]", _sPort.CommEvent);
                if (OnErrorAppeared != null)
                    OnErrorAppeared(null, null);
            }
            else
            {



                try
                {
                    
                   
                    if (_sPort.PortOpen)
                    {
                        
                        int numOfNewBytes = _sPort.InBufferCount;
                       
                        if (numOfNewBytes == 0)
                            return;
                        

                        // The new bytes are appended after the leftovers. For example, 3 leftover
                        // bytes plus 10 new ones are copied starting at index 3, giving a count of
                        // 13. If the total would exceed the buffer, CopyTo throws and the catch
                        // below reports it.
                        byte[] input = (byte[])_sPort.Input;
                        input.CopyTo(_ReceiveBuffer, NumOfRemainBytes);

                        NumOfRemainBytes += input.Length;
                        // The buffer and the count are passed by ref, so the resolver may replace
                        // the buffer and set how many unconsumed bytes remain for the next event.
                        // A null result raises nothing.
                        IDatagram[] datagramList =
                            _Resolver.Resolve(ref _ReceiveBuffer, ref NumOfRemainBytes);

                        if (datagramList != null)
                        {
                            foreach (IDatagram datagram in datagramList)
                            {
                                // The datagram itself is the sender, so handlers receive the
                                // parsed message rather than this port object.
                                OnReceivedHandler(datagram, new EventArgs());
                            }
                        }
                    }
                    
                      
                }
                catch (Exception ex)
                {
                    _lastError = string.Format("<ReceiveMsg> [485] Catch exception when read: {0}",ex.Message );
                    if (OnErrorAppeared != null)
                        OnErrorAppeared(null, null);
                }

            }
        }

   

        public override string ToString()
        {
            return _sPort.CommPort.ToString();
        }

        public event EventHandler OnConnected;
        public event EventHandler OnErrorAppeared;
        public event EventHandler OnConnecting;

        /// <summary>
        /// Both accessors throw, so ClientID cannot be used on this class.
        /// </summary>
        public int ClientID
        {
            get {
                throw new Exception("The method or operation is not implemented.");
               
                }
            set {
                throw new Exception("The method or operation is not implemented.");
               
                }
        }

        public IDatagram Datagram { get {return _Datagram ; } set { _Datagram = value ;} }

        protected virtual void OnConnectedHandler(object sender, EventArgs e)
        {
            if (OnConnected != null)
            {
                OnConnected(sender, e);
            }
        }

        protected virtual void OnConnectingHandler(object sender , EventArgs e)
        {
            if (OnConnecting != null)
            {
                OnConnecting(sender, e);
            }
        }

        public event EventHandler OnReceived;
        public event EventHandler OnDisconnecting;
        public event EventHandler OnDisconnected;

        public IResolver Resolver { get { return _Resolver; } set { _Resolver = value; } }
        /// <summary>
        /// Assigning a size replaces the array and discards any bytes still waiting for the
        /// resolver. MSComm's input buffer is resized to the same value, cast to short.
        /// </summary>
        public int ReceiveBufferSize { get { return (short)_ReceiveBuffer.Length ;  } set { _ReceiveBuffer = new byte[value];  _sPort.InBufferSize = (short)value ;} }
        public int SendBufferSize { get { return _sPort.OutBufferSize ; } set { _sPort.OutBufferSize = (short)value; } }

        public void Connect()
        {
            try
            {
                // OnConnecting fires before the open attempt and OnConnected fires only if the
                // open succeeds. A failure is logged, stored and reported through OnErrorAppeared
                // instead of being thrown.
                OnConnectingHandler(this, new EventArgs());
                _sPort.PortOpen = true;
                OnConnectedHandler(this, new EventArgs());
            }
            catch (Exception ex)
            {
                _logger.Error("<Connect> Catch exception when opening serial port " + _sPort.CommPort.ToString(), ex);
                _lastError = string.Format("<Connect> Catch exception when open serialport: {0}", ex.Message);

                if (OnErrorAppeared != null)
                    OnErrorAppeared(null, null);
            }//end try
        }//end Connect

        public void Send(byte[] datagram)
        {
            try
            {
                // While the port is closed, the bytes are dropped without any error.
                if(_sPort.PortOpen)
                     _sPort.Output = datagram;

                
            }
            catch (Exception ex)
            {
                _logger.Error("<SendMsg> Catch exception when sending message by serial port " + _sPort.CommPort.ToString(), ex);
                _lastError = string.Format("<SendMsg> Catch exception when write serialport: {0}", ex.Message);

                if (OnErrorAppeared != null)
                    OnErrorAppeared(null, null);
            }//end try



        }//end Send

        public void Send(IDatagram datagram)
        {
            try
            {
                if(_sPort.PortOpen)
                    _sPort.Output = datagram.DataBuffer;
            }
            catch (Exception ex)
            {
                _logger.Error("<SendMsg> Catch exception when sending message by serial port " + _sPort.CommPort.ToString(), ex);
                _lastError = string.Format("<SendMsg> Catch exception when write serialport: {0}", ex.Message);

                if (OnErrorAppeared != null)
                    OnErrorAppeared(null, null);
            }//end try

        }//end Send

        public void Disconnect()
        {
            try
            {
                // OnDisconnected is raised in the finally even when closing throws, but the
                // exception is not caught and reaches the caller.
                OnDisconnectingHandler(this, new EventArgs());
                _sPort.PortOpen = false;
            }
            finally
            {
                OnDisconnectedHandler(this, new EventArgs());
            }
        }

        protected virtual void OnDisconnectingHandler(object sender, EventArgs e)
        {
            if (OnDisconnecting != null)
            {
                OnDisconnecting(sender, e);
            }
        }

        protected virtual void OnDisconnectedHandler(object sender, EventArgs e)
        {
            if (OnDisconnected != null)
            {
                OnDisconnected(sender, e);
            }
        }

        protected virtual void OnReceivedHandler(object sender, EventArgs e)
        {
            if (OnReceived != null)
            {
                OnReceived(sender, e);
            }
        }



    }//end class
}
