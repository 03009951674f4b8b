/*
 * Runs the central side of a DP link: a TLS listener on port 2345 takes connections from DPs and
 * reads newline-terminated commands from each. An initialize command logs a DP in and keeps one
 * CentralProxy per email in a shared dictionary. A connect command hands the connection to a
 * pending browser request with the same id. Log, errorlog and test commands carry a data block,
 * which is read, logged where applicable and then the connection closed. A 30-second timer drops
 * proxies that have not initialized again within an hour.
 */
namespace SeldaLix
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Security;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Security.Authentication;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.IO;

	public class CentralProxyMainService
	{
		/// <summary>
		/// One proxy per DP email; every read or change locks the dictionary itself.
		/// </summary>
		private readonly Dictionary<string, CentralProxy> proxies = new Dictionary<string, CentralProxy>();
		/// <summary>
		/// Browser requests waiting for a DP connect, keyed by connection id and guarded by locking
		/// the dictionary.
		/// </summary>
		public readonly Dictionary<string, BrowserRequest> pendingRequests = new Dictionary<string, BrowserRequest>();

		private const int checkTimerPeriod = 30000;
		/// <summary>
		/// A proxy is dropped once its idle count exceeds this; at 30000 ms per tick that happens
		/// on the 121st tick without a new initialize.
		/// </summary>
		private const int maxIdleTime = 3600000;

		public readonly Log log;
		public readonly Log dpLog;

		/// <summary>
		/// Passed by reference to each new CentralProxy, so its constructor can advance it.
		/// </summary>
		private int localPortForBrowsers;
		private int minLocalPortForBrowsers;

		private Socket listenerForDp;

		private Settings settings = new Settings();
		public readonly Database database;
		private Timer checkTimer;

		public CentralProxyMainService()
		{
			int listenerForDpPort = 2345;
            
            // Logs go to a logs folder beside the running assembly.
            string logDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\logs";
            bool nonBrowserMode = true;
            log = new Log(logDirectory, "proxy", LogLevel.Utility, nonBrowserMode, false, null, null);
            dpLog = new Log(logDirectory, "dp", LogLevel.Utility, nonBrowserMode, false, null, null);

			log.Write(null, null, "log created");

			minLocalPortForBrowsers = 10000;
			localPortForBrowsers = minLocalPortForBrowsers;

			try
			{                
                database = new Database(log, settings.GetSettingValue(Settings.Names.MySqlConnection, "Network Address=proxy.seldalix.com;Initial Catalog='proxy';Persist Security Info=no;User Name='proxy';Password='<database-password>'"));

				listenerForDp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				listenerForDp.Bind(new IPEndPoint(IPAddress.Any, listenerForDpPort));
				listenerForDp.Listen(-1);
				listenerForDp.BeginAccept(EndAcceptForDp, null);
				log.Write(null, null, "accepting connections from DP at port {0}", listenerForDpPort);

				// The first check runs one period after start, then every period.
				checkTimer = new Timer(CheckTimerCallback, null, checkTimerPeriod, checkTimerPeriod);
			}
			catch (Exception ex)
			{
				log.WriteException(null, ex);
				// Rethrown so a service that cannot bind or reach its database fails to start.
				throw;
			}
		}
		private void CheckTimerCallback(object o)
		{
			try
			{
				lock (proxies)
				{
					// Iterates a copy because expired proxies are removed from the dictionary
					// inside the loop.
					foreach (CentralProxy proxy in new List<CentralProxy>(proxies.Values))
					{
						// An initialize from the DP resets this counter to zero.
						proxy.timeSinceLastPing += checkTimerPeriod;
						if (proxy.timeSinceLastPing > maxIdleTime)
						{
							log.WriteWarning(null, null, "removing DP {0} on inactivity timeout ({1} ms)", proxy._email, proxy.timeSinceLastPing);
							proxies.Remove(proxy._email);
							database.OnProxyDisconnected(proxy._localPortForBrowsers);
							proxy.Dispose();
						}
					}
					log.Write(null, null, "{0} proxies are online", proxies.Count);
				}

				// Runs outside the proxies lock; any failure is logged and swallowed so the timer
				// keeps firing.
				database.DeleteOldConnectionRecords();
			}
			catch (Exception ex)
			{
				log.WriteException(null, ex);
			}
		}

		private void EndAcceptForDp(IAsyncResult ar)
		{
			try
			{
				Socket dpSocket = listenerForDp.EndAccept(ar);
				CentralProxyStatistics.OnAcceptedConnectionFromDp(dpSocket);

				log.Write(null, null, "accepted connection from DP at {0}", dpSocket.RemoteEndPoint);

				// The TLS handshake blocks, so it runs on a thread-pool thread and the accept
				// callback returns at once.
				Action action = () =>
				{
					try
					{
						// The NetworkStream owns the socket, so closing the TLS stream also closes
						// the socket.
						BeginProcessDpConnection(CreateSslStream(new NetworkStream(dpSocket, true), dpSocket.RemoteEndPoint), dpSocket, null);
					}
					catch (Exception ex)
					{
						log.WriteException(null, ex, "authenticating DP");
						dpSocket.Close();
					}
				};
				action.BeginInvoke(action.EndInvoke, null);

				// Re-armed after each accept, and in the catch below, so a single failed accept
				// does not stop the listener.
				listenerForDp.BeginAccept(EndAcceptForDp, null);
			}
			catch (Exception ex)
			{
				log.WriteException(null, ex, "acception connection from DP");
				try
				{
					listenerForDp.BeginAccept(EndAcceptForDp, null);
				}
				catch { }
			}
		}
		public void Dispose()
		{
			// The timer is stopped before the proxies are disposed.
			if (checkTimer != null)
			{
				checkTimer.Dispose();
				checkTimer = null;
			}
			if (listenerForDp != null)
			{
				listenerForDp.Close();
			}
			lock (proxies)
			{
				foreach (CentralProxy proxy in proxies.Values)
				{
					proxy.Dispose();
				}
				proxies.Clear();
			}

			// Database and logs are disposed last, after the proxies they serve.
			database.Dispose();
			log.Dispose();
			dpLog.Dispose();
		}


		public static X509Certificate SelectLocalServerCertificate(
			Object sender,
			string targetHost,
			X509CertificateCollection localCertificates,
			X509Certificate remoteCertificate,
			string[] acceptableIssuers)
		{
			// Loads the server certificate from the base directory on each call.
			return new X509Certificate2(Path.Combine(Settings.BaseDirectory, "proxy.seldalix.com.pfx"), "<pfx-password>");
		}
		private static bool CertificateValidationCallback(
			  object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Accepts a DP with no TLS errors, or one that sent no client certificate.
			return sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateNotAvailable;
		}

		private Stream CreateSslStream(NetworkStream stream, EndPoint remoteEndpoint)
		{
			log.Write(null, null, "creating SSL stream for {0}", remoteEndpoint);
			SslStream sslStream = new SslStream(stream, false, CertificateValidationCallback, SelectLocalServerCertificate);
			log.Write(null, null, "created SSL stream for {0}. authenticating...", remoteEndpoint);
            // No client certificate is required; SslProtocols.None leaves protocol choice to the
            // operating system, and revocation is not checked.
            sslStream.AuthenticateAsServer(new X509Certificate2(Path.Combine(Settings.BaseDirectory, "proxy.seldalix.com.pfx"), "<pfx-password>"), false, SslProtocols.None, false);
			log.Write(null, null, "authenticated SSL stream for {0}", remoteEndpoint);
			return sslStream;
		}
		private void BeginProcessDpConnection(Stream dpConnection, Socket dpSocket, Action disconnectHandler)
		{
			// taken now, as the socket may be closed by the time the read ends
			string dpEndPoint = dpSocket.RemoteEndPoint.ToString();
			byte[] command = new byte[1024];
			// Up to 1024 bytes per read; a single read may hold several commands, or a header
			// followed by part of its data.
			dpConnection.BeginRead(command, 0, command.Length, ar =>
			{
				try
				{
					int bytesRead = dpConnection.EndRead(ar);
					if (bytesRead == 0)
					{
						// the DP closed its connection (Mono's SslStream reads a reset this way too)
						if (disconnectHandler != null)
						{
							disconnectHandler();
						}
						dpConnection.Close();
						return;
					}

					// each line is a command; what follows a line in this read may be its report's data
					MatchCollection commands = Regex.Matches(Encoding.ASCII.GetString(command, 0, bytesRead), "([^\r\n]+)(\r\n|\r|\n)?");

					bool newRequestsArrived = false;
					foreach (Match c in commands)
					{
						try
						{
							// Exposes the bytes after this command so a command that carries data
							// can take them.
							MemoryStream rest = new MemoryStream(command, c.Index + c.Length, bytesRead - c.Index - c.Length);
							// The out argument replaces the handler captured by this callback, so
							// only an initialize leaves a handler for a later disconnect.
							if (BeginProcessDpCommand(dpConnection, dpSocket, c.Groups[1].Value, rest, out disconnectHandler) == true)
							{
								newRequestsArrived = true;
							}
							else if (rest.Position > 0)
							{
								break;
							}
						}
						catch (Exception ex)
						{
							log.WriteException(dpEndPoint, ex, "processing command from DP");
							// The loop goes on to any remaining matches after the close.
							dpConnection.Close();
						}
					}

					// Reading continues only after an initialize; after connect the pending
					// request owns the stream, and the other commands have already closed it.
					if (newRequestsArrived == true)
					{
						BeginProcessDpConnection(dpConnection, dpSocket, disconnectHandler);
					}
				}
				catch (Exception ex)
				{
					try
					{
						if (disconnectHandler != null)
						{
							disconnectHandler();
						}
					}
					catch (Exception ex2)
					{
						log.WriteException(null, ex2, "handling disconnect");
					}

					// A reset from the DP is counted and not logged; other failures are logged
					// below.
					if (ex.InnerException is SocketException)
					{
						SocketException se = (SocketException)ex.InnerException;
						if (se.SocketErrorCode == SocketError.ConnectionReset)
						{
							CentralProxyStatistics.OnForciblyClosedConnectionByDp(dpSocket);
							return;
						}
					}

					log.WriteException(dpEndPoint, ex, "receiving message from DP");
				}
			}, null);
		}
		private bool BeginProcessDpCommand(Stream dpConnection, Socket dpSocket, string command, Stream received, out Action disconnectHandler)
		{
			IPEndPoint dpRemoteEndpoint = ((IPEndPoint)dpSocket.RemoteEndPoint);
			log.Write("mainservice", dpRemoteEndpoint.ToString(), ">> BeginProcessDpCommand(command = '{0}')", Regex.Replace(command, "^(initialize [^ ]+) [^ ]+", "$1 ***"));

			disconnectHandler = null;

			string[] commandParts = command.Split(' ');
			if (commandParts.Length == 0)
			{
				throw new ArgumentException();
			}

			switch (commandParts[0])
			{
				case "initialize":
					if (commandParts.Length < 4)
					{
						throw new ArgumentException();
					}

					string email = commandParts[1];
					string password = commandParts[2];
					string version = commandParts[3];
					// The machine name is optional and defaults to empty.
					string machine = commandParts.Length > 4 ? commandParts[4] : "";

					string ip = dpRemoteEndpoint.Address.ToString();

					// A rejected DP is closed and not read again.
					if (database.CheckInitializeFromDp(email, password, version, ip, machine) == false)
					{
						dpConnection.Close();
						return false;
					}

					CentralProxy proxy = null;
					lock (proxies)
					{
						if (proxies.ContainsKey(email))
						{
							proxy = proxies[email];
							// A known email moves its proxy onto the new connection, and the ping
							// counter is reset.
							proxy.OnReceivedInitializeFromDp(dpConnection);
							proxy.timeSinceLastPing = 0;
							database.OnProxyPingReceived(proxy._localPortForBrowsers, ip, version, email);
						}
						else
						{
							proxy = new CentralProxy(this, minLocalPortForBrowsers, ref localPortForBrowsers, dpConnection, email, ip);
							try
							{
								bool hasError;
								// The proxy is added to the dictionary only after the database
								// accepts it; on error or exception it is disposed and the
								// connection closed.
								database.OnProxyConnected(proxy._localPortForBrowsers, ip, version, email, "todo", machine, "todo", out hasError);
								if (hasError == true)
								{
									proxy.Dispose();
									dpConnection.Close();
									return false;
								}
							}
							catch (Exception ex)
							{
								proxy.Dispose();
								dpConnection.Close();
								throw ex;
							}
							proxies.Add(email, proxy);
						}
					}

					if (proxy != null)
					{
						disconnectHandler = () =>
						{
							this.log.Write("mainservice", dpRemoteEndpoint.ToString(), "DP is disconnected (email '{0}')", email);
							bool removed;
							lock (proxies)
							{
								// the DP may have initialized again on a newer connection, which the proxy serves now
								removed = proxy.DpConnection == dpConnection && proxies.Remove(email);
							}
							if (removed == true)
							{
								database.OnProxyDisconnected(proxy._localPortForBrowsers);
								proxy.Dispose();
							}
						};
					}
					// True keeps this connection in the read loop.
					return true;

				case "connect":
					if (commandParts.Length != 2)
					{
						throw new ArgumentException();
					}
					string connectionId = commandParts[1];
					OnReceivedConnect(dpConnection, dpSocket, connectionId);
					// False stops the read loop; the connection now belongs to the pending
					// request, or is closed if none matched.
					return false;

				case "log":
				case "errorlog":
					if (commandParts.Length < 6)
					{
						throw new ArgumentException();
					}
					string userIdFromDp = commandParts[1];
					string unixtimestampString = commandParts[2];
					string versionFromDp = commandParts[3];
					// The fifth token is the byte length of the data after the header line; the
					// sixth is the Unix time used for the log entry.
					string datalength = commandParts[4];
					string unixTimestamp = commandParts[5];
					string ipString = dpRemoteEndpoint.Address.ToString();

					DateTime utcTime = Database.UnixTimeStampToDateTime(int.Parse(unixTimestamp));
					byte[] logData = ReadDpData(received, dpConnection, int.Parse(datalength));
					string logDataString = Encoding.ASCII.GetString(logData);
					// "log" entries are written at LogLevel.Error and "errorlog" entries at
					// LogLevel.Exception.
					dpLog.Write(null, null, string.Format("received DP log report: IP {0} email {1}, version {2} utc date {3}\r\n{4}", ipString, userIdFromDp, versionFromDp, utcTime, logDataString), commandParts[0] == "log" ? LogLevel.Error : LogLevel.Exception);
					dpConnection.Close();
					return false;

				case "test":
					if (commandParts.Length < 6)
					{
						throw new ArgumentException();
					}
					string userIdFromDpT = commandParts[1];
					string versionFromDpT = commandParts[2];
					string unixtimestampStringT = commandParts[3];
					string datalengthT = commandParts[4];
					string unixTimestampT = commandParts[5];
					string ipStringT = dpRemoteEndpoint.Address.ToString();

					DateTime utcTimeT = Database.UnixTimeStampToDateTime(int.Parse(unixTimestampT));
					// The data is read so the stream is consumed, but only its length is logged.
					byte[] logDataT = ReadDpData(received, dpConnection, int.Parse(datalengthT));
					string logDataStringT = Encoding.ASCII.GetString(logDataT);
					dpLog.Write(null, null, "received test data, {0} bytes", datalengthT);
					dpConnection.Close();
					return false;

				default:
					// The per-command catch in BeginProcessDpConnection logs this and closes the
					// connection.
					throw new Exception("invalid command");
			}
		}
		/// <summary>
		/// Returns up to length bytes: those left in the first read, then more from the connection.
		/// For length 10 with 4 bytes buffered, it reads 6 more; with 15 buffered, it keeps 10. If
		/// the stream ends early, the result is shorter.
		/// </summary>
		private static byte[] ReadDpData(Stream received, Stream dpConnection, int length)
		{
			if (length < 0)
			{
				throw new ArgumentException();
			}
			using (MemoryStream data = new MemoryStream())
			{
				// the data may have begun in the read that brought its header
				received.CopyTo(data);
				data.SetLength(Math.Min(data.Length, length));
				byte[] buffer = new byte[4096];
				while (data.Length < length)
				{
					int read = dpConnection.Read(buffer, 0, (int)Math.Min(buffer.Length, length - data.Length));
					if (read <= 0)
					{
						break;
					}
					data.Write(buffer, 0, read);
				}
				return data.ToArray();
			}
		}
		private void OnReceivedConnect(Stream dpConnection, Socket dpSocket, string connectionId)
		{
			log.Write(null, connectionId, ">> OnReceivedConnect({0}, {1})", dpSocket.RemoteEndPoint, connectionId);
			BrowserRequest request = null;
			lock (pendingRequests)
			{
				// The request is removed under the lock, so only one connect can claim it; its
				// action runs outside the lock.
				if (pendingRequests.TryGetValue(connectionId, out request) == true)
				{
					pendingRequests.Remove(connectionId);
				}
			}
			if (request != null)
			{
				try
				{
					log.Write(null, connectionId, "executing pending action");
					request.PendingAction(dpConnection, (IPEndPoint)dpSocket.RemoteEndPoint);
				}
				catch (Exception ex)
				{
					log.WriteException(null, ex, connectionId, "executing pending action", true);
				}
			}
			else
			{
				// No request waits for this id, so the connection is closed.
				dpConnection.Close();
			}
		}
	}

	/// <summary>
	/// Hooks for DP accepts and connection resets; their bodies are empty, so the calls have no
	/// effect.
	/// </summary>
	static class CentralProxyStatistics
	{
		public static void OnAcceptedConnectionFromDp(Socket socket)
		{
		}
		public static void OnForciblyClosedConnectionByDp(Socket socket)
		{
		}
	}
}
