/*
 * Serves an HTTP CONNECT request from a browser: it reads and discards the request's header lines,
 * answers with a 200 status, opens a TCP connection to the requested host and port, and relays raw
 * bytes both ways without inspecting them. Tunnel does the handshake and parsing,
 * SendRequestToHttpsWebSiteAndProxyResponse connects, and two asynchronous loops pump one
 * direction each. Each loop issues its next read only after the previous chunk has been written,
 * so only one read is pending per direction. A loop that reads zero bytes closes both sides, and
 * the handlers return quietly on disposed streams or connection resets.
 */
namespace SeldaLix
{
    using System;
    using System.Net.Sockets;
    using System.IO;

    public static class SslTunnel
    {
        public static void Tunnel(string firstHttpConnectLine, TcpClient browserTcpClient, Stream browserStream, StreamReader browserStreamReader, Log log)
        {
            // The writer shares the browser stream with the reader, and StreamWriter buffers, so
            // the reply below reaches the browser only when Flush is called.
            StreamWriter browserStreamWriter = new StreamWriter(browserStream);

            // for example, firstHttpConnectLine = 'CONNECT mail.google.com:443 HTTP/1.1'
            string server = firstHttpConnectLine.Split(' ')[1];

            // This is a log label only, for example "client endpoint -> mail.google.com:443".
            string tunnelId = string.Format("{0} -> {1}", browserTcpClient.Client.RemoteEndPoint, server);

            // read the headers (browser sends them) and ignore them (we just want to tunnel to the https website)
            string line;
            // The loop stops at the blank line that ends the headers, or at null, which ReadLine
            // returns at end of stream.
            do
            {
                line = browserStreamReader.ReadLine();
                log.Write("ssltunnel", tunnelId, "got line = '{0}'", line);
            }
            while (!string.IsNullOrEmpty(line));

            // reply telling the browser that it's on
            browserStreamWriter.WriteLine("HTTP/1.0 200 Connection established");

            // These header lines follow the status line, and the empty WriteLine ends the response
            // before Flush sends it.
            browserStreamWriter.WriteLine($"Timestamp: {DateTime.Now.ToString()}");
            browserStreamWriter.WriteLine("Proxy-agent: SeldaLix");
            browserStreamWriter.WriteLine();
            browserStreamWriter.Flush();

            // parse the server string into 'mail.google.com' and '443'
            string requestedServerAddress;
            // The port defaults to 443 when no colon is present. "mail.google.com:443" gives
            // "mail.google.com" and 443, while "example.org" keeps 443. A non-numeric port makes
            // int.Parse throw FormatException.
            int requestedServerPort = 443;
            if (server.Contains(":"))
            {
                requestedServerAddress = server.Split(':')[0];
                requestedServerPort = int.Parse(server.Split(':')[1]);
            }
            else
            {
                requestedServerAddress = server;
            }

            log.Write("ssltunnel", tunnelId, "proxying https request to server '{0}' port '{1}'", requestedServerAddress, requestedServerPort);
            // The browser's socket is passed on so that the relay can close the browser connection
            // when the website ends.
            SendRequestToHttpsWebSiteAndProxyResponse(tunnelId, log, requestedServerAddress, requestedServerPort, browserStreamWriter, browserStreamReader, browserTcpClient.Client);
        }

        // the browser's socket is passed on so that the browser connection can be closed
        // when the website connection ends.
        static void SendRequestToHttpsWebSiteAndProxyResponse(string tunnelId, Log log, string server, int port, StreamWriter browserStreamWriter, StreamReader browserStreamReader, Socket browserSocket)
        {
            // The constructor resolves and connects synchronously, and nothing here catches a
            // connection failure, so it propagates to Tunnel's caller.
            var websiteTcpClient = new TcpClient(server, port);
            log.Write("ssltunnel", tunnelId, "proxying https request to server '{0}' port '{1}'", server, port);
            var websiteStream = websiteTcpClient.GetStream();
            // Both calls return as soon as their first BeginRead is issued, so this method returns
            // while the relay continues in callbacks. The browser side is relayed through
            // browserStreamReader.BaseStream.
            BeginProxyToWebSite(tunnelId, log, browserStreamReader.BaseStream, websiteStream);
            BeginProxyFromWebSite(tunnelId, log, websiteStream, browserStreamReader.BaseStream, browserSocket);
        }

