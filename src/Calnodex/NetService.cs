/*
 * Runs a TCP or UDP listener on a local port and keeps one ConThread per TCP peer in Connection,
 * keyed by the remote endpoint text. Start launches the listener thread and a watchdog thread
 * (ClearDisConnected), and both loops run while the shared IsRun flag stays true. The watchdog
 * restarts a listener thread that has died and every 3 seconds drops peers that are neither
 * connected nor keep-alive. Outbound connections made by the Connect methods go into the same map.
 * WebSocket peers in ConnectionWS are reached through the SendWebSocket methods, which filter by
 * channel, user, id or request value and drop any peer whose send throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
namespace Calnodex
{
	/// <summary>
	/// MyThread, IsRun and Status are not declared in this class, so they come from MyJob; IsRun is
	/// the stop signal that every loop here polls.
	/// </summary>
	public class NetService : MyJob
	{
		/// <summary>
		/// Set only by the endpoint constructor; the listeners bind to LocalPoint.Port, not to this
		/// field.
		/// </summary>
		public int Port = 0;
		/// <summary>
		/// The listening socket, which is either a TCP stream or a UDP datagram socket depending on
		/// IsTcp. ConnectOnListen reuses it, and Stop closes it.
		/// </summary>
		System.Net.Sockets.Socket waitinger = null;
		public System.Net.IPEndPoint LocalPoint = null;
		Thread threadClose = null;
		/// <summary>
		/// Must be chosen before Start. It decides which listener Start and the watchdog launch,
		/// and Broadcast does nothing while it is true.
		/// </summary>
		public bool IsTcp = true;
		/// <summary>
		/// Copied onto each accepted ConThread before that thread starts.
		/// </summary>
		public X509Certificate2 certificate = null;
		/// <summary>
		/// key:remote ip 
		/// </summary>
		public IDictionary<string, ConThread> Connection = new System.Collections.Concurrent.ConcurrentDictionary<string, ConThread>();
		/// <summary>
		/// key:remote ip 
		/// </summary>
		public IDictionary<string, ConThread> ConnectionWS = new System.Collections.Concurrent.ConcurrentDictionary<string, ConThread>();
		/// <summary>
		/// ConnectAndSend and ConnectAndSendSSL copy this delegate into their ConThread. Because
		/// delegates are immutable, handlers added later do not reach those threads.
		/// </summary>
		NetReceiveEvent onReceive = null;

		/// <summary>
		/// NetReceiveEvent
		/// </summary>
		public event NetReceiveEvent OnReceive
		{
			add
			{
				onReceive += value;
			}
			remove
			{
				onReceive -= value;
			}
		}

		NetReceiveStreamEvent onReceiveStream = null;

		/// <summary>
		/// NetReceiveStreamEvent
		/// </summary>
		public event NetReceiveStreamEvent OnReceiveStream
		{
			add
			{
				onReceiveStream += value;
			}
			remove
			{
				onReceiveStream -= value;
			}
		}
		NetEvent onStop = null;

		/// <summary>
		/// NetEvent
		/// </summary>
		public event NetEvent OnStop
		{
			add
			{
				onStop += value;
			}
			remove
			{
				onStop -= value;
			}
		}
		/// <summary>
		/// LocalPoint stays null here, so it must be assigned before Start, since both listeners
		/// read LocalPoint.Port.
		/// </summary>
		public NetService()
		{
			Register();
		}

		public NetService(object endPoint)
		{
			LocalPoint = NetFuntion.GetEndPoint(endPoint);
			Port = LocalPoint.Port;
			Register();
		}

		public void Recieve(ConThread sender, byte[] value)
		{
			if (onReceive != null) onReceive(sender, value);
		}
		public void RecieveStream(ConThread sender, byte[] value, int start, int length, int status)
		{
			if (onReceiveStream != null) onReceiveStream(sender, value, start, length, status);
		}
		/// <summary>
		/// Status becomes 1 here and 0 in Stop.
		/// </summary>
		public override void Start()
		{
			if (IsTcp)
			{
				MyThread = new Thread(this.WaitingThread);
				IsRun = true;
				MyThread.Start();
				Status = 1;
			}
			else
			{
				MyThread = new Thread(this.WaitingThreadUdp);
				IsRun = true;
				MyThread.Start();
				Status = 1;	
			}
			// Started after IsRun is set, so the watchdog loop runs until Stop clears the flag.
			threadClose = new Thread(this.ClearDisConnected);
			threadClose.Start();
		}
		/// <summary>
		/// IsRun is cleared first so the accept, UDP and watchdog loops exit on their next check.
		/// Peers are then torn down, and the listening socket is closed last, which also unblocks a
		/// pending Accept. OnStop fires only if that Close succeeds. ConnectionWS is not cleared
		/// here.
		/// </summary>
		public override void Stop()
		{
			IsRun = false;
			Status = 0;
			if (MyThread != null)
			{
				try
				{
						MyThread.Abort();
				}
				catch
				{
				}
			}
			// Peers are copied to a list first, and each one is aborted and closed in its own try,
			// so one failure does not skip the rest.
			List<ConThread> removelist = new List<ConThread>();
			try
			{
				foreach (KeyValuePair<string, ConThread> item in Connection)
				{
					removelist.Add(item.Value);
				}
			}
			catch
			{
			}
			foreach (ConThread item in removelist)
			{
				try
				{
					item.Thread.Abort();
					item.Handler.Shutdown(SocketShutdown.Both);
					item.Handler.Close();
				}
				catch
				{
				}
			}
			Connection.Clear();
			if (waitinger != null)
			{
				try
				{
					waitinger.Close();
					if (onStop != null) onStop(this, "");
				}
				catch
				{
				}
			}
		}

		private void WaitingThread()
		{
			try
			{
				waitinger = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
				//表示将用IPv4转换成IPv6的方式来连接
				waitinger.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
				waitinger.Bind(new IPEndPoint(IPAddress.IPv6Any, LocalPoint.Port));
				// Up to 100 pending connections are queued before Accept takes them.
				waitinger.Listen(100);
			}
			catch (System.Exception ex)
			{
				// On setup failure the thread ends. The watchdog then sees it is not alive and
				// starts a fresh one about every 3 seconds until the bind succeeds.
				if (waitinger != null) waitinger.Close();
				Console.WriteLine(ex.Message);
				F.Notify(ex.Message);
				return;
			}
			while (IsRun)
			{
				try
				{
					#region 监听过程
					{
						// Blocks until a client arrives. Any exception, including the one raised
						// when Stop closes the socket, is swallowed, and the loop re-checks IsRun.
						Socket handler = waitinger.Accept();
						//connected
						IPEndPoint remotePoint = (IPEndPoint)handler.RemoteEndPoint;
						string key = remotePoint.ToString();
						// A new connection from the same address and port replaces the earlier
						// entry. Unlike Connect, the earlier handler is not closed here.
						if (Connection.ContainsKey(key))
						{
							Connection.Remove(key);
						}
						ConThread thread = new ConThread(handler, this);
						thread.certificate = this.certificate;
						Connection.Add(key, thread);
						thread.Start();

					}

					#endregion
				}
				catch
				{ }
			}
		}
		/// <summary>
		/// Watchdog loop running every 3 seconds: it restarts the listener if needed and then
		/// evicts dead peers from both maps.
		/// </summary>
		public void ClearDisConnected()
		{
			while (IsRun)
			{
				// A dead listener causes both maps to be emptied before the restart, which drops
				// outbound entries as well.
				if (!MyThread.IsAlive)
				{
					Connection.Clear();
					ConnectionWS.Clear();
					if (IsTcp)
					{
						MyThread = new Thread(this.WaitingThread);
						MyThread.Start();
					}
					else
					{
						MyThread = new Thread(this.WaitingThreadUdp);
						MyThread.Start();
					}
				}
				try
				{
					List<ConThread> removelist = new List<ConThread>();
					List<ConThread> list = new List<ConThread>();
					// Works on a snapshot of the values so the removals below do not happen while
					// Connection is being enumerated.
					foreach (KeyValuePair<string, ConThread> item in Connection)
					{
						list.Add(item.Value);
					}
					foreach (ConThread item in list)
					{
						// Keep-alive peers are never evicted here, whatever their connection
						// state.
						if (!item.IsKeepAlive && !item.IsConnected())
						{
							if (item.IsWebSocket) Console.WriteLine("IsWebSocket close");
							removelist.Add(item);
                        }
                    }
					foreach (ConThread item in removelist)
					{
						// Eviction looks up the ConThread's own Key, so a socket is closed and
						// removed only when that key is present in the map.
						if (Connection.ContainsKey(item.Key))
						{
							item.Handler.Close();
							Connection.Remove(item.Key);
						}
						if (ConnectionWS.ContainsKey(item.Key)) ConnectionWS.Remove(item.Key);
					}
				}
				catch
				{
				}
				// Dead peers can therefore linger for up to about 3 seconds before eviction.
				Thread.Sleep(3000);
			}
		}
		/// <summary>
		/// The UDP listener is IPv4 only and binds to every interface with broadcast enabled, so it
		/// receives datagrams sent by Broadcast on the same port.
		/// </summary>
		private void WaitingThreadUdp()
		{
			try
			{
				waitinger = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint point = new IPEndPoint(IPAddress.Any, LocalPoint.Port);
				waitinger.EnableBroadcast = true;
				waitinger.MulticastLoopback = true;
				waitinger.DontFragment = true;
				waitinger.Bind(point);
			}
			catch (System.Exception ex)
			{
				if (waitinger != null) waitinger.Close();
				F.Notify(ex.Message);
				return;
			}
			while (IsRun)
			{
				try
				{
					#region 监听过程
					{
						EndPoint remote = (EndPoint)new IPEndPoint(IPAddress.Any, 0);

						// Each datagram is read into this 1000-byte buffer, and only the i
						// received bytes are copied out below.
						byte[] buff = new byte[1000]; //创建一个用于存放数据的byte[]
						int i = 0;
						while (IsRun)
						{
							i = waitinger.ReceiveFrom(buff, ref remote);
							if (i > 0)
							{
								byte[] buffer = Bytes.SubBytes(buff, 0, i);
								byte[] header = Bytes.SubBytes(buffer, 2);
								F.Notify("Broadcast:" + remote.ToString() + Encoding.ASCII.GetString(header));
								// UDP data reaches OnReceive handlers with a null sender, so those
								// handlers must accept null.
								if (onReceive != null) onReceive(null, buffer);
							}
							// Each receive is followed by a 300 ms pause before the next one.
							Thread.Sleep(300);
						}
					}
					#endregion
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}
		/// <summary>
		/// Wraps the shared listening socket itself in a ConThread, so the map entry and the
		/// listener use one socket. The ConThread is not started here.
		/// </summary>
		private String ConnectOnListen(IPEndPoint RemotePoint)
		{
			waitinger.Connect(RemotePoint);
			string key = RemotePoint.ToString();
			if (Connection.ContainsKey(key))
			{
				Connection.Remove(key);
			}
			ConThread thread = new ConThread(waitinger, this);
			Connection.Add(key, thread);
			return key;
		}
		/// <summary>
		/// Outbound IPv4 TCP connection. A failed connect closes the new socket and rethrows. An
		/// existing entry with the same key has its socket closed and is replaced. The ConThread is
		/// neither started nor given a receive handler here.
		/// </summary>
		private string Connect(IPEndPoint RemotePoint)
		{
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				client.Connect(RemotePoint);
			}
			catch
			{
				client.Close();
				throw;
			}
			string key = RemotePoint.ToString();
			if (Connection.ContainsKey(key))
			{
				Connection[key].Handler.Close();
				Connection.Remove(key);
			}
			ConThread thread = new ConThread(client, this);
			Connection.Add(key, thread);
			return key;
		}
		/// <summary>
		/// Same as Connect, but the ConThread gets the current receive handler and is started
		/// before the data is sent, so a reader is already running when the peer replies.
		/// </summary>
		private string ConnectAndSend(IPEndPoint RemotePoint, byte[] data)
		{
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				client.Connect(RemotePoint);
			}
			catch
			{
				client.Close();
				throw;
			}
			string key = RemotePoint.ToString();
			if (Connection.ContainsKey(key))
			{
				Connection[key].Handler.Close();
				Connection.Remove(key);
			}
			ConThread thread = new ConThread(client, this);
			thread.OnReceive = this.onReceive;
			Connection.Add(key, thread);
			IsRun = true;
			thread.Start();
			IsRun = true;
			client.Send(data);
			return key;
		}
		/// <summary>
		/// Returns one Obj per entry in Connection, built from its key (the remote endpoint text).
		/// </summary>
		public Objs All()
		{
			Objs objs = new Objs();
			foreach (KeyValuePair<string, ConThread> item in Connection)
			{
				Obj obj = new Obj(item.Key);
				objs.AddObj(obj);
			}
			return objs;
		}
		public void Broadcast(byte[] data, int port)
		{
			if (!IsTcp)
			{
				UdpClient clien = new UdpClient();
				try
				{
					IPEndPoint iep = new IPEndPoint(IPAddress.Broadcast, port);
					clien.Send(data, data.Length, iep);
				}
				finally
				{
					clien.Close();
				}
			}
		}
		/// <summary>
		/// remotePoint remoteip[:remoteport] 
		/// </summary>
		/// <param name="remotePoint"></param>
		/// <returns></returns>
		public string Connect(object remotePoint)
		{
			return Connect(NetFuntion.GetEndPoint(remotePoint));
		}
		/// <summary>
		/// remotePoint remoteip[:remoteport] 
		/// </summary>
		/// <param name="remotePoint"></param>
		/// <returns></returns>
		public string ConnectOnListen(object remotePoint)
		{
			return ConnectOnListen(NetFuntion.GetEndPoint(remotePoint));
		}
		/// <summary>
		/// remotePoint remoteip[:remoteport] 
		/// </summary>
		/// <param name="remotePoint"></param>
		/// <returns></returns>
		public string ConnectAndSend(object remotePoint, byte[] data)
		{
			return ConnectAndSend(NetFuntion.GetEndPoint(remotePoint), data);
		}

		public string ConnectAndSendSSL(string url, byte[] data)
		{
			int sch = url.IndexOf("://");
			if (sch >= 0) url = url.Substring(sch + 3);
			string host = url;
			int s=url.IndexOf('/');
			if (s > 0)
			{
				host = url.Substring(0, url.IndexOf('/'));
			}
			string ip = "";
			int port = 443;
			s = host.IndexOf(':');
			if (s > 0)
			{
				port = int.Parse(host.Substring(s + 1));
				host = host.Substring(0, s);
			}
			ip = F.HostNameToIp(host);
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IPEndPoint remotePoint = NetFuntion.GetEndPoint(ip + ":" + port);
			try
			{
				client.Connect(remotePoint);
			}
			catch
			{
				client.Close();
				throw;
			}
			string key = remotePoint.ToString();
			if (Connection.ContainsKey(key))
			{
				Connection[key].Handler.Close();
				Connection.Remove(key);
			}
			ConThread thread = new ConThread(client, this);
			thread.OnReceive = this.onReceive;
			Connection.Add(key, thread);

            IsRun = true;
			// The order is connect, register, ConnectAsClient with the bare host name, start
			// listening, then send through SendSSL.
			thread.ConnectAsClient(host);
			thread.StartListen();
			thread.SendSSL(data);
			return key;
		}
		/// <summary>
		/// The frame is built once and sent to every WebSocket peer. Keys of peers whose send
		/// throws are collected and removed after the loop, not during it.
		/// </summary>
		public void SendWebSocketAll(byte[] data,byte opcode)
		{
			data=NetData.WebSocket(opcode, data, true);
			List<string> list = new List<string>(); 
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					item.Value.Send(data);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
	 
		/// <summary>
		/// The text is UTF-8 encoded and framed once. Failing peers are removed as in the other
		/// overloads.
		/// </summary>
		public void SendWebSocketAll(string text)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Only peers whose Channel equals the given channel exactly receive the frame.
		/// </summary>
		public void SendWebSocketAll(string text,string channel)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Channel == channel) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Peers without a Request or an authenticated User are skipped.
		/// </summary>
		public void SendWebSocketToUser(string text, string user)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Request != null && item.Value.Request.User != null && item.Value.Request.User.ID == user) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		public void SendWebSocketToUser(string text, string user, string channel)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Channel == channel && item.Value.Request != null && item.Value.Request.User != null && item.Value.Request.User.ID == user) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Sends to every identified user except the given one; peers with no Request or User get
		/// nothing.
		/// </summary>
		public void SendWebSocketToAvoidUser(string text, string user)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Request != null && item.Value.Request.User != null && item.Value.Request.User.ID != user) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Unlike the user filters, this reaches anonymous peers too and excludes only the
		/// connection whose Id matches.
		/// </summary>
		public void SendWebSocketToAvoidId(string text, string id)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Id != id) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Matches when the string form of the request value named name equals value exactly. Peers
		/// without a Request or that value are skipped.
		/// </summary>
		public void SendWebSocketToCondition(string text, string name, string value)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Request != null && item.Value.Request.GetValue(name) != null && item.Value.Request.GetValue(name).ToString() == value) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		public void SendWebSocketToCondition(string text, string name, string value,string channel)
		{
			byte[] d = NetData.WebSocket(System.Text.Encoding.UTF8.GetBytes(text), true);
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, ConThread> item in ConnectionWS)
			{
				try
				{
					if (item.Value.Channel == channel &&item.Value.Request != null && item.Value.Request.GetValue(name) != null && item.Value.Request.GetValue(name).ToString() == value) item.Value.Send(d);
				}
				catch
				{
					list.Add(item.Key);
				}
			}
			foreach (String item in list)
			{
				if (ConnectionWS.ContainsKey(item))
				{
					ConnectionWS.Remove(item);
				}
			}
		}
		/// <summary>
		/// Walks Connection in enumeration order and returns null when index is negative or past
		/// the end. ConcurrentDictionary order is not defined, so an index does not reliably map to
		/// the same peer after the map changes.
		/// </summary>
		public ConThread GetConnectionIndex(int index)
		{
			int s = 0;
			foreach (KeyValuePair<string, ConThread> item in this.Connection)
			{
				if (s == index) return item.Value;
				s++;
			}
			return null;
		}
	}
}
