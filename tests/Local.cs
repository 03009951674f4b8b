using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MySql.Data.MySqlClient;
using SeldaLix;
using Xunit;

// The tests share port 2345, the database and the log files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentetraCentralProxy.Tests
{
    /// <summary>
    /// This machine's database and the service's log files, as setup.sh and the service leave them.
    /// </summary>
    static class Local
    {
        public static string NewName()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static void Sql(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(new Settings().GetSettingValue(Settings.Names.MySqlConnection, "")))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        public static long Rows(string email)
        {
            return (long)Scalar("select count(*) from node_connections where email = @p0", email);
        }

        /// <summary>
        /// The browser port that the service gave the DP registered with this e-mail.
        /// </summary>
        public static int WaitForPort(string email)
        {
            Assert.True(WaitUntil(() => Rows(email) == 1), "no node_connections row for " + email);
            return (int)Scalar("select port from node_connections where email = @p0", email);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// The text of the log 'name' in the folder that CentralProxyMainService names.
        /// </summary>
        public static string Log(string name)
        {
            string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(CentralProxyMainService).Assembly.CodeBase).LocalPath) + "\\logs", name + ".log");
            if (!File.Exists(file))
            {
                return "";
            }
            // shared for writing, as the service goes on writing while a test reads
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
