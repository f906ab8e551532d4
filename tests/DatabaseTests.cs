/*
 * Runs the manager window's server and database tree against a local PostgreSQL server, using the
 * cydemex login. CreateDatabase makes throwaway databases with a dbversion table, and
 * FavoriteServers and LocalConfiguration seed servers and customers before a ManagerWindow is
 * opened. Database listings and version lookups finish after the action that starts them, so the
 * tests wait with Ui.Pump on tree contents or captured log lines before asserting.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Npgsql;
using Plugin.UI.Alias;
using Xunit;

namespace Tests
{
    public class DatabaseTests
    {
        private const string Server = "localhost";

        public DatabaseTests()
        {
            LocalConfiguration.Reset();
        }

        /// <summary>
        /// A database on the local PostgreSQL, made anew, with these versions in its version table.
        /// </summary>
        private static void CreateDatabase(string name, params string[] versions)
        {
            // Drop and create run from postgres, since a database cannot be dropped while a
            // session is connected to it. With no versions the table exists but stays empty, as
            // for snabb_db and cydemex_tom.
            using (NpgsqlConnection connection = Open("postgres"))
            {
                new NpgsqlCommand("drop database if exists " + name, connection).ExecuteNonQuery();
                new NpgsqlCommand("create database " + name, connection).ExecuteNonQuery();
            }
            using (NpgsqlConnection connection = Open(name))
            {
                new NpgsqlCommand("create table dbversion (version text)", connection).ExecuteNonQuery();
                foreach (string version in versions)
                {
                    NpgsqlCommand insert = new NpgsqlCommand("insert into dbversion values (@version)", connection);
                    insert.Parameters.AddWithValue("version", version);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Pooling is off so that disposing the connection closes it on the server; a pooled
        /// connection left open to a test database would make the next drop database fail.
        /// </summary>
        internal static NpgsqlConnection Open(string database)
        {
            NpgsqlConnection connection = new NpgsqlConnection("Host=localhost;Username=cydemex;Password=cydemex;Pooling=false;Database=" + database);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Fills the user name and password rows for the selected node and saves them.
        /// </summary>
        private static void SetCredentials(ManagerWindow window)
        {
            window.Edit("Användarnamn", "cydemex");
            window.Edit("Lösenord", "cydemex");
            window.SaveButton.PerformClick();
        }

        [Fact]
        public void NetworkServerBecomesFavoriteAndListsItsDatabases()
        {
            CreateDatabase("snabb_db");
            CustomerSettings alfa = LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB");
            CustomerSettings customer = LocalConfiguration.Store.ReadCustomer(alfa.Guid);
            // The alias quick-created for Alfa AB later must take over this scheduler flag.
            customer.SchedulerSettings.RunScheduler = true;
            LocalConfiguration.Store.UpdateCustomer(customer);
            LocalConfiguration.Store.Save();
            using (LogCapture log = new LogCapture())
            using (ManagerWindow window = new ManagerWindow())
            {
                Ui.Pump(() => window.Children("SQL Servrar på nätverket").SequenceEqual(new[] { Server }));

                window.Select("SQL Servrar på nätverket", Server);
                // Before credentials are set the listing fails; waiting for its warning shows the
                // listing has ended, which an empty child list alone would not.
                Ui.Pump(() => log.Messages.Contains("WARN Misslyckades att läsa databaser på server [localhost]"));
                Assert.Empty(window.Children("SQL Servrar på nätverket", Server));

                window.Menu("Snabbskapa till...", "Favoritservrar");
                SetCredentials(window);
                // Quick-creating to Favoritservrar copies the server, and the credentials saved on
                // it must reach the stored favorite.
                Assert.Equal("cydemex", FavoriteServers.GetFavorites().Single(s => s.ServerName == Server).Password);

                window.Select("Kunder");
                window.Select("Favoritservrar", Server);
                Ui.Pump(() => window.Children("Favoritservrar", Server).Contains("snabb_db"));
                string[] databases = window.Children("Favoritservrar", Server);
                // The names must come in current-culture order.
                Assert.Equal(databases.OrderBy(d => d, StringComparer.CurrentCulture), databases);
                Assert.Contains("master", databases);

                window.Select("Favoritservrar", Server, "snabb_db");
                SetCredentials(window);
                window.Menu("Snabbskapa till...", "Alfa AB");
                // A fresh ConfigurationStore reads the file, so the alias named server.database,
                // its user and the customer's scheduler flag must all have been saved.
                ConnectionSettings created = new ConfigurationStore(Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.ConfigurationManager.ConfigurationFile)
                    .ReadCustomer(alfa.Guid).Connections.Single();
                Assert.Equal("localhost.snabb_db", created.Name);
                Assert.Equal("cydemex", created.Authentication.User);
                Assert.True(created.SchedulerSettings.RunScheduler);
                Assert.Equal(new[] { "localhost.snabb_db" }, window.Children("Kunder", "Alfa AB"));
            }
        }

        [Fact]
        public void WrongCredentialsLeaveTheServerNodeAsItWas()
        {
            FavoriteServers.AddServer(new ExtendedSqlServer(Server) { Username = "cydemex", Password = "fel" });
            FavoriteServers.AddServer(new ExtendedSqlServer("127.0.0.1") { Username = "cydemex", Password = "cydemex" });
            using (LogCapture log = new LogCapture())
            using (ManagerWindow window = new ManagerWindow())
            {
                // The second server is chosen before the first one's databases are listed.
                window.Tree.SelectedNode = window.Node("Favoritservrar", "127.0.0.1");
                window.Tree.SelectedNode = window.Node("Favoritservrar", Server);
                Ui.Pump(() => log.Messages.Any(m => m.StartsWith("WARN Misslyckades att läsa databaser på server [localhost]")));
                Ui.Pump(() => window.Children("Favoritservrar", "127.0.0.1").Contains("master"));
                Assert.Empty(window.Children("Favoritservrar", Server));
            }
        }

        [Fact]
        public void HamtaUtokadInformationShowsDatabaseVersions()
        {
            // As Version values 7.10.2 is the newest, though as text 7.2.0 would sort above it;
            // saknas_db is never created.
            CreateDatabase("cydemex_ver", "7.2.0", "7.10.2", "7.1.0");
            CreateDatabase("cydemex_tom");
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "cydemex_ver", "saknas_db");
            CustomerSettings beta = LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Beta AB", "cydemex_ver", "cydemex_tom");
            ConnectionSettings withHeader = beta.Connections.Single(c => c.Name == "cydemex_ver");
            withHeader.HostHeader = "web1";
            LocalConfiguration.Store.UpdateConnection(withHeader);
            LocalConfiguration.Store.Save();
            FavoriteServers.AddServer(new ExtendedSqlServer(Server) { Username = "cydemex", Password = "cydemex" });

            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder", "Alfa AB", "cydemex_ver");
                window.Menu("Hämta utökad information");
                TreeNode node = window.Node("Kunder", "Alfa AB", "cydemex_ver (Dbversion:7.10.2)");
                // The tooltip lists the alias, the Dbversion heading, then every version newest
                // first; \r\n becomes Environment.NewLine so the expected text holds on any
                // platform.
                Assert.Equal("cydemex_ver\r\nDbversion\r\n7.10.2\r\n7.2.0\r\n7.1.0\r\n".Replace("\r\n", Environment.NewLine), node.ToolTipText);

                window.Select("Kunder", "Alfa AB", "saknas_db");
                window.Menu("Hämta utökad information");
                // A database that does not exist shows ej tillgänglig instead of failing.
                Assert.NotNull(window.Node("Kunder", "Alfa AB", "saknas_db (Dbversion:ej tillgänglig)"));

                window.Select("Kunder", "Beta AB (DNS styrning används)");
                window.Menu("Hämta utökad information");
                // Run on a customer, the lookup covers each of its aliases: the empty cydemex_tom
                // counts as not available, and the host header web1 is added to cydemex_ver.
                Ui.Pump(() => window.Children("Kunder", "Beta AB (DNS styrning används)").SequenceEqual(new[]
                {
                    "cydemex_tom (Dbversion:ej tillgänglig)", "cydemex_ver (Dbversion:7.10.2 Hostheader:web1)"
                }));
                Assert.EndsWith("Hostheader" + Environment.NewLine + "web1", window.Node("Kunder", "Beta AB (DNS styrning används)", "cydemex_ver (Dbversion:7.10.2 Hostheader:web1)").ToolTipText);

                window.Select("Kunder", "Alfa AB", "saknas_db (Dbversion:ej tillgänglig)");
                // After Uppdatera träd, the lookup run from the Kunder root must reach the aliases
                // two levels down.
                window.Menu("Uppdatera träd");
                window.Select("Kunder");
                window.Menu("Hämta utökad information");
                Ui.Pump(() => window.Children("Kunder", "Alfa AB").SequenceEqual(new[] { "cydemex_ver (Dbversion:7.10.2)", "saknas_db (Dbversion:ej tillgänglig)" }));

                window.Select("Favoritservrar", Server);
                Ui.Pump(() => window.Children("Favoritservrar", Server).Contains("cydemex_ver"));
                ((Database)window.Node("Favoritservrar", Server, "cydemex_ver").Tag).Username = "cydemex";
                ((Database)window.Node("Favoritservrar", Server, "cydemex_ver").Tag).Password = "cydemex";
                window.Menu("Hämta utökad information");
                Ui.Pump(() => window.Children("Favoritservrar", Server).Contains("cydemex_ver (7.10.2)"));
                Assert.Contains("master", window.Children("Favoritservrar", Server));
            }
        }
    }
}
