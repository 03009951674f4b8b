// A stand-in for the DP (the remote proxy node program), which is not part of this project. It registers with a
// running central proxy service and carries the browser requests that the service hands it: a CONNECT request
// through SeldaLix.SslTunnel.Tunnel, any other request to the host and port of its absolute URL.
// usage: mono DpStandIn.exe <central host> <email> <password>
namespace DpStandIn
{
    using System;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading.Tasks;
    using SeldaLix;

    public static class Program
    {
        const int portForDp = 2345;

        static void Main(string[] args)
        {
            Run(args[0], args[1], args[2], new Log(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), "dpstandin", LogLevel.Utility, true, false, null, null));
        }

        /// <summary>
        /// Registers with the central proxy service at host and serves its 'connect' commands until it closes the connection.
        /// </summary>
        public static void Run(string host, string email, string password, Log log)
        {
            Stream control = Connect(host, out TcpClient client);
            Send(control, string.Format("initialize {0} {1} standin {2}", email, password, Environment.MachineName));
            string line;
            while ((line = ReadLine(control)) != null)
            {
                string[] parts = line.Split(' ');
                if (parts[0] == "connect")
                {
                    Task.Run(() => Serve(host, parts[1], log));
                }
            }
            client.Close();
        }

        static void Serve(string host, string connectionId, Log log)
        {
            try
            {
                Stream central = Connect(host, out TcpClient client);
                Send(central, "connect " + connectionId);
                string firstLine = ReadLine(central);
                log.Write("dp", connectionId, "got request '{0}'", firstLine);
                if (firstLine.StartsWith("CONNECT "))
                {
                    Stream tunnelStream = new TaskStream(central);
                    SslTunnel.Tunnel(firstLine, client, tunnelStream, new StreamReader(tunnelStream), log);
                    return;
                }
                // for example, 'GET http://www.google.com/search?q=a HTTP/1.1' goes to www.google.com as 'GET /search?q=a HTTP/1.1'
                string[] parts = firstLine.Split(' ');
                Uri url = new Uri(parts[1]);
                TcpClient website = new TcpClient(url.Host, url.Port);
                Stream websiteStream = website.GetStream();
                Send(websiteStream, string.Join(" ", parts[0], url.PathAndQuery, parts[2]));
                Task.WhenAny(central.CopyToAsync(websiteStream), websiteStream.CopyToAsync(central)).ContinueWith(t =>
                {
                    website.Close();
                    client.Close();
                });
            }
            catch (Exception ex)
            {
                log.WriteException(connectionId, ex, "serving request");
            }
        }

        /// <summary>
        /// Opens a TLS connection to the service's DP port. Its certificate is self-signed, so any is taken.
        /// </summary>
        public static Stream Connect(string host, out TcpClient client)
        {
            client = new TcpClient(host, portForDp);
            SslStream stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
            stream.AuthenticateAsClient(host, null, SslProtocols.Tls, false);
            return stream;
        }

        public static void Send(Stream stream, string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one line byte by byte, so that nothing after it is taken from the stream; null at its end.
        /// </summary>
        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b == -1)
                {
                    return line.Length > 0 ? line.ToString() : null;
                }
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }
    }
}
