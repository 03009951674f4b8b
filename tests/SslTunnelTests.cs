using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SeldaLix;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class SslTunnelTests
    {
        [Fact]
        public void TunnelAnswersConnectWith200AndRelaysBothWays()
        {
            // the named server answers each line with the line reversed
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                var connection = server.AcceptTcpClient().GetStream();
                var reader = new StreamReader(connection);
                var writer = new StreamWriter(connection) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    char[] reversed = line.ToCharArray();
                    System.Array.Reverse(reversed);
                    writer.WriteLine(new string(reversed));
                }
            });

            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var browser = new TcpClient("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port);
            browser.ReceiveTimeout = 10000;
            TcpClient browserAtProxy = proxy.AcceptTcpClient();
            var browserWriter = new StreamWriter(browser.GetStream()) { AutoFlush = true };
            var browserReader = new StreamReader(browser.GetStream());
            browserWriter.Write("Host: 127.0.0.1\r\n\r\n");

            Stream stream = browserAtProxy.GetStream();
            var log = new Log(Path.Combine(Path.GetTempPath(), "rentetra-tests"), "ssltunnel", LogLevel.Utility, true, false, null, null);
            SslTunnel.Tunnel("CONNECT 127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + " HTTP/1.1", browserAtProxy, stream, new StreamReader(stream), log);

            Assert.Equal("HTTP/1.0 200 Connection established", browserReader.ReadLine());
            while (browserReader.ReadLine() != "")
            {
            }
            browserWriter.WriteLine("tunnel");
            Assert.Equal("lennut", browserReader.ReadLine());
            browserWriter.WriteLine("again");
            Assert.Equal("niaga", browserReader.ReadLine());
        }
    }
}
