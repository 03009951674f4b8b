using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SeldaLix;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class SslTunnelTests
    {
        static TcpClient OpenTunnel(int serverPort, out StreamReader browserReader, out StreamWriter browserWriter)
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var browser = new TcpClient("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port);
            browser.ReceiveTimeout = 10000;
            TcpClient browserAtProxy = proxy.AcceptTcpClient();
            browserWriter = new StreamWriter(browser.GetStream()) { AutoFlush = true };
            browserReader = new StreamReader(browser.GetStream());
            browserWriter.Write("Host: 127.0.0.1\r\n\r\n");

            Stream stream = browserAtProxy.GetStream();
            var log = new Log(Path.Combine(Path.GetTempPath(), "rentetra-tests"), "ssltunnel", LogLevel.Utility, true, false, null, null);
            SslTunnel.Tunnel("CONNECT 127.0.0.1:" + serverPort + " HTTP/1.1", browserAtProxy, stream, new StreamReader(stream), log);

            Assert.Equal("HTTP/1.0 200 Connection established", browserReader.ReadLine());
            while (browserReader.ReadLine() != "")
            {
            }
            return browser;
        }

        [Fact]
        public void TunnelAnswersConnectWith200AndRelaysBothWaysUntilOneSideCloses()
        {
            // the named server answers each line with the line reversed and closes on 'bye'; browserClosed is set when the tunnel closes its side
            var browserClosed = new ManualResetEventSlim();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var connection = server.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        var reader = new StreamReader(connection.GetStream());
                        var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
                        string line;
                        while ((line = reader.ReadLine()) != null && line != "bye")
                        {
                            char[] reversed = line.ToCharArray();
                            System.Array.Reverse(reversed);
                            writer.WriteLine(new string(reversed));
                        }
                        connection.Close();
                        if (line == null)
                        {
                            browserClosed.Set();
                        }
                    });
                }
            });
            int serverPort = ((IPEndPoint)server.LocalEndpoint).Port;

            TcpClient browser = OpenTunnel(serverPort, out StreamReader browserReader, out StreamWriter browserWriter);
            browserWriter.WriteLine("tunnel");
            Assert.Equal("lennut", browserReader.ReadLine());
            browserWriter.WriteLine("again");
            Assert.Equal("niaga", browserReader.ReadLine());
            browser.Close();
            Assert.True(browserClosed.Wait(10000), "the website's connection stays open after the browser closed");

            OpenTunnel(serverPort, out browserReader, out browserWriter);
            browserWriter.WriteLine("bye");
            Assert.Null(browserReader.ReadLine());
        }
    }
}
