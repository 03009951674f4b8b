namespace SeldaLix
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>
	/// One registered DP: listens on its own port for browsers and has the DP carry their requests.
	/// </summary>
	public class CentralProxy
	{
		private const int maxLocalPortForBrowsers = IPEndPoint.MaxPort;

		private readonly CentralProxyMainService mainService;
		private readonly string dpIp;
		private readonly TcpListener listenerForBrowsers;
		private readonly object dpConnectionLock = new object();
		private Stream dpConnection;

		public readonly string _email;
		public readonly int _localPortForBrowsers;
		public int timeSinceLastPing;

		public Stream DpConnection { get { return dpConnection; } }

		public CentralProxy(CentralProxyMainService mainService, int minLocalPortForBrowsers, ref int localPortForBrowsers, Stream dpConnection, string email, string dpIp)
		{
			this.mainService = mainService;
			this.dpConnection = dpConnection;
			this._email = email;
			this.dpIp = dpIp;

			// take the next free port, wrapping back to the minimum past the top port
			while (true)
			{
				int port = localPortForBrowsers;
				localPortForBrowsers = port >= maxLocalPortForBrowsers ? minLocalPortForBrowsers : port + 1;
				try
				{
					listenerForBrowsers = new TcpListener(IPAddress.Any, port);
					listenerForBrowsers.Start();
					_localPortForBrowsers = port;
					break;
				}
				catch (SocketException)
				{
				}
			}
			mainService.log.Write("centralproxy", email, "accepting connections from browsers at port {0}", _localPortForBrowsers);
			listenerForBrowsers.BeginAcceptTcpClient(EndAcceptForBrowser, null);
		}

		public void OnReceivedInitializeFromDp(Stream stream)
		{
			lock (dpConnectionLock)
			{
				dpConnection = stream;
			}
		}

		private void EndAcceptForBrowser(IAsyncResult ar)
		{
			TcpClient browser;
			try
			{
				browser = listenerForBrowsers.EndAcceptTcpClient(ar);
				listenerForBrowsers.BeginAcceptTcpClient(EndAcceptForBrowser, null);
			}
			catch (ObjectDisposedException)
			{
				// the listener is stopped
				return;
			}

			try
			{
				ProcessBrowserRequest(browser);
			}
			catch (Exception ex)
			{
				mainService.log.WriteException(_email, ex, "processing request from browser");
				browser.Close();
			}
		}

		private void ProcessBrowserRequest(TcpClient browser)
		{
			NetworkStream browserStream = browser.GetStream();
			MemoryStream receivedSoFar = new MemoryStream();
			int b;
			while ((b = browserStream.ReadByte()) != -1)
			{
				receivedSoFar.WriteByte((byte)b);
				if (b == '\n')
				{
					break;
				}
			}

			// for example, 'GET http://www.google.com/ HTTP/1.1' or 'CONNECT mail.google.com:443 HTTP/1.1'
			string url = Encoding.ASCII.GetString(receivedSoFar.ToArray()).Split(' ')[1];
			string browserIp = ((IPEndPoint)browser.Client.RemoteEndPoint).Address.ToString();
			if (mainService.database.FilterBlockedWebSites(url) == false ||
				mainService.database.AuthenticateBrowserByIp(url, browserIp, dpIp) == false)
			{
				byte[] forbidden = Encoding.ASCII.GetBytes("HTTP/1.0 403 Forbidden\r\n\r\n");
				browserStream.Write(forbidden, 0, forbidden.Length);
				browser.Close();
				return;
			}

			string connectionId = Guid.NewGuid().ToString("N");
			lock (mainService.pendingRequests)
			{
				mainService.pendingRequests.Add(connectionId, new BrowserRequest(browser, receivedSoFar.ToArray()));
			}
			mainService.log.Write("centralproxy", connectionId, "asking DP '{0}' to connect for '{1}'", _email, url);
			byte[] connect = Encoding.ASCII.GetBytes("connect " + connectionId + "\r\n");
			lock (dpConnectionLock)
			{
				dpConnection.Write(connect, 0, connect.Length);
				dpConnection.Flush();
			}
		}

		public void Dispose()
		{
			listenerForBrowsers.Stop();
			lock (dpConnectionLock)
			{
				dpConnection.Close();
			}
		}
	}
}
