/*
 * Wraps a TcpClient as an ICommuniClient that connects asynchronously, writes outgoing bytes
 * synchronously and runs a chain of asynchronous reads whose bytes are handed to an IResolver. A
 * client is either created empty and given an IPEndPoint before Connect, or built from an accepted
 * TcpClient, in which case reading starts at once. Each read callback adds to the count of
 * unprocessed bytes, lets the resolver cut datagrams out of ReceiveBuffer and raises OnReceived
 * once per datagram, with a clone that shares the socket as sender. Send, connect and receive
 * failures are logged and routed to Disconnect, which raises OnDisconnecting and OnDisconnected
 * around closing the socket.
 */
namespace cmmLib
{
	using System;
	using System.Net.Sockets;
    using System.Threading;
    using System.Net;
    using System.IO;
    using log4net;

	/// <summary>
	/// TcpClientEx 封装 System.Net.Sockets.TcpClient 实现 ICommuniClient 接口
    /// </summary>
    public class TcpClientEx: ICommuniClient, System.ICloneable
    {
        #region 本地变量
        private ILog logger = LogManager.GetLogger(typeof(TcpClientEx));
        private ManualResetEvent SendEvent = new ManualResetEvent(false);
        #region Events
            public event EventHandler OnConnected;
            public event EventHandler OnConnecting;
            public event EventHandler OnReceived;
            public event EventHandler OnDisconnecting;
            public event EventHandler OnDisconnected;
        #endregion 
        #region 成员变量
            /// <summary>
            /// The connection itself; Send locks on this object so concurrent writes through one
            /// instance don't interleave their bytes.
            /// </summary>
            public	TcpClient		_TcpClient;
            private	IDatagram		_Datagram;//暂存已经收到的Datagram，以便返回DatagramEventArgs
            /// <summary>
            /// Count of bytes at the front of ReceiveBuffer that the resolver has not yet consumed;
            /// each read adds its length, and the next read writes after them.
            /// </summary>
            private	int				NumOfRemainBytes;//缓冲区中未处理的字节数
            /// <summary>
            /// Replaced whenever ReceiveBufferSize is set, and passed by reference to the resolver,
            /// so the resolver can swap in another array.
            /// </summary>
            private byte[] ReceiveBuffer;
            private IResolver _Resolver;
            private IPEndPoint _IPEndPoint;
        #endregion 
        #endregion
        public StreamWriter TraceFileWriter=null;
        #region 构造与析构
            #region 构造、虚的构造、析构
            /// <summary>
            /// 不采用异步操作构造TcpExClient类的实例
            /// </summary>
			public TcpClientEx()
			{
                // _IPEndPoint stays null here, so IPEndPoint must be assigned before Connect or
                // Clone, both of which use it.
                _TcpClient = new TcpClient();
				_TcpClient.SendBufferSize	= 8192;
				_TcpClient.ReceiveBufferSize= 8192;
                ReceiveBuffer = new byte[8192];
            }

            /// <summary>
            /// 通过构造函数传入TcpClient接受数据后构造TcpClientEx类的实例
            /// </summary>
            /// <param name="tcpclient">构造函数传入TcpClient接受数据后构造TcpClientEx类的实例</param>
            /// <param name="ReceiveBufferSize">接收缓冲区字节数</param>
            public TcpClientEx(TcpClient tcpclient,int ReceiveBufferSize)
            {
                _TcpClient = tcpclient;
                // The accepted socket is already connected, so the endpoint comes from its remote
                // side.
                _IPEndPoint =(IPEndPoint)(tcpclient.Client.RemoteEndPoint);
                // Setting the property allocates ReceiveBuffer; this must come before
                // BeginReceive, which reads into it.
                this.ReceiveBufferSize = ReceiveBufferSize;
                BeginReceive();
            }

