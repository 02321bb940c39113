/*
 * Unit tests of the saved agent settings and of DatabaseConnectionSettings, run without a server
 * or database. The first test deletes the settings file to check the defaults a fresh installation
 * gets, then checks a save-and-load round trip. The others check that EnsureCompany, FindCompany
 * and Clone keep companies separate, what counts as a configured connection, and which connection
 * string each authentication mode produces.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using TorleLix.Core;
using Xunit;

namespace TorleLix.Tests
{
    public class CoreTests
    {
        public CoreTests() => TestEnvironment.Prepare();

        [Fact]
        public void SettingsStartWithDefaultsAndAreReadBackAsSaved()
        {
            // Without the file, Load has to fall back to defaults: a generated installation id, a
            // 25-second poll wait and no pairing.
            File.Delete(AgentSettingsStore.SettingsPath);
            var first = AgentSettingsStore.Load();
            Assert.False(string.IsNullOrWhiteSpace(first.InstallationId));
            Assert.Equal(25, first.PollWaitSeconds);
            Assert.False(first.IsPaired);
            // The new installation id is kept from the first start on.
            Assert.Equal(first.InstallationId, AgentSettingsStore.Load().InstallationId);

            // Setting a token alone is enough for IsPaired to read true after the round trip, and
            // the password is saved along with the rest.
            first.Token = "token";
            first.PollWaitSeconds = 40;
            first.EnsureCompany(7).Database = new DatabaseConnectionSettings { Server = "db", Database = "acc", AuthMode = DatabaseAuthMode.SqlLogin, Username = "u", Password = "p" };
            AgentSettingsStore.Save(first);
            var read = AgentSettingsStore.Load();
            Assert.True(read.IsPaired);
            Assert.Equal(40, read.PollWaitSeconds);
            Assert.Equal("p", read.FindCompany(7).Database.Password);
        }

        [Fact]
        public void CloneIsDeepAndEnsureCompanyAddsOnce()
        {
            var settings = new AgentSettings();
            var company = settings.EnsureCompany(3);
            // EnsureCompany returns the existing company for an id it already has. A company it
            // adds starts with a Database whose Server is null.
            Assert.Same(company, settings.EnsureCompany(3));
            Assert.Single(settings.Companies);
            Assert.Null(settings.FindCompany(4));

            // Neither the copy's company list nor its Database objects are shared with the
            // original.
            var copy = settings.Clone();
            copy.FindCompany(3).Database.Server = "changed";
            copy.EnsureCompany(4);
            Assert.Null(settings.FindCompany(3).Database.Server);
            Assert.Single(settings.Companies);
        }

        [Theory]
        [InlineData("srv", "db", DatabaseAuthMode.WindowsIntegrated, null, true)]
        [InlineData("srv", "db", DatabaseAuthMode.SqlLogin, "user", true)]
        [InlineData("srv", "db", DatabaseAuthMode.SqlLogin, " ", false)]
        [InlineData("srv", " ", DatabaseAuthMode.WindowsIntegrated, null, false)]
        [InlineData(null, "db", DatabaseAuthMode.WindowsIntegrated, null, false)]
        public void IsConfiguredNeedsServerDatabaseAndTheSqlUser(string? server, string database, byte mode, string? user, bool expected)
        {
            Assert.Equal(expected, new DatabaseConnectionSettings { Server = server, Database = database, AuthMode = mode, Username = user }.IsConfigured);
        }

        [Fact]
        public void ConnectionStringFollowsTheAuthMode()
        {
            // The built string is parsed back with SqlConnectionStringBuilder, so the password
            // with ';' and a quote must survive the quoting intact.
            var sql = new SqlConnectionStringBuilder(new DatabaseConnectionSettings
            {
                Server = "host,1433", Database = "acc", AuthMode = DatabaseAuthMode.SqlLogin, Username = "u", Password = "p;'x"
            }.BuildConnectionString());
            Assert.Equal("host,1433", sql.DataSource);
            Assert.Equal("acc", sql.InitialCatalog);
            Assert.False(sql.IntegratedSecurity);
            Assert.Equal("p;'x", sql.Password);

            // With AuthMode left at its default, integrated security is used and the given
            // username and password are dropped.
            var windows = new SqlConnectionStringBuilder(new DatabaseConnectionSettings
            {
                Server = "host", Database = "acc", Username = "ignored", Password = "ignored"
            }.BuildConnectionString());
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal(string.Empty, windows.UserID);
        }
    }
}
