/*
 * Drives the administration-database window of the alias toolbar against a local PostgreSQL
 * server: dialog answers are registered first, the window's fields are filled, Create is clicked,
 * and Execute and Exists then check the server directly. The one test is a single sequence: a
 * failed login, a cancelled creation, a creation under a cleaned name, a customer stored in the
 * new database and a repeated creation. Each step depends on what the previous one left.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Npgsql;
using Plugin.UI.Alias;
using Xunit;

namespace Tests
{
    public class AdminDatabaseTests
    {
        private const string Dialog = "Skapa administrationsdatabas";

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test and drops both
        /// databases that a previous run may have left.
        /// </summary>
        public AdminDatabaseTests()
        {
            LocalConfiguration.Reset();
            Execute("drop database if exists admin_test");
            Execute("drop database if exists admin_avbryt");
        }

        /// <summary>
        /// Defaults to the postgres database because PostgreSQL will not drop a database that the
        /// session itself is connected to.
        /// </summary>
        private static object Execute(string sql, string database = "postgres")
        {
            using (NpgsqlConnection connection = DatabaseTests.Open(database))
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
        }

        private static bool Exists(string database)
        {
            // count(*) is a bigint, which Npgsql returns as long, so the unboxing cast has to be
            // to long.
            return (long)Execute("select count(*) from pg_database where datname = '" + database + "'") == 1;
        }

        private static void Fill(AdminDatabaseManager window, string database, string password)
        {
            Ui.Field<TextBox>(window, "textBoxServer").Text = "localhost";
            Ui.Field<TextBox>(window, "textBoxDatabase").Text = database;
            Ui.Field<TextBox>(window, "textBoxUsername").Text = "cydemex";
            Ui.Field<TextBox>(window, "textBoxPassword").Text = password;
        }

        [Fact]
        public void CreatesTheAdministrationDatabaseAndKeepsTheConfigurationThere()
        {
            using (HostWindow host = new HostWindow())
            {
                host.Item<ToolStripButton>("toolStripButtonAdminDbManager").PerformClick();
                AdminDatabaseManager window = host.Form.DockPanel.Contents.OfType<AdminDatabaseManager>().Single();
                Assert.Equal("Administrationsdatabas", window.Text);
                Button create = Ui.Field<Button>(window, "buttonCreate");

                Fill(window, "admin_test", "fel");
                // A non-empty list after the click shows that the error dialog for the wrong
                // password came up.
                List<string> error = Ui.Answer("Fel vid skapande", Ui.Click(DialogResult.OK));
                create.PerformClick();
                Assert.NotEmpty(error);

                Fill(window, "admin_avbryt", "cydemex");
                Ui.Answer(Dialog, dialog => Ui.ClickText(dialog, "&Avbryt"));
                create.PerformClick();
                // Cancelling must create nothing and leave the toolbar on the local configuration.
                Assert.False(Exists("admin_avbryt"));
                Assert.Equal("Lokal konfigurationsdatabas används", host.Item<ToolStripLabel>("toolStripLabelAliasSource").Text);

                // The name is cleaned of quotes and "--" before the database is created.
                Fill(window, "admin_te'st", "cydemex");
                List<string> shown = Ui.Answer(Dialog, dialog => Ui.ClickText(dialog, "&Skapa"));
                create.PerformClick();
                string dataFolder = (string)Execute("select current_setting('data_directory')");
                // The dialog still shows the typed name with its quote, while Exists below finds
                // the cleaned admin_test.
                Assert.Subset(new HashSet<string>(shown), new HashSet<string> { Dialog, "localhost", "admin_te'st", "admin_te'st_Data.mdf", "admin_te'st_Log.ldf", dataFolder });
                Assert.True(Exists("admin_test"));
                ToolStripLabel source = host.Item<ToolStripLabel>("toolStripLabelAliasSource");
                Assert.Equal("Administrationsdatabas används", source.Text);
                Assert.Equal("Administrationsdatabasen localhost.admin_test används", source.ToolTipText);

                LocalConfiguration.AddCustomer(host.Alias.CrudOperationsManager as ConfigurationStore, "Kund i admin", "K1");
                // Row 1 of the configuration table in admin_test must now hold the customer added
                // through the toolbar's store.
                Assert.Contains("Kund i admin", (string)Execute("select document from configuration where id = 1", "admin_test"));

                bool stayedOpen = false;
                // Creating admin_test again brings up a message answered with OK, and the create
                // dialog must still be open after Skapa, so it is closed with Avbryt inside the
                // same answer.
                List<string> exists = Ui.Answer("", Ui.Click(DialogResult.OK));
                Ui.Answer(Dialog, dialog =>
                {
                    Ui.ClickText(dialog, "&Skapa");
                    stayedOpen = dialog.Visible;
                    Ui.ClickText(dialog, "&Avbryt");
                });
                create.PerformClick();
                Assert.NotEmpty(exists);
                Assert.True(stayedOpen);
            }
        }
    }
}
