/*
 * Wraps a System.IO.Ports.SerialPort as an ICommuniClient/ICommunication endpoint with an
 * asynchronous read loop. Connect opens the port and starts BeginRead on its base stream. Each
 * ReceiveCallBack appends the new bytes to ReceiveBuffer, lets the IResolver cut datagrams out of
 * it, and raises OnReceived once per datagram with a clone as sender before starting the next
 * read. Sends write synchronously under a lock on the SerialPort, which Disconnect also takes
 * while closing. Any open, read or send failure ends in Disconnect rather than in an error event.
 */
using System;
using System.IO.Ports;
using System.IO;

namespace cmmLib
{
    public class SerialPortEx :
                                ICommuniClient, ICommunication, ICloneable
    {
        /// <summary>
        /// Accumulates bytes between reads; NumOfRemainBytes counts the valid bytes at its start,
        /// and the array's length bounds every read.
        /// </summary>
        private byte[] ReceiveBuffer = new byte[8192];

        public SerialPort SerialPort
        {
            get { return _SerialPort; }
        }
        
        public string PortName
        {
            get { return _SerialPort.PortName; }
            set { _SerialPort.PortName = value; }
        }
        
        /// <summary>
        /// Wraps a new SerialPort with default settings, so the port name and other settings must
        /// be set before Connect.
        /// </summary>
        protected SerialPortEx()
        {
            _SerialPort = new SerialPort();
        }

        public SerialPortEx(SerialPort sport)
        {
            _SerialPort = sport;
        }

        /// <summary>
        /// Runs once per completed read; the stream arrives as the async state so that the same
        /// stream is ended and then read again.
        /// </summary>
        private void ReceiveCallBack(IAsyncResult ar)
        {
            Stream stream = (Stream)ar.AsyncState;
            try
            {
                int numOfNewBytes = stream.EndRead(ar);
                // A zero-byte read closes the port without issuing another read, which ends the
                // loop.
                if (numOfNewBytes == 0)
                {
                    Disconnect();
                    return;
                }

                // The bytes were read in at offset NumOfRemainBytes, so adding the count keeps it
                // equal to the valid length; for example, 5 leftover bytes plus 7 read gives 12.
                NumOfRemainBytes += numOfNewBytes;
                // The resolver receives the buffer and the count by ref, so it may replace the
                // buffer and lower the count to the bytes it did not consume.
                IDatagram[] datagramList =
                    _Resolver.Resolve(ref ReceiveBuffer, ref NumOfRemainBytes);

                if (datagramList != null)
                {
                    foreach (IDatagram datagram in datagramList)
                    {
                        // Each datagram gets its own clone around the same SerialPort, so a
                        // handler reads the message from the sender's Datagram property.
                        SerialPortEx serialPort =
                            (SerialPortEx)((ICloneable)this).Clone();
                        serialPort.Datagram = datagram;
                        OnReceivedHandler(serialPort, new EventArgs());
                    }
                }

                // The next read starts after the leftover bytes and asks for at most the free
                // space, so it never writes past the end of the buffer.
                stream.BeginRead(ReceiveBuffer,
                                 NumOfRemainBytes,
                                 ReceiveBufferSize - NumOfRemainBytes,
                                 new AsyncCallback(ReceiveCallBack),
                                 stream);
            }
            catch
            {
                // Any exception, including one thrown by an OnReceived handler, closes the port
                // and stops the read loop.
                Disconnect();
            }
        }

        private void SendCallBack(IAsyncResult ar)
        {
            // Completes a write started with the stream as async state; a failure is printed to
            // the console and closes the port.
            Stream stream = (Stream)ar.AsyncState;
            try
            {
                stream.EndWrite(ar);
            }
            catch(Exception ex)
            {
                Console.Write(ex);
                Disconnect();
            }
        }

        IResolver _Resolver;
        int NumOfRemainBytes;
        
        IDatagram _Datagram;

   
        #region ICommunication Members

        SerialPort _SerialPort;

        protected virtual void OnConnectedHandler(object sender, EventArgs e)
        {
            if (OnConnected != null)
            {
                OnConnected(sender, e);
            }
        }

        public event EventHandler OnConnected;

        protected virtual void OnConnectingHandler(object sender, EventArgs e)
        {
            if (OnConnecting != null)
            {
                OnConnecting(sender, e);
            }
        }

        public event EventHandler OnConnecting;

        #endregion

        #region ICommuniClient Members


        public int ClientID
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                 throw new Exception("The method or operation is not implemented.");
            }
        }

        public IDatagram Datagram
        {
            get { return _Datagram; }
            set { _Datagram = value; }
        }

        public void Connect()
        {
            try
            {
                OnConnectingHandler(this, new EventArgs());
                _SerialPort.Open();
                Stream stream = _SerialPort.BaseStream;
                // The first read fills from offset 0 into the whole buffer and starts the loop
                // that ReceiveCallBack keeps going.
                stream.BeginRead(ReceiveBuffer,
                                 0,
                                 ReceiveBufferSize,
                                 new AsyncCallback(ReceiveCallBack),
                                 stream);
                OnConnectedHandler(this, new EventArgs());
            }
            catch
            {
                // A failed open or read start raises OnDisconnecting and OnDisconnected instead of
                // OnConnected.
                Disconnect();
            }
        }

        protected virtual void OnDisconnectingHandler(object sender, EventArgs e)
        {
            if (OnDisconnecting != null)
            {
                OnDisconnecting(sender, e);
            }
        }

        protected virtual void OnReceivedHandler(object sender, EventArgs e)
        {
            if (OnReceived != null)
            {
                OnReceived(sender, e);
            }
        }

        public event EventHandler OnReceived;

        public event EventHandler OnDisconnecting;

        protected virtual void OnDisconnectedHandler(object sender, EventArgs e)
        {
            if (OnDisconnected != null)
            {
                OnDisconnected(sender, e);
            }
        }

        public event EventHandler OnDisconnected;

        public IResolver Resolver
        {
            get
            {
                return _Resolver;
            }
            set
            {
                _Resolver = value;
            }
        }

        public int ReceiveBufferSize
        {
            get
            {
                return ReceiveBuffer.Length;
            }
            set
            {
                // The new array discards any pending bytes, while NumOfRemainBytes keeps its
                // value. SerialPort refuses ReadBufferSize changes on an open port, so set this
                // before Connect.
                ReceiveBuffer = new byte[value];
                _SerialPort.ReadBufferSize = ReceiveBuffer.Length;
                
            }
        }

        public int SendBufferSize
        {
            get
            {
                return _SerialPort.WriteBufferSize;
            }
            set
            {
                _SerialPort.WriteBufferSize = value;
            }
        }

        /// <summary>
        /// Send the serial bit data
        /// </summary>
        /// <param name="datagram">the serial bit data</param>
        public void Send(byte[] datagram)
        {
            try
            {
                // Locking on the SerialPort keeps writes from interleaving with each other or with
                // Close in Disconnect. Clones share this lock because they wrap the same port.
                lock (_SerialPort)
                {
                    System.IO.Stream serialPortStream = _SerialPort.BaseStream;
                    serialPortStream.Write(datagram, 0, datagram.Length);
                }
            }
            catch
            {
                // A write failure closes the port rather than being reported.
                Disconnect();
            }// Close the serial port when encounter error
        } // end method Send

        /// <summary>
        /// Send the serial bit data
        /// </summary>
        /// <param name="datagram">the serial bit data</param>
        public void Send(IDatagram datagram)
        {
            try
            {
                lock (_SerialPort)
                {
                    System.IO.Stream serialPortStream = _SerialPort.BaseStream;
                    byte[] buf = datagram.DataBuffer;
                    serialPortStream.Write(buf, 0, buf.Length);
                }
            }
            catch
            {
                Disconnect();
            }// Close the serial port when encounter error
        } // end method Send

        public void Disconnect()
        {
            try
            {
                // OnDisconnected runs in the finally even if Close throws, and the exception still
                // propagates. Calling this on a clone closes the port shared with the original.
                OnDisconnectingHandler(this, new EventArgs());
                // 关闭串口
                lock (_SerialPort)
                {
                    _SerialPort.Close();
                }
            }
            finally
            {
                OnDisconnectedHandler(this, new EventArgs());
            }
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            // Only the SerialPort reference is passed on, so the clone has no resolver, pending
            // bytes or event subscribers of its own.
            return new SerialPortEx(_SerialPort);
        }

        #endregion

        public override string ToString()
        {
            return _SerialPort.PortName ;
        }

    }//end serialPort
}
