using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SeldaLix;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class BrowserRelayTests
    {
        /// <summary>
        /// A web server that answers each request with 'hello' and the request's path, then closes.
        /// </summary>
        static int StartWebServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        string path = reader.ReadLine().Split(' ')[1];
                        while (reader.ReadLine() != "")
                        {
                        }
                        string body = "hello " + path + "\r\n";
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static StreamReader Browse(int port, string request)
        {
            var browser = new TcpClient("127.0.0.1", port);
            browser.ReceiveTimeout = 10000;
            byte[] bytes = Encoding.ASCII.GetBytes(request + "\r\n\r\n");
            browser.GetStream().Write(bytes, 0, bytes.Length);
            return new StreamReader(browser.GetStream());
        }

        [Fact]
        public void BrowsersReachAWebServerThroughTheDpAndBlockedSitesAreRefused()
        {
            string blocked = "blocked-" + Local.NewName();
            Local.Sql("insert into blocked_sites (pattern) values (@p0)", blocked);
            int webPort = StartWebServer();
            var service = new CentralProxyMainService();
            try
            {
                string email = "free-" + Local.NewName();
                Task.Run(() => DpStandIn.Program.Run("127.0.0.1", email, "free", service.log));
                int port = Local.WaitForPort(email);

                string plain = Browse(port, "GET http://127.0.0.1:" + webPort + "/plain?a=1 HTTP/1.0").ReadToEnd();
                Assert.StartsWith("HTTP/1.0 200 OK", plain);
                Assert.EndsWith("\r\n\r\nhello /plain?a=1\r\n", plain);

                StreamReader tunnel = Browse(port, "CONNECT 127.0.0.1:" + webPort + " HTTP/1.1");
                Assert.Equal("HTTP/1.0 200 Connection established", tunnel.ReadLine());
                while (tunnel.ReadLine() != "")
                {
                }
                byte[] get = Encoding.ASCII.GetBytes("GET /tunnelled HTTP/1.0\r\n\r\n");
                tunnel.BaseStream.Write(get, 0, get.Length);
                Assert.Equal("HTTP/1.0 200 OK", tunnel.ReadLine());
                while (tunnel.ReadLine() != "")
                {
                }
                Assert.Equal("hello /tunnelled", tunnel.ReadLine());

                Assert.Equal("HTTP/1.0 403 Forbidden\r\n\r\n", Browse(port, "GET http://www." + blocked + ".example/ HTTP/1.0").ReadToEnd());
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
