/*
 * Accepts TCP connections on a local endpoint and keeps each one as a TcpClientEx in a Hashtable
 * keyed by its socket handle, forwarding the clients' receive and disconnect events as its own.
 * StartListen keeps one asynchronous accept pending and re-posts it after each accepted client, so
 * IPEndPoint, Resolver and the buffer sizes should be set first, since they are copied into each
 * new client. Sends go either to one client, by id or object, or to every client in a snapshot of
 * the table. Entries leave the table through the Disconnect overloads or when a client reports
 * OnDisconnected.
 */
namespace cmmLib
{
	using System;
	using System.Net;
	using System.Net.Sockets;
    using System.Collections;
    using log4net;
    using System.IO;
	/// <summary>
	/// Summary description for TcpServer.
	/// </summary>
    public class TcpServerEx : ICommuniServer
    {
        #region 本地变量
        private ILog logger = LogManager.GetLogger(typeof(TcpServerEx));
        #region Event成员
            public event EventHandler OnAccepted;
			public event EventHandler OnReceived;
            public event EventHandler OnDisconnecting;
            public event EventHandler OnDisconnected;
        #endregion
        #region 成员变量
            /// <summary>
            /// Maps ClientID, the socket handle, to its TcpClientEx; this class makes every change
            /// to it under a lock on the table.
            /// </summary>
            protected	Hashtable		_ClientTable;
            protected	IPEndPoint		_IPEndPoint;
            /// <summary>
            /// Used both as the listener backlog and as the cap on tracked clients.
            /// </summary>
            protected	int				_MaxConnection;
			protected	IResolver		_Resolver;
            protected	TcpListener		_TcpListener;
			protected	int				_ReceiveBufferSize;
			/// <summary>
			/// Has no default, so it is 0 unless set, and that value is copied to each accepted
			/// client.
			/// </summary>
			protected	int				_SendBufferSize;
        #endregion 
        #endregion
        public StreamWriter TraceFileWriter=null;
        public virtual void StartListen()
        {
            // A new listener is created on each call; _IPEndPoint must be set first.
            _TcpListener = new TcpListener(_IPEndPoint);
            _TcpListener.Start(_MaxConnection);
            // Only one accept is pending at a time; AcceptCallBack posts the next.
            _TcpListener.BeginAcceptTcpClient(new AsyncCallback(AcceptCallBack), _TcpListener);
        }
        public virtual void StopListen()
        {
            // Stopping fails the pending accept, which AcceptCallBack treats as the end of the
            // loop; connected clients stay open.
            try { _TcpListener.Stop(); }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        public virtual void Disconnect(int clientid)
        {
            try
            {
                // The entry is removed before the client disconnects, so tcpex_OnDisconnected
                // finds nothing left to remove; an unknown id leaves tcpex null, and the resulting
                // exception is only printed.
                TcpClientEx tcpex = (TcpClientEx)_ClientTable[clientid];
                lock (_ClientTable) { _ClientTable.Remove(clientid); }
                logger.Error("Disconnect() in TcpServerEx.Disconnect(int clientid)");
                tcpex.Disconnect();
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        public virtual void Disconnect(ICommuniClient communiclient)
        {
            try
            {
                // Removal uses ClientID, so passing the clone received with OnReceived removes the
                // same entry as the original.
                lock (_ClientTable) { _ClientTable.Remove(communiclient.ClientID); }
                ((TcpClientEx)communiclient).Disconnect();
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        public virtual void Send(ICommuniClient communiclient, byte[] datagram)
        {
            communiclient.Send(datagram);
        }
        /// <summary>
        /// An id not in the table yields null, and the call throws NullReferenceException to the
        /// caller.
        /// </summary>
        public virtual void Send(int client, byte[] datagram)
        {
            ((ICommunication)_ClientTable[client]).Send(datagram);
        }
        public virtual void Send(int client, IDatagram datagram)//将数据 datagram 发送到socket=client
        {
			((ICommunication)_ClientTable[client]).Send(datagram);
        }
        public virtual void Send(ICommuniClient communiclient, IDatagram datagram)
        {
            communiclient.Send(datagram);
        }
        #region 构造、虚的构造、析构
        /// <summary>
        /// The default constructor of the TcpExServer object. 
        /// This will create a new <see cref="System.Collections.Hashtable"/> object for the clients.
        /// </summary>
		public TcpServerEx()
		{
			_MaxConnection	= 10;
			_ClientTable	= new Hashtable();
			_ReceiveBufferSize	= 8192;
		}
		#endregion
		#region Property 访问器
		#region _Resolver的Set get 访问器
		public virtual IResolver Resolver
		{
            set { _Resolver = value; }
            get { return _Resolver; }
        }

		#endregion _Resolver的Set get 访问器
        #region Datagram的Set get 访问器
        /// <summary>
        /// Set or return the _Datagram data of a <see cref="TcpServerEx"/> object.
        /// </summary>
        public virtual IDatagram Datagram
        {
			set { throw new Exception("The method or operation is not implemented."); }
            get { throw new Exception("The method or operation is not implemented."); }
		}
		#endregion Datagram的Set get 访问器
		#region ReceiveBufferSize SendBufferSize 的 Property访问器
		/// <summary>
		/// Set or return the ReceiveBufferSize of a <see cref="TcpServerEx"/> object.
		/// </summary>
		public virtual int ReceiveBufferSize
		{
			// Read only when a client is accepted, so a change affects later connections, not
			// existing ones.
			set {_ReceiveBufferSize	= value;}
			get {return _ReceiveBufferSize;}
		}
		public int SendBufferSize
		{
			set {_SendBufferSize	= value;}
			get	{return _SendBufferSize;}
		}
		#endregion
		#region 数据发送与接收
		public virtual void Send(byte[] datagram)
		{
			Hashtable clientTable;
			// Sending works on a copy because a failed send disconnects the client, and its
			// OnDisconnected handler removes it from _ClientTable on this same thread, which would
			// break enumeration of the live table.
			lock (_ClientTable) { clientTable = (Hashtable)_ClientTable.Clone(); }
			foreach(TcpClientEx session in clientTable.Values)
			{
                Send(session, datagram);
			}
		}
		
		/// <summary>
		/// 把 datagram 发送到所有已连接的客户端。
		/// </summary>
		/// <param name="datagram">The data package to send.</param>
        public virtual void Send(IDatagram datagram)
		{
            Hashtable clientTable;
            lock (_ClientTable) { clientTable = (Hashtable)_ClientTable.Clone(); }
			foreach(TcpClientEx session in clientTable.Values)
			{
                Send(session, datagram);
			}
		}
		#endregion
		/// <summary>
		/// 如果存在Remote Connection，则断开并且清除_ClientTable。
        /// Disconnect all of the _Connections. Then,clear up the _ClientTable.
		/// </summary>
		public virtual void Disconnect()
		{
			// Inside the lock the keys are first copied to an array, because each s.Disconnect()
			// re-enters the lock on this thread through tcpex_OnDisconnected and removes its own
			// key.
			if(_ClientTable.Count>0)
			{
                lock (_ClientTable)
				{
                    int[] sessions = new int[_ClientTable.Count];
                    _ClientTable.Keys.CopyTo(sessions, 0);
					for( int i=0;i<sessions.Length;i++)
					{
                        TcpClientEx s = (TcpClientEx)_ClientTable[sessions[i]];
						try
						{
                            logger.Error("Disconnect() in TcpServerEx.Disconnect()");
							s.Disconnect();
						}
						catch(Exception ex){Console.WriteLine(ex);}
					}
                    // Clears any entries that the disconnect events did not remove.
                    _ClientTable.Clear();
				}
			}
		}
        public virtual Hashtable ClientTable 
        {
            get
            {
                return _ClientTable;
            }
        }

		/// <summary>
		/// Set or return the IPEndPoint of a <see cref="TcpServerEx"/> object.
        /// set or return the local IPEndPoint.
		/// </summary>
		public virtual IPEndPoint IPEndPoint
		{
			set {_IPEndPoint = value;}
			get	{return _IPEndPoint;}
		}

        /// <summary>
        /// Set or return the maximum connection of a <see cref="TcpServerEx"/> object.
        /// </summary>
		public virtual int MaxConnection
		{
			set {_MaxConnection = value;}
            get { return _MaxConnection; }
		}

        /// <summary>
        /// Return the TcpListener object.
        /// </summary>
        public virtual TcpListener TcpListener
        {
            get
            {
                return _TcpListener;
            }
        }
        #endregion
        #region Process

        /// <summary>
        /// AcceptCallBack(IAsyncResult ar)
        /// </summary>
        /// <param name="ar">The returned result from the asynchronous operations.</param>
        private void AcceptCallBack(IAsyncResult ar)
		{
			try
			{
                // EndAcceptTcpClient throws once the listener is stopped; the next accept is
                // posted only after the new client is registered.
                TcpClient tcp = _TcpListener.EndAcceptTcpClient(ar);
                AddNewClient(tcp);
                _TcpListener.BeginAcceptTcpClient(new AsyncCallback(AcceptCallBack), _TcpListener);
            }
			catch(ObjectDisposedException OD)
			{Console.WriteLine(OD);}
			catch(SocketException SE)
			{
				// Other socket errors affect only the failed accept, so listening continues; a
				// disposed listener ends the loop.
				Console.WriteLine(SE);
				if (SE.SocketErrorCode != SocketError.OperationAborted)// aborted: StopListen
					_TcpListener.BeginAcceptTcpClient(new AsyncCallback(AcceptCallBack), _TcpListener);
			}
			catch(Exception ex)
			{Console.WriteLine(ex);}
		}
		/// <summary>
		/// ListenThreadFun 暂时无用。
		/// </summary>
		private void ListenThreadFun()
		{

		}
		#endregion
		#region 新接入Client的处理
		private void AddNewClient(TcpClient tcp)
		{
            // Worked example with the default cap of 10: with 10 clients in the table, an eleventh
            // is still wrapped and starts reading in the TcpClientEx constructor, but it is then
            // disconnected without being added or announced through OnAccepted.
            try
            {
                //Prepare my ClientTcpEx object informations.
                TcpClientEx tcpex = new TcpClientEx(tcp,_ReceiveBufferSize);
			
                //If the connection reaches the max number, we disconnected it immediately.
                if (_ClientTable.Count < _MaxConnection)
                {
                    // Settings are copied per client, so later changes to the server's properties
                    // don't reach this client.
                    tcpex.Resolver = _Resolver;
                    tcpex.SendBufferSize = _SendBufferSize;
                    tcpex.TraceFileWriter = TraceFileWriter;

                    // And the receiving data function is void tcpex_OnReceived(object sender, EventArgs e).
                    tcpex.OnReceived += new EventHandler(tcpex_OnReceived);
                    tcpex.OnDisconnecting += new EventHandler(tcpex_OnDisconnecting);
                    tcpex.OnDisconnected += new EventHandler(tcpex_OnDisconnected);
                    // Keyed by the socket handle; an entry with a reused handle is overwritten.
                    lock (_ClientTable) { _ClientTable[tcpex.GetHashCode()] = tcpex; }
                    // OnAccepted fires only after the client is in the table, so handlers can
                    // already send to it by id.
                    OnAcceptedHandler(tcpex,new EventArgs());
                }
                else
                {
                    logger.Error("Disconnect() in TcpServerEx.AddNewClient(TcpClient tcp)");
                    // The rejected client has no server handlers attached, so its disconnect
                    // events don't reach the server's subscribers.
                    tcpex.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
		}

        void tcpex_OnDisconnecting(object sender, EventArgs e)
        {
            OnDisconnectingHandler(sender,e);
        }

		private void tcpex_OnReceived(object sender, EventArgs e)
		{
			OnReceivedHandler(sender,e);
		}
		/// <summary>
		/// Subscribers get OnDisconnected while the client is still listed in the table; removal
		/// happens afterwards.
		/// </summary>
		protected virtual void tcpex_OnDisconnected(object sender, EventArgs e)
        {
            OnDisconnectedHandler(sender, e);
            lock (_ClientTable)
            {
                // a closed client's handle may already be a new client's
                if (_ClientTable[sender.GetHashCode()] == sender)
                    _ClientTable.Remove(sender.GetHashCode());
            }
        }
		#endregion 随着Client的增减而自动添、减 Socket
		#region
		/// <summary>
		/// Raised synchronously on the thread of the accept or I/O callback that triggered them.
		/// </summary>
		protected virtual void OnAcceptedHandler(object sender, EventArgs e)
		{
			if(OnAccepted!=null)
				OnAccepted(sender,e);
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
			if(OnReceived!=null)
				OnReceived(sender,e);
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
