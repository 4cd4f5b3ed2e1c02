using System;
using System.Net.Sockets;

namespace cmmLib
{
	/// <summary>
	/// To define a Communication interface
	/// </summary>
	public interface ICommunication
	{
		#region Event
		event EventHandler OnReceived;
		event EventHandler OnDisconnecting;
		event EventHandler OnDisconnected;
		#endregion
		
		#region Method
		IResolver Resolver{get;set;}
		int ReceiveBufferSize{get;set;}
		int SendBufferSize{get;set;}
		/// <summary>
		/// Send takes either raw bytes or a datagram, which exposes its bytes through DataBuffer.
		/// </summary>
		void Send(byte[] datagram);
		void Send(IDatagram datagram);
		void Disconnect();
		#endregion
	}

	/// <summary>
	/// Define a communication client interface
	/// </summary>
	public interface ICommuniClient : ICommunication
	{
		#region Event
		event EventHandler OnConnected;
		event EventHandler OnConnecting;
		#endregion

		int ClientID{ get; }
		IDatagram Datagram{get;set;}
		void Connect();
	}

	/// <summary>
	/// Define a communication server interface
	/// </summary>
	public interface ICommuniServer : ICommunication
	{
		#region Member
		event EventHandler OnAccepted;
		#endregion

		#region Method
		/// <summary>
		/// Each server operation is offered both by numeric client id and by client object.
		/// ICommuniClient exposes ClientID as an int.
		/// </summary>
		void Send(int client, IDatagram datagram);
		void Send(ICommuniClient communiclient, IDatagram datagram);
		void StartListen();
		void StopListen();
		void Disconnect(int clientid);
		void Disconnect(ICommuniClient communiclient);
		void Send(ICommuniClient communiclient, byte[] datagram);
		void Send(int client, byte[] datagram);
		#endregion
	}

	/// <summary>
	/// Represent the communication datagram interface
	/// </summary>
	public interface IDatagram
	{
		#region Property
		/// <summary>
		/// Return the data buffer.
		/// </summary>

		byte[] DataBuffer{get;}
		#endregion

		#region Method
		/// <summary>
		/// invoke to clone a object of the IDatagram.
		/// </summary>
		/// <returns>object the cloned object</returns>
		IDatagram Copy();
		#endregion
	}

	/// <summary>
	/// Represent a interface to resolve the datagram, and return a array of datagram.
	/// </summary>
	public interface IResolver
	{
		#region Method
		/// <summary>
		/// Both arguments are passed by ref, so an implementation may replace the buffer and change
		/// the remaining length. Callers must read both back after the call.
		/// </summary>
		IDatagram[] Resolve(ref byte[] OriginBytes,ref int RemainLength);
		#endregion
	}
}
