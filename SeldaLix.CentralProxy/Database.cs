/*
 * Wraps one shared MySQL connection that the proxy uses to check credentials, keep node connection
 * rows current and match URLs against blocked patterns loaded at start. Every query locks the
 * connection object so that only one command runs on it at a time. Most methods catch failures and
 * pass them to HandleExceptionInDatabase, which reopens the connection and, if the blocked list is
 * still empty, fills it. Passwords read for browsers are cached per instance after their first
 * lookup. Methods that check for a null connection throw InvalidOperationException, and the others
 * reach the reconnect path through their catch blocks.
 */
using System;
using System.Data;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace SeldaLix
{
    public class Database
    {
        /// <summary>
        /// The single connection shared by all queries, which also serves as the lock object;
        /// Dispose sets it to null, and a reconnect replaces it.
        /// </summary>
        private MySqlConnection sqlConnection;

        private readonly Log _log;
        /// <summary>
        /// Kept so that HandleExceptionInDatabase can open a new connection with the same settings.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// URL substrings read by FilterBlockedWebSites; the constructor replaces this list with
        /// the loaded one, or a later reconnect fills it if it is still empty.
        /// </summary>
        readonly List<string> blockedSites = new List<string>();
        /// <summary>
        /// Maps a user email to the password read from the users table; entries are only added,
        /// never removed or refreshed, so later password changes in the database are not seen by
        /// this instance.
        /// </summary>
        readonly Dictionary<string, string> _passwordsForBrowserCache = new Dictionary<string, string>();

        readonly UsersDatabase _usersDatabase;

        /// <summary>
        /// Opens the connection and loads the blocked patterns at once; on any failure it logs and
        /// calls Dispose, leaving an object with a null connection and an empty blocked list.
        /// </summary>
        public Database(Log log, string connectionString)
        {
            this._connectionString = connectionString;
            this._log = log;
            _usersDatabase = new UsersDatabase(log);

            try
            {
                // The connection string is logged only through HidePassword, so the password
                // itself is not written to the log.
                log.Write(null, null, "connecting to mysql database.. '{0}'", HidePassword(connectionString));
                this.sqlConnection = new MySqlConnection(connectionString);
                this.sqlConnection.Open();

                log.Write(null, null, "connected to mysql database");

                // Assigned only after Open succeeds; if loading throws, the field keeps its empty
                // initial list.
                blockedSites = LoadBlockedSites();
            }
            catch (Exception exc)
            {
                log.WriteException(null, exc, "connecting to database " + HidePassword(connectionString));
                Dispose();
            }
        }

        /// <summary>
        /// Parses the string with MySqlConnectionStringBuilder and replaces a non-empty Password
        /// value with a mask before rebuilding the string. If parsing throws, only the mask is
        /// returned, so the raw string is not echoed.
        /// </summary>
        static string HidePassword(string connectionString)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "***";
                }
                return builder.ToString();
            }
            catch
            {
                return "***";
            }
        }

        /// <summary>
        /// Logs the error, closes the current connection if it is open, and opens a new one from
        /// _connectionString. Any failure while reconnecting is swallowed, so the caller continues
        /// either way, with its own fallback result.
        /// </summary>
        void HandleExceptionInDatabase(Exception exc)
        {
            try
            {
                _log.WriteError(null, null, "handling exception in mysql database: {0}", exc);
                if( sqlConnection != null &&
                    sqlConnection.State != ConnectionState.Closed)
                {
                    sqlConnection.Close();
                }

                sqlConnection = null;

                _log.Write(null, null, "reconnecting to mysql database.. '{0}'",
                    HidePassword(_connectionString));
                // Assigned before Open, so if Open throws, the field holds this unopened
                // connection rather than null, and the next query fails and returns here.
                this.sqlConnection = new MySqlConnection(_connectionString);
                this.sqlConnection.Open();

                _log.Write(null, null, "connected to mysql database");

                // they are not loaded yet when the database was out of reach at start
                if (blockedSites.Count == 0)
                {
                    // Appends to the same list object that FilterBlockedWebSites iterates instead
                    // of assigning a new one.
                    blockedSites.AddRange(LoadBlockedSites());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads every pattern from blocked_sites into a new list while holding the connection
        /// lock. Duplicates and reader order are kept. It does not catch, so the constructor and
        /// the reconnect path each wrap it in their own try.
        /// </summary>
        List<string> LoadBlockedSites()
        {
            var blockedSites = new List<string>();

            lock (sqlConnection)
            {
                var command = new MySqlCommand("select pattern from blocked_sites",
                    this.sqlConnection);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        blockedSites.Add(reader.GetString("pattern"));
                    }
                } // using (var reader = command.ExecuteReader())
            }  // lock (sqlConnection)

            return blockedSites;
        }


        /// <summary>
        /// Closes and drops the connection and ignores errors from Close; a second call finds null
        /// and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.sqlConnection != null)
            {
                try
                {
                    this.sqlConnection.Close();
                }
                catch
                {
                }
                this.sqlConnection = null;
            }
        }

        /// <summary>
        /// Checks the cache first, then queries users by email and caches the first row's password.
        /// Returns null when no row matches or the query fails, and a failure also triggers a
        /// reconnect. Only found passwords are cached, so unknown names are queried again on every
        /// call. Throws InvalidOperationException when the name is not cached and there is no
        /// connection.
        /// </summary>
        public string GetPasswordForBrowser(string username)
        {
            // The cache lock is released before the query runs, so two threads can both miss and
            // both query; the ContainsKey check below keeps the second Add from throwing.
            lock (_passwordsForBrowserCache)
            {
                string password;
                if (_passwordsForBrowserCache.TryGetValue(username, out password))
                {
                    _log.Write(null, null, "<< Database.GetPasswordForBrowser(username = {0})  returns '{1}' from cache",
                        username, "***");
                    return password;
                }
            } // lock (_passwordsForBrowserCache)

            if (this.sqlConnection == null)
            {
                throw new InvalidOperationException("not connected to database");
            }
            try
            {
                lock (sqlConnection)
                {
                    var command = new MySqlCommand("select password from users where email = @email",
                        this.sqlConnection);
                    command.Parameters.AddWithValue("@email", username);

                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is used, because the method returns from
                        // inside the loop.
                        while (reader.Read())
                        {
                            string password = reader.GetString("password");
                            lock (_passwordsForBrowserCache)
                            {
                                if (!_passwordsForBrowserCache.ContainsKey(username))
                                {
                                    _passwordsForBrowserCache.Add(username, password);
                                }
                            } // lock (_passwordsForBrowserCache)

                            _log.Write(null, null, "<< Database.GetPasswordForBrowser(username = '{0}')  returns '{1}'",
                                username, "***");

                            return password;
                        }
                    } // using (var reader = command.ExecuteReader())

                    _log.WriteError(null, null, "<< Database.GetPasswordForBrowser(username = '{0}')  returns null: no such user",
                        username);

                } // lock (sqlConnection)
            }
            catch (Exception exc)
            {
                HandleExceptionInDatabase(exc);
            }

            return null;
        }

        /// <summary>
        /// Removes node_connections rows whose connectionTimestamp is more than three hours old.
        /// Example: at Unix time 1,000,000 the cutoff is 1,000,000 − 10,800 = 989,200, so a row
        /// stamped 989,199 is deleted and one stamped 989,200 stays. The integer cutoff is
        /// formatted directly into the SQL text.
        /// </summary>
        public void DeleteOldConnectionRecords()
        {
            try
            {
                lock (sqlConnection)
                {
                    int ts = DateTimeToUnixTimeStamp(DateTime.UtcNow.AddHours(-3));
                    var command = new MySqlCommand(string.Format("delete from node_connections where connectionTimestamp < {0}", ts),
                        this.sqlConnection);

                    command.ExecuteNonQuery();
                } // lock (sqlConnection)
            }
            catch (Exception exc)
            {
                HandleExceptionInDatabase(exc);
            }
        }


        /// <summary>
        /// Returns true for any email starting with "free" paired with the password "free", without
        /// a query. Otherwise it compares the password case-sensitively with the first users row
        /// for the email: true on a match, false on a mismatch, when no row exists, or when the
        /// query fails. mac, dpIpAddress and dpVersion are only logged.
        /// </summary>
        public bool CheckInitializeFromDp(string email, string password, string mac, string dpIpAddress, string dpVersion)
        {
            _log.Write(null, null, ">> Database.CheckInitializeFromDp(email = {0}, password = {1}, mac = {2}, dpIpAddress = {3}, dpVersion = {4})",
                email, "***", mac, dpIpAddress, dpVersion);

            // Runs before the null-connection check, so these logins succeed even while
            // disconnected.
            if (email.StartsWith("free") && password == "free")
            {
                return true;
            }

            if (this.sqlConnection == null)
            {
                throw new InvalidOperationException("not connected to database");
            }
            try
            {
                lock (sqlConnection)
                {
                    var command = new MySqlCommand("select password from users where email = @email",
                        this.sqlConnection);
                    command.Parameters.AddWithValue("@email", email);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string passwordInDatabase = reader.GetString("password");

                            if (password == passwordInDatabase)
                            {
                                _log.Write(null, null, "<< Database.CheckInitializeFromDp(email = {0}, password = {1}, mac = {2}, dpIpAddress = {3})  returns true",
                                    email, "***", mac, dpIpAddress);
                                return true;
                            }

                            _log.Write(null, null, "<< Database.CheckInitializeFromDp(email = {0}, password = {1}, mac = {2}, dpIpAddress = {3})  returns false. password is not correct",
                                email, "***", mac, dpIpAddress);
                            return false;
                        }
                    } // using (var reader = command.ExecuteReader())

                } // lock (sqlConnection)
            }
            catch (Exception exc)
            {
                HandleExceptionInDatabase(exc);
                return false;
            }

            _log.Write(null, null, "<< Database.CheckInitializeFromDp(email = {0}, password = {1}, mac = {2}, dpIpAddress = {3})  returns false. no record is found in users table",
                email, "***", mac, dpIpAddress);

            return false;
        }

        /// <summary>
        /// Sets connectionTimestamp to now on rows matching both email and dpIpAddress, which keeps
        /// them from being removed by DeleteOldConnectionRecords. port and macAddress are not used.
        /// If no row matches, nothing changes, and errors go to the reconnect path.
        /// </summary>
        public void OnProxyPingReceived(int port, string dpIpAddress, string macAddress, string email)
        {
            var dc = new DelayCounter("", "");

            try
            {
                lock (sqlConnection)
                {
                    int ts = DateTimeToUnixTimeStamp(DateTime.UtcNow);

                    var command = new MySqlCommand("update node_connections set connectionTimestamp = @ts where email = @email and ipAddress = @ipAddress",
                        this.sqlConnection);
                    command.Parameters.AddWithValue("@ts", ts);
                    command.Parameters.AddWithValue("@email", email);
                    command.Parameters.AddWithValue("@ipAddress", dpIpAddress);

                    command.ExecuteNonQuery();
                } // lock (sqlConnection)
            }
            catch (Exception exc)
            {
                HandleExceptionInDatabase(exc);
            }

            dc.End(email, "Database.OnProxyPingReceived()", _log, 1, 100);
        }

        /// <summary>
        /// Removes older node_connections rows for this proxy and inserts a fresh one stamped now,
        /// with status "0" and empty country, state and city. The deletes go first by this MAC,
        /// then by the MAC last seen at this IP. Throws InvalidOperationException when not
        /// connected.
        /// </summary>
        public void OnProxyConnected(int port, string dpIpAddress, string macAddress, string email,
            string operatingSystem, string version, string hash, out bool reject)
        {
            _log.Write(null, null, ">> Database.OnProxyConnected(port = {0}, dpIpAddress = {1}, macAddress = {2}, email = {3}, operatingSystem = {4}, version = {5}, hash = {6})",
                port, dpIpAddress, macAddress, email, operatingSystem, version, hash);

            if (this.sqlConnection == null)
            {
                throw new InvalidOperationException("not connected to database");
            }

            var dc = new DelayCounter("", "");

            // Starts as true and is cleared only after the insert succeeds, so an exception caught
            // below leaves the proxy rejected.
            reject = true;
            try
            {
                lock (sqlConnection)
                {
                    var command = new MySqlCommand("select ipAddress from node_connections where macAddress = @macAddress",
                        this.sqlConnection);
                    command.Parameters.AddWithValue("@macAddress", macAddress);

                    string prevIpAddress = null;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            prevIpAddress = reader.GetString("ipAddress");
                            // One row is enough to know a record exists; the delete below then
                            // removes every row with this MAC.
                            break;
                        }
                    }
                    if (prevIpAddress != null)
                    {
                        var delete1Command = new MySqlCommand("delete from node_connections where macAddress = @macAddress",
                            this.sqlConnection);
                        delete1Command.Parameters.AddWithValue("@macAddress", macAddress);
                        delete1Command.ExecuteNonQuery();
                    }



                    // Runs after the MAC delete, so any row found here belongs to a different MAC
                    // that used this IP. Only the first such MAC is read and removed.
                    var command2 = new MySqlCommand("select macAddress from node_connections where ipAddress = @ipAddress",
                        this.sqlConnection);
                    command2.Parameters.AddWithValue("@ipAddress", dpIpAddress);
                    string prevMacAddress = null;
                    using (var reader = command2.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            prevMacAddress = reader.GetString("macAddress");
                            break;
                        }
                    }
                    if (prevMacAddress != null)
                    {
                        _log.Write(null, null, "there was another connection from IP address {0} with MAC = '{1}'. removing record with previous MAC",
                            dpIpAddress, prevMacAddress);
                        var delete2Command = new MySqlCommand("delete from node_connections where macAddress = @macAddress",
                            this.sqlConnection);
                        delete2Command.Parameters.AddWithValue("@macAddress", prevMacAddress);
                        delete2Command.ExecuteNonQuery();
                    }

                    int ts = DateTimeToUnixTimeStamp(DateTime.UtcNow);

                    string status = "0";
                    var command3 = new MySqlCommand("insert into node_connections (ipAddress, macAddress, port, email, operatingSystem, connectionTimestamp, country, state, city, version, hash, status) values (@ipAddress, @macAddress, @port, @email, @operatingSystem, @ts, '', '', '', @version, @hash, @status)",
                        this.sqlConnection);
                    command3.Parameters.AddWithValue("@ipAddress", dpIpAddress);
                    command3.Parameters.AddWithValue("@macAddress", macAddress);
                    command3.Parameters.AddWithValue("@port", port.ToString());
                    command3.Parameters.AddWithValue("@email", email);
                    command3.Parameters.AddWithValue("@operatingSystem", operatingSystem);
                    command3.Parameters.AddWithValue("@ts", ts.ToString());
                    command3.Parameters.AddWithValue("@version", version);
                    command3.Parameters.AddWithValue("@hash", hash);
                    command3.Parameters.AddWithValue("@status", status);
                    
                    command3.ExecuteNonQuery();

                    reject = false;

                    _log.Write(null, null, "<< Database.OnProxyConnected() returns 'reject = false'.   node_connections table is updated",
                        port, dpIpAddress, macAddress, email, operatingSystem, version, hash);

                } // lock (sqlConnection)
            }
            catch (Exception exc)
            {
                HandleExceptionInDatabase(exc);
            }

            dc.End(email, "Database.OnProxyConnected()", _log, 1, 100);
        }

        /// <summary>
        /// Returns whole seconds since the Unix epoch, with fractions truncated toward zero. The
        /// epoch value has Kind Unspecified, so the argument must already be UTC, which the callers
        /// supply through DateTime.UtcNow. Example: one day and 30 seconds after the epoch gives
        /// 86,400 + 30 = 86,430.
        /// </summary>
        public static int DateTimeToUnixTimeStamp(DateTime dtUtc)
        {
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            var ts = (dtUtc - dt).TotalSeconds;
            return (int)ts;
        }

        /// <summary>
        /// The inverse of DateTimeToUnixTimeStamp: 86,430 gives one day and 30 seconds after the
        /// epoch, with Kind Unspecified even though the value is UTC.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(int ts)
        {
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return dt.AddSeconds(ts);
        }

        /// <summary>
        /// Deletes every node_connections row for the port on an asynchronous delegate call, so the
        /// caller returns before the delete runs. The lambda catches its own exceptions and hands
        /// them to the reconnect path.
        /// </summary>
        public void OnProxyDisconnected(int port)
        {
            _log.Write(null, null, ">> Database.OnProxyDisconnected(port = {0})", port);

            Action deleteConnectionRecord = () =>
            {
                try
                {
                    var dc = new DelayCounter("", "");

                    lock (sqlConnection)
                    {
                        // The port is written into the SQL as a quoted string, matching the string
                        // value that OnProxyConnected stores.
                        var command = new MySqlCommand(string.Format("delete from node_connections where port = '{0}'",
                            port),
                            this.sqlConnection);
                        command.ExecuteNonQuery();
                    } // lock (sqlConnection)

                    dc.End(port.ToString(), "Database.OnProxyDisconnected()", _log, 1, 100);
                }
                catch (Exception exc)
                {
                    HandleExceptionInDatabase(exc);
                }
            };
            // EndInvoke in the completion callback finishes the asynchronous call that BeginInvoke
            // started.
            deleteConnectionRecord.BeginInvoke((ar) =>
            {
                deleteConnectionRecord.EndInvoke(ar);
            }, null);
        }


        /// <summary>
        /// Returns false as soon as any blocked pattern occurs anywhere in the URL, and true
        /// otherwise, so an empty list allows every URL. The match is a case-sensitive substring
        /// test: the pattern "casino" blocks any URL containing "/casino/", but not "/Casino/".
        /// </summary>
        public bool FilterBlockedWebSites(string urlString)
        {
            foreach (string blockedSite in blockedSites)
            {
                if (urlString.IndexOf(blockedSite) != -1)
                {
                    _log.Write(null, null, "rejecting request to '{0}'. web site is blocked", urlString);

                    return false;
                }
            } // foreach

            return true;
        }


        /// <summary>
        /// Logs its arguments and returns true for every input, with no database lookup.
        /// </summary>
        public bool AuthenticateBrowserByIp(string urlString, string browserIpAddress, string dpIpAddress)
        {
            _log.Write(null, null,
                ">> Database.AuthenticateBrowserByIp(urlString = {0}, browserIpAddress = {1}, dpIpAddress = {2})",
                urlString, browserIpAddress, dpIpAddress);

            return true;
        }
    }
}