            #endregion
		#endregion
		#region Method
			#region 对ICommunication继承的成员
            /// <summary>
            /// 采用异步方法与远程主机建立连接
            /// </summary>
            public void Connect()
            {
                // Raises OnConnecting, then starts a non-blocking connect that ConnectCallBack
                // completes; an error while starting, such as a null endpoint, is only logged and
                // raises no Disconnect events.
                try
                {
					OnConnectingHandler(this, new EventArgs());
                    _TcpClient.Client.BeginConnect(_IPEndPoint, new AsyncCallback(ConnectCallBack), null);
                }
                catch (SocketException SE)
                {
                    logger.Error("Connect: ", SE);
                }
                catch (Exception ex)
                {
                    logger.Error("Connect: ", ex);
                }
            }
            /// <summary>
            /// 使用Socket发送数据到远程主机
            /// </summary>
            /// <param name="datagram">数据</param>
            public void Send(byte[] datagram)
			{
                try
                {
                    // The lock covers the whole synchronous Write; any failure, including a closed
                    // stream, ends in Disconnect.
                    lock (_TcpClient)
                    {
                        NetworkStream ns = _TcpClient.GetStream();
                        ns.Write(datagram, 0, datagram.Length);
                    }
                }
                catch (IOException ex)
                {
                    logger.Error("Send: ", ex);
                    Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("Send: ", ex);
                    Disconnect();
                }
			}
			public void Send(IDatagram datagram)
			{
				try
                {
					lock (_TcpClient)
					{
						NetworkStream ns = _TcpClient.GetStream();
                        // DataBuffer is written whole; a null datagram or buffer throws and, like
                        // a write error, ends in Disconnect.
                        byte[] buff = datagram.DataBuffer;
                        ns.Write(buff, 0, buff.Length);
                    }
                }
                catch (IOException ex)
                {
                    logger.Error("Send: ", ex);
                    Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("Send: ", ex);
                    Disconnect();
                }
			}
			/// <summary>
			/// 断开与远程主机的连接
			/// </summary>
			public void Disconnect()
			{
                //并先后触发OnDisConnecting，OnDisConnected事件
                try
                {
				    // Disconnecting fires before the socket is touched, so handlers can still
				    // reach the connection.
				    OnDisconnectingHandler(this, new EventArgs());
                    if (_TcpClient != null)
                        if (_TcpClient.Client != null)
                        {
                            // On an already closed socket Shutdown throws; the error is logged and
                            // both events are still raised.
                            _TcpClient.Client.Shutdown(SocketShutdown.Both);
                            _TcpClient.Client.Close();
                        }
                }
                catch (SocketException SE)
                {
                    logger.Error("Disconnect: ", SE);
                }
                catch (Exception ex)
                {
                    logger.Error("Disconnect: ", ex);
                }
                finally
                {
                    // Runs even when shutdown fails, so each call raises OnDisconnected, including
                    // repeated calls.
                    OnDisconnectedHandler(this, new EventArgs());
                }
			}
			#endregion
            #region ICloneable 接口成员
            /// <summary>
            /// Builds a copy for one received datagram: a fresh instance whose own socket is closed
            /// and replaced by this instance's socket, so the copy reports the same ClientID, hash
            /// code and endpoint and its Send writes on the same connection. The copy has no event
            /// subscribers, resolver or receive loop of its own.
            /// </summary>
            object System.ICloneable.Clone()
            { 
                TcpClientEx tce = new TcpClientEx();
                // Requires _IPEndPoint to be set; the copy gets its own IPEndPoint object with the
                // same address and port.
                tce.IPEndPoint = new IPEndPoint(_IPEndPoint.Address, _IPEndPoint.Port);
                tce._TcpClient.Close();
                tce._TcpClient = new TcpClient();
                tce._TcpClient.Client.Close();
                tce._TcpClient.Client = _TcpClient.Client;
                return tce;
            }
            #endregion
        #endregion
        #region Property
            #region _TcpClient的Property访问器
            public TcpClient TcpClient
			{
				get
				{
					return _TcpClient;
				}
            }
            #endregion
            #region _IPEndPoint 的 访问器
            public IPEndPoint IPEndPoint 
            {
                get
                {
                    return _IPEndPoint;
                }
                set
                {
                    _IPEndPoint = value;
                }
            }
            #endregion 
            #region Resolver 的 Property 访问器
            public IResolver Resolver
            {
                set
                {
                    _Resolver = value;
                }
                get
                {
                    return _Resolver;
                }
            }
            #endregion
            #region Datagram 的Property访问器
			public IDatagram Datagram//当前的通讯数据
			{
				set
				{
					_Datagram = value;
                }
				get
				{
                    return _Datagram;
				}
            }
            #endregion
            #region ReceiveBufferSize 的 Property 访问器
            public int ReceiveBufferSize
            {
                set
                {
                    // Assigning allocates a fresh array, discarding any bytes still waiting in the
                    // old one, and mirrors the size onto the socket's receive buffer.
                    ReceiveBuffer = new Byte[value];
                    _TcpClient.ReceiveBufferSize = ReceiveBuffer.Length;
                }
                get
                {
                    return ReceiveBuffer.Length;
                }
            }
            #endregion ReceiveBufferSize的Property访问器
            #region SendBufferSize 的 Property 访问器
            public int SendBufferSize
            {
                set
                {
                    _TcpClient.SendBufferSize=value;
                }
                get
                {
                    return _TcpClient.SendBufferSize;
                }
            }
            #endregion 
        #endregion
        #region 异步调用相关函数
            private void ConnectCallBack(IAsyncResult ar)
            {
                try
                {
                    // EndConnect throws if the connection failed, which routes to Disconnect; on
                    // success OnConnected is raised before the first read is posted.
                    _TcpClient.Client.EndConnect(ar);
                    OnConnectedHandler(this, new EventArgs());
                    BeginReceive();
                }
                catch (SocketException SE)
                {
                    logger.Error("ConnectCallBack: ",SE);
                    Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("ConnectCallBack: ", ex);
                    Disconnect();
                }
            }

