using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DpStandIn;
using Rentetra.CentralProxyService;
using SeldaLix;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class ServiceTests
    {
        class StartableService : CentralProxyService
        {
            public void RunOnStart() { OnStart(new string[0]); }
            public void RunOnStop() { OnStop(); }
        }

        static Stream Initialize(string email, string password, out TcpClient client)
        {
            Stream dp = DpStandIn.Program.Connect("127.0.0.1", out client);
            DpStandIn.Program.Send(dp, string.Format("initialize {0} {1} v1 m1", email, password));
            return dp;
        }

        [Fact]
        public void ServiceStartsListeningForDpsAndStopClosesTheListener()
        {
            int mark = Local.Log("proxy").Length;
            var service = new StartableService();
            service.RunOnStart();
            try
            {
                string log = Local.Log("proxy").Substring(mark);
                Assert.Contains("connected to mysql database", log);
                Assert.Contains("accepting connections from DP at port 2345", log);
                DpStandIn.Program.Connect("127.0.0.1", out TcpClient dp).Close();
                Assert.ThrowsAny<SocketException>(() => new CentralProxyMainService());

                // a client that does not speak TLS fails the handshake, and that is logged
                new TcpClient("127.0.0.1", 2345).GetStream().Write(Encoding.ASCII.GetBytes("hello\r\n"), 0, 7);
                Assert.True(Local.WaitUntil(() => Local.Log("proxy").Substring(mark).Contains("authenticating DP")));
            }
            finally
            {
                service.RunOnStop();
            }
            Assert.False(Local.Listening(2345));
        }

        [Fact]
        public void RegisteredAndFreeDpsGetABrowserPortAndAnotherInitializeIsAPing()
        {
            string email = Local.NewName() + "@example.com";
            Local.Sql("insert into users (email, password) values (@p0, 'secret')", email);
            int mark = Local.Log("proxy").Length;
            var service = new CentralProxyMainService();
            try
            {
                Stream dp = Initialize(email, "secret", out TcpClient client);
                int port = Local.WaitForPort(email);
                Assert.True(Local.Listening(port));
                Assert.DoesNotContain("secret", Local.Log("proxy").Substring(mark));

                Local.Sql("update node_connections set connectionTimestamp = 0 where email = @p0", email);
                DpStandIn.Program.Send(dp, string.Format("initialize {0} secret v1 m1", email));
                Assert.True(Local.WaitUntil(() => (long)Local.Scalar("select count(*) from node_connections where email = @p0 and connectionTimestamp > 0", email) == 1));
                Assert.Equal(port, Local.WaitForPort(email));

                // the DP initializes again on a new connection, then its old one closes: the proxy stays
                Local.Sql("update node_connections set connectionTimestamp = 0 where email = @p0", email);
                Initialize(email, "secret", out TcpClient newClient);
                Assert.True(Local.WaitUntil(() => (long)Local.Scalar("select count(*) from node_connections where email = @p0 and connectionTimestamp > 0", email) == 1));
                client.Close();
                Assert.False(Local.WaitUntil(() => Local.Rows(email) == 0, 3));
                Assert.True(Local.Listening(port));

                string free = "free-" + Local.NewName();
                Initialize(free, "free", out TcpClient freeClient);
                Assert.NotEqual(port, Local.WaitForPort(free));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void WrongPasswordClosesTheConnectionAndWritesNoRow()
        {
            string email = Local.NewName() + "@example.com";
            Local.Sql("insert into users (email, password) values (@p0, 'secret')", email);
            var service = new CentralProxyMainService();
            try
            {
                Stream dp = Initialize(email, "wrong", out TcpClient client);
                client.ReceiveTimeout = 5000;
                Assert.Equal(0, dp.Read(new byte[1], 0, 1));
                Assert.Equal(0, Local.Rows(email));
            }
            finally
            {
                service.Dispose();
            }
        }

        static void Report(string header, string data)
        {
            Stream dp = DpStandIn.Program.Connect("127.0.0.1", out TcpClient client);
            DpStandIn.Program.Send(dp, header);
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            dp.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void LogAndErrorLogReportsLandInTheDpLog()
        {
            string data = "report {0} " + Local.NewName();
            int mark = Local.Log("dp").Length;
            var service = new CentralProxyMainService();
            try
            {
                Report("log someone 0 v7 " + data.Length + " 1234567890", data);
                Report("errorlog someone 0 v7 " + (data.Length + 1) + " 1234567890\r\n" + data + "!", "");
                Assert.True(Local.WaitUntil(() => Local.Log("dp").Substring(mark).Contains(data + "!") && Local.Log("dp").Substring(mark).Contains(data + Environment.NewLine)));
                string log = Local.Log("dp").Substring(mark);
                Assert.Contains("Error [] [] received DP log report: IP 127.0.0.1 email someone, version v7 utc date " + new DateTime(2009, 2, 13, 23, 31, 30) + "\r\n" + data + Environment.NewLine, log);
                Assert.Contains("Exception [] [] received DP log report: IP 127.0.0.1 email someone", log);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void TestDataIsReadAndLogged()
        {
            int mark = Local.Log("dp").Length;
            var service = new CentralProxyMainService();
            try
            {
                Report("test someone v7 0 13 1234567890", "test data 13!");
                Report("test someone v7 0 1 1234567890", "x");
                Assert.True(Local.WaitUntil(() => Local.Log("dp").Substring(mark).Contains("received test data, 1 bytes") && Local.Log("dp").Substring(mark).Contains("received test data, 13 bytes")));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void HousekeepingCountsDpsDeletesOldRowsAndRemovesIdleDps()
        {
            string old = Local.NewName();
            Local.Sql("insert into node_connections values ('10.0.0.1', @p0, 1, @p0, '', @p1, '', '', '', '', '', '0')", old, Database.DateTimeToUnixTimeStamp(DateTime.UtcNow.AddHours(-4)));
            int mark = Local.Log("proxy").Length;
            var service = new CentralProxyMainService();
            try
            {
                string idle = "free-" + Local.NewName();
                Initialize(idle, "free", out TcpClient client);
                int port = Local.WaitForPort(idle);
                var proxies = (Dictionary<string, CentralProxy>)typeof(CentralProxyMainService).GetField("proxies", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                proxies[idle].timeSinceLastPing = 3600000;

                Assert.True(Local.WaitUntil(() => Local.Log("proxy").Substring(mark).Contains("proxies are online"), 40));
                Assert.Contains("removing DP " + idle + " on inactivity timeout (3630000 ms)", Local.Log("proxy").Substring(mark));
                Assert.Contains("0 proxies are online", Local.Log("proxy").Substring(mark));
                Assert.True(Local.WaitUntil(() => Local.Rows(idle) == 0 && Local.Rows(old) == 0));
                Assert.False(Local.Listening(port));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void ADpWhoseConnectionIsResetIsRemovedWithItsRow()
        {
            var service = new CentralProxyMainService();
            try
            {
                string email = "free-" + Local.NewName();
                Initialize(email, "free", out TcpClient client);
                int port = Local.WaitForPort(email);
                client.Client.LingerState = new LingerOption(true, 0);
                client.Close();
                Assert.True(Local.WaitUntil(() => Local.Rows(email) == 0 && !Local.Listening(port)));
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