        static void BeginProxyFromWebSite(string tunnelId, Log log, Stream websiteStream, Stream browserStream, Socket browserSocket)
        {
            try
            {
                // Each call gets a fresh 10000-byte buffer, and a chunk is fully written before
                // the next read is started, so no buffer is shared between pending operations.
                var buffer = new byte[10000];
                websiteStream.BeginRead(buffer, 0, buffer.Length, (ar) =>
                {
                    try
                    {
                        var bytesRead = websiteStream.EndRead(ar);
                        // Zero bytes means the website has finished sending.
                        if (bytesRead > 0)
                        {
                            browserStream.BeginWrite(buffer, 0, bytesRead, (ar2) =>
                            {
                                try
                                {
                                    browserStream.EndWrite(ar2);
                                    // Recursing only after EndWrite keeps the chunks in order and
                                    // limits this direction to one pending read.
                                    BeginProxyFromWebSite(tunnelId, log, websiteStream, browserStream, browserSocket);
                                }
                                catch (Exception exc)
                                {
                                    log.WriteException("ssltunnel", exc);
                                }
                            }, null);
                        }
                        else
                        {
                            // the website closed its connection: close the browser's too
                            browserSocket.Close();
                            websiteStream.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        // the browser closed its connection, and the website's was closed after it
                        if (exc is ObjectDisposedException)
                        {
                            // This branch tests the exception itself, not its InnerException: a
                            // read on a stream that was already closed ends this direction without
                            // logging.
                            return;
                        }
                        // NetworkStream reports socket errors as an IOException that wraps a
                        // SocketException.
                        if (exc.InnerException is System.Net.Sockets.SocketException)
                        {
                            // no point logging as it's not our problem.
                            System.Net.Sockets.SocketException se = (System.Net.Sockets.SocketException)exc.InnerException;
                            if (se.SocketErrorCode == SocketError.ConnectionReset)
                            {
                                // close the browser connection too as we consider this the 'primary' object
                                try { browserSocket.Close(); }
                                catch { }
                                // After a reset, the browser socket is closed and any error from
                                // that close is ignored.
                                return;
                            }
                        }
                        // Any other failure is logged, and the sockets are left as they are.
                        log.WriteException("ssltunnel", exc);
                    }
                }, null);
            }
            catch (Exception exc)
            {
                // This catch covers a synchronous failure of BeginRead itself, such as a stream
                // that is already disposed.
                log.WriteException("ssltunnel", exc);
            }
        }

        /// <summary>
        /// Mirrors BeginProxyFromWebSite for the browser-to-website direction. On zero bytes it
        /// closes both streams but does not get the browser socket.
        /// </summary>
        static void BeginProxyToWebSite(string tunnelId, Log log, Stream source, Stream destination)
        {
            try
            {
                var buffer = new byte[10000];
                source.BeginRead(buffer, 0, buffer.Length, (ar) =>
                {
                    try
                    {
                        var bytesRead = source.EndRead(ar);
                        if (bytesRead > 0)
                        {
                            destination.BeginWrite(buffer, 0, bytesRead, (ar2) =>
                            {
                                try
                                {
                                    destination.EndWrite(ar2);
                                    BeginProxyToWebSite(tunnelId, log, source, destination);
                                }
                                catch (Exception exc)
                                {
                                    log.WriteException("ssltunnel", exc);
                                }
                            }, null);
                        }
                        else
                        {
                            // the browser closed its connection: close the website's too
                            source.Close();
                            destination.Close();
                        }
                    }
                    catch (Exception exc)
                    {
                        // the stream has been closed, so the tunnel has ended
                        if (exc.InnerException is ObjectDisposedException)
                        {
                            // Unlike the other loop, this one checks the disposed case on
                            // InnerException.
                            return;
                        }
                        if (exc.InnerException is System.Net.Sockets.SocketException)
                        {
                            System.Net.Sockets.SocketException se = (System.Net.Sockets.SocketException)exc.InnerException;
                            if (se.SocketErrorCode == SocketError.ConnectionReset)
                            {
                                // A reset here ends this direction without closing anything or
                                // logging.
                                return;
                            }
                        }
                        log.WriteException("ssltunnel", exc);
                    }
                }, null);
            }
            catch (Exception exc)
            {
                log.WriteException("ssltunnel", exc);
            }
        }
    }
}