            /// <summary>
            /// BeginReceive，接收数据
            /// </summary>
            private void BeginReceive()
            {
                try
                {
                    // Posts the first read of the loop at offset 0 into the whole buffer, and
                    // ReceiveCallBack posts each later one; GetStream throws on an unconnected
                    // socket, which ends in Disconnect.
                    NetworkStream ns = _TcpClient.GetStream();
                    if (ns.CanRead)
                        ns.BeginRead(ReceiveBuffer, 0, ReceiveBufferSize, new AsyncCallback(ReceiveCallBack), ns);
                }
                catch (Exception ex)
                {
                    logger.Error("BeginReceive: ", ex);
                    Disconnect();
                }

            }
            private void DisconnectCallBack(IAsyncResult ar)
            {
                try
                {
                    _TcpClient.Client.EndDisconnect(ar);
                    OnDisconnectedHandler(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    logger.Error("DisconnectCallBack: " + ex.Message);
                }
            }
            /// <summary>
            /// ReceiveCallBack
            /// </summary>
            /// <param name="ar">IAsyncResult</param>
            private void ReceiveCallBack(IAsyncResult ar)
            {
                // The stream travels as the async state so each callback continues reading the
                // same stream.
                NetworkStream _ns = (NetworkStream)ar.AsyncState;
                try
                {
                    // If the socket is no longer connected the loop simply stops here, without
                    // raising any Disconnect events.
                    if (_ns == null || !_TcpClient.Client.Connected) { return; }
                    
                    int ReceivedBytes = _ns.EndRead(ar);
                    // A zero-byte read means the peer closed its side, so the connection is torn
                    // down.
                    if (ReceivedBytes == 0)
                    {
                        logger.Error("ReceiveCallBack: Disconnect() in TcpClientEx.ReceiveCallBack(IAsyncResult ar)");
                        Disconnect();
                        return;
                    }

                    // Worked example with an 8192-byte buffer: 20 bytes were left over and 300
                    // arrive, so 320 are offered to the resolver; if it leaves 50, the next read
                    // starts at offset 50 with room for 8142.
                    NumOfRemainBytes += ReceivedBytes;
                    // The resolver returns the complete datagrams and updates NumOfRemainBytes; a
                    // null result just means none were complete, while a null resolver throws and
                    // ends in Disconnect.
                    IDatagram[] dgs = _Resolver.Resolve(ref ReceiveBuffer, ref NumOfRemainBytes);
                    if (dgs != null)
                    {
                        foreach (IDatagram dg in dgs)
                        {
                            // Each datagram gets its own clone as sender, so a handler can keep it
                            // or reply through it; handlers run on this callback thread before the
                            // next read is posted.
                            TcpClientEx tcpdg = (TcpClientEx)((ICloneable)this).Clone();
                            tcpdg.Datagram = dg;
                            OnReceivedHandler(tcpdg, new EventArgs());
                        }
                    }

                    // The next read appends after the unconsumed bytes, so they stay in place for
                    // the resolver's next pass.
                    if (_ns.CanRead)
                        _ns.BeginRead(
                            ReceiveBuffer,
                            NumOfRemainBytes,
                            ReceiveBufferSize - NumOfRemainBytes,
                            new AsyncCallback(ReceiveCallBack),
                            _ns);
                    else
                    {
                        logger.Error("ReceiveCallBack: ns.CanRead=false, disconnect");
                        Disconnect();
                    }


                }
                catch (IOException IE)
                {
                    logger.Error("ReceiveCallBack:" , IE);
                    Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("ReceiveCallBack:", ex);
                    Disconnect();
                }
            }
            /// <summary>
            /// SendCallBack - The System.IAsyncResult receives the result.
            /// </summary>
            /// <param name="ar">
            /// The System.IAsyncResult.
            /// </param>
            private void SendCallBack(IAsyncResult ar)
            {
                NetworkStream ns = (NetworkStream)ar.AsyncState;
                try
                {
                    SendEvent.Set();
                    ns.EndWrite(ar);
                }
                catch (Exception ex)
                {
                    logger.Error("SendCallBack:", ex);
                    Disconnect();
                }
            }

        #endregion
        #region 外部事件消息分发函数
        /// <summary>
        /// Each raise checks for subscribers first; handlers run synchronously on the thread that
        /// raised the event, often an I/O callback.
        /// </summary>
        protected virtual void OnConnectedHandler(object sender, EventArgs e)
        {
            if (OnConnected != null)
                OnConnected(sender, e);
        }
        protected virtual void OnConnectingHandler(object sender, EventArgs e)
        {
            if (OnConnecting != null)
                OnConnecting(sender, e);
        }
        protected virtual void OnDisconnectedHandler(object sender, EventArgs e)
        {
            if (OnDisconnected != null)
                OnDisconnected(sender, e);
        }
        protected virtual void OnDisconnectingHandler(object sender, EventArgs e)
        {
            if (OnDisconnecting != null)
                OnDisconnecting(sender, e);
        }
        protected virtual void OnReceivedHandler(object sender, EventArgs e)
        {
            if (OnReceived != null)
                OnReceived(sender, e);
        }
        #endregion
        #region
        public override int GetHashCode()
        {
            return ClientID;
        }
        /// <summary>
        /// The socket's OS handle as an int identifies the session; it is also the hash code and
        /// the server's table key, and a clone reports the same value because it holds the same
        /// socket.
        /// </summary>
        public int ClientID
        {
            get
            {
                return _TcpClient.Client.Handle.ToInt32();
            }
        }
        public override string ToString()
        {
            return string.Format("IP={0} Port={1} Session={2}", IPEndPoint.Address, IPEndPoint.Port, GetHashCode());
        }
        /// <summary>
        /// Objects are equal when their hash codes match, so a clone equals its source.
        /// </summary>
        public override bool Equals(object obj)
        {
            return GetHashCode() == obj.GetHashCode();
        }
        #endregion
        /// <summary>
        /// Debug.WriteLine output appears only when the library is built with DEBUG defined.
        /// </summary>
        public void WriteTrace(string info)
        {
            System.Diagnostics.Debug.WriteLine(info);
        }
    }
}
