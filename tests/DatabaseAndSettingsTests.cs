using System;
using System.IO;
using SeldaLix;
using Xunit;

namespace RentetraCentralProxy.Tests
{
    public class DatabaseAndSettingsTests
    {
        [Fact]
        public void BrowserPasswordsAreCachedAndBlockedSitesFiltered()
        {
            string email = Local.NewName() + "@example.com";
            string blocked = "blocked-" + Local.NewName();
            Local.Sql("insert into users (email, password) values (@p0, 'first')", email);
            Local.Sql("insert into blocked_sites (pattern) values (@p0)", blocked);
            var service = new CentralProxyMainService();
            try
            {
                Database database = service.database;
                Assert.Equal("first", database.GetPasswordForBrowser(email));
                Local.Sql("update users set password = 'second' where email = @p0", email);
                Assert.Equal("first", database.GetPasswordForBrowser(email));
                Assert.Null(database.GetPasswordForBrowser("nobody-" + email));

                Assert.False(database.FilterBlockedWebSites("http://www." + blocked + ".example/"));
                Assert.True(database.FilterBlockedWebSites("http://www.example.com/"));
                Assert.True(database.AuthenticateBrowserByIp("http://www.example.com/", "10.0.0.2", "10.0.0.1"));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void UnixTimeStampsConvertBothWays()
        {
            Assert.Equal(1234567890, Database.DateTimeToUnixTimeStamp(new DateTime(2009, 2, 13, 23, 31, 30)));
            Assert.Equal(new DateTime(2009, 2, 13, 23, 31, 30), Database.UnixTimeStampToDateTime(1234567890));
        }

        [Fact]
        public void SettingsReadAValueAndWriteAMissingOneWithItsDefault()
        {
            string original = File.ReadAllText(Settings.FullSettingsFileName);
            try
            {
                Assert.Contains("Database=proxy", new Settings().GetSettingValue(Settings.Names.MySqlConnection, "default"));
                Assert.Equal(2346, new Settings().GetSettingValue(Settings.Names.PortForDp, 2346));
                Assert.Contains("<PortForDp>2346</PortForDp>", File.ReadAllText(Settings.FullSettingsFileName));
                Assert.Equal(2346, new Settings().GetSettingValue(Settings.Names.PortForDp, 1));
            }
            finally
            {
                File.WriteAllText(Settings.FullSettingsFileName, original);
            }
        }
    }
}
