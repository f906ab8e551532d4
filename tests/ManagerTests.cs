/*
 * Checks the manager window's tree, property grid and context menu against the configuration file.
 * The constructor resets the configuration and adds Beta AB with B2 and B1, then Alfa AB with A1,
 * keeping both CustomerSettings so later steps can find the customers by Guid after renames.
 * Set-up goes through LocalConfiguration.Store and Save, while Saved opens a new
 * ConfigurationStore on the file at each use. Assertions through Saved and Stored therefore see
 * only what was written, not edits still pending in the window. BDEConfigReader is tested last,
 * through a file read directly and one found through the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Microsoft.Win32;
using Plugin.UI.Alias;
using Xunit;

namespace Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Kept for their Guids, which stay fixed while the tests rename, move and delete.
        /// </summary>
        private readonly CustomerSettings alfa;
        private readonly CustomerSettings beta;

        public ManagerTests()
        {
            LocalConfiguration.Reset();
            // Beta AB and B2 are added before Alfa AB and B1, so any order in the tree that
            // differs from insertion order comes from sorting.
            beta = LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Beta AB", "B2", "B1");
            alfa = LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "A1");
        }

        /// <summary>
        /// Null when the customer has no alias of that name, which the move and delete tests
        /// assert; more than one alias with the name throws.
        /// </summary>
        private static ConnectionSettings Stored(CustomerSettings customer, string alias)
        {
            return Saved.ReadCustomer(customer.Guid).Connections.SingleOrDefault(c => c.Name == alias);
        }

        /// <summary>
        /// What is saved in the configuration file.
        /// </summary>
        private static ConfigurationStore Saved
        {
            get { return new ConfigurationStore(Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.ConfigurationManager.ConfigurationFile); }
        }

        private static ConfigurationStore Store
        {
            get { return LocalConfiguration.Store; }
        }

        [Fact]
        public void TreeHoldsSortedCustomersAliasesAndFavorites()
        {
            ConnectionSettings a1 = Stored(alfa, "A1");
            // A host header on A1 makes its customer show as Alfa AB (DNS styrning används); zeta
            // is added before alfa to show that the favorites are sorted.
            a1.HostHeader = "web1";
            Store.UpdateConnection(a1);
            Store.Save();
            FavoriteServers.AddServer(new ExtendedSqlServer("zeta") { Username = "u", Password = "p" });
            FavoriteServers.AddServer(new ExtendedSqlServer("alfa") { Username = "u", Password = "p" });

            using (ManagerWindow window = new ManagerWindow())
            {
                Assert.Equal(new[] { "Alfa AB (DNS styrning används)", "Beta AB" }, window.Children("Kunder"));
                Assert.Equal(new[] { "B1", "B2" }, window.Children("Kunder", "Beta AB"));
                Assert.Equal(new[] { "alfa", "zeta" }, window.Children("Favoritservrar"));
                // The network list must not hold the Söker... placeholder once the window is open.
                Assert.DoesNotContain("Söker...", window.Children("SQL Servrar på nätverket"));
            }
        }

        [Fact]
        public void EditsAreSavedWithSpara()
        {
            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder", "Alfa AB");
                window.Edit("CustomerName", "Alfa Nya");
                // An edit enables Spara; saving writes the file, renames the node and disables
                // Spara again.
                Assert.True(window.SaveButton.Enabled);
                window.SaveButton.PerformClick();
                Assert.Equal("Alfa Nya", Saved.ReadCustomer(alfa.Guid).CustomerName);
                Assert.Equal("Alfa Nya", window.Node("Kunder", "Alfa Nya").Text);
                Assert.False(window.SaveButton.Enabled);

                window.Select("Kunder", "Alfa Nya", "A1");
                window.Edit("Server", "srv2");
                window.SaveButton.PerformClick();
                Assert.Equal("srv2", Stored(alfa, "A1").Server);

                // Edits on the Kunder root belong to the management settings, here the alias
                // captcha flag.
                window.Select("Kunder");
                window.Edit("UseCaptcha", true);
                window.SaveButton.PerformClick();
                Assert.True(Saved.ReadManagement().CydemexPSWebbMainSettings.CaptchaSettings.Alias.UseCaptcha);
            }
        }

        [Fact]
        public void AFailedSaveIsShownAndKeepsTheEdit()
        {
            string file = Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.ConfigurationManager.ConfigurationFile;
            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder");
                window.Edit("UseCaptcha", true);
                // The configuration can no longer be written.
                File.Delete(file);
                // A directory under the file's path makes writing the file fail until the finally
                // block removes it, even when an assertion fails.
                Directory.CreateDirectory(file);
                try
                {
                    System.Collections.Generic.List<string> error = Ui.Answer("Fel vid sparning", Ui.Click(DialogResult.OK));
                    window.SaveButton.PerformClick();
                    Assert.NotEmpty(error);
                    // After the error dialog is answered, Spara stays enabled, so the edit is kept
                    // for another try.
                    Assert.True(window.SaveButton.Enabled);

                    // Both answers are registered before the node is left: Yes to saving, then OK
                    // to the second failure, after which the selection stays on Kunder.
                    Ui.Answer("Spara ändringar", Ui.Click(DialogResult.Yes));
                    error = Ui.Answer("Fel vid sparning", Ui.Click(DialogResult.OK));
                    window.Select("Kunder", "Alfa AB");
                    Assert.NotEmpty(error);
                    Assert.Same(window.Node("Kunder"), window.Tree.SelectedNode);
                }
                finally
                {
                    Directory.Delete(file);
                }
            }
        }

        [Fact]
        public void AvbrytAndLeavingAnEditedNode()
        {
            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder", "Alfa AB");
                window.Edit("CustomerName", "Ändrad");
                window.CancelButton.PerformClick();
                // Avbryt puts the original name back into the object the grid shows.
                Assert.Equal("Alfa AB", ((CustomerSettings)window.Grid.SelectedObject).CustomerName);
                Assert.False(window.SaveButton.Enabled);

                window.Select("Kunder");
                window.Menu("Skapa ny");
                // Skapa ny on Kunder adds an unsaved third customer node, which Avbryt removes.
                Assert.Equal(3, window.Node("Kunder").Nodes.Count);
                window.CancelButton.PerformClick();
                Assert.Equal(2, window.Node("Kunder").Nodes.Count);

                window.Select("Kunder", "Beta AB");
                window.Edit("CustomerName", "Beta Nya");
                // Leaving an edited node asks whether to save; Yes saves Beta Nya before Alfa AB
                // is selected.
                Ui.Answer("Spara ändringar", Ui.Click(DialogResult.Yes));
                window.Select("Kunder", "Alfa AB");
                Assert.Equal("Beta Nya", Saved.ReadCustomer(beta.Guid).CustomerName);

                window.Edit("CustomerName", "Alfa Nej");
                // No drops the change, so the file keeps Alfa AB, while Beta Nya, saved above, can
                // be selected by its new name.
                Ui.Answer("Spara ändringar", Ui.Click(DialogResult.No));
                window.Select("Kunder", "Beta Nya");
                Assert.Equal("Alfa AB", Saved.ReadCustomer(alfa.Guid).CustomerName);

                window.Select("Kunder", "Alfa AB", "A1");
                // The answer is registered before the edit that raises the prompt about a lowered
                // security level; No leaves the flag off, and Yes lets it be set.
                Ui.Answer("Sänkt säkerhetsnivå", Ui.Click(DialogResult.No));
                window.Edit("Kringgå IE-bugg.", true);
                Assert.False(((ConnectionSettings)window.Grid.SelectedObject).CircumventIEBug);
                Ui.Answer("Sänkt säkerhetsnivå", Ui.Click(DialogResult.Yes));
                window.Edit("Kringgå IE-bugg.", true);
                Assert.True(((ConnectionSettings)window.Grid.SelectedObject).CircumventIEBug);
            }
        }

        [Fact]
        public void SkapaNyMakesCustomersAliasesAndFavorites()
        {
            // Captcha and password requests turned on in management, and the scheduler turned on
            // for Alfa AB, are saved before the window opens, so a new alias can be checked for
            // taking them over.
            ManagementSettings management = Store.ReadManagement();
            management.CydemexPSWebbMainSettings.CaptchaSettings.Alias.UseCaptcha = true;
            management.CydemexPSWebbMainSettings.PasswordRequestSettings.AllowPasswordRequest = true;
            Store.UpdateManagement(management);
            CustomerSettings customer = Store.ReadCustomer(alfa.Guid);
            customer.SchedulerSettings.RunScheduler = true;
            Store.UpdateCustomer(customer);
            Store.Save();

            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder");
                window.Menu("Skapa ny");
                window.Edit("CustomerName", "Gamma AB");
                window.SaveButton.PerformClick();
                // Skapa ny on Kunder makes a customer, which must reach the file once saved.
                Assert.Contains(Saved.EnumerateCustomerInfos(), i => i.Name == "Gamma AB");

                window.Select("Kunder", "Alfa AB");
                window.Menu("Skapa ny");
                window.Edit("Name", "A2");
                window.SaveButton.PerformClick();
                ConnectionSettings a2 = Stored(alfa, "A2");
                // A2 takes the captcha and password request settings from management and the
                // scheduler flag from its customer.
                Assert.True(a2.CydemexPSWebbAliasSettings.AliasCaptchaSetting.UseCaptcha);
                Assert.True(a2.CydemexPSWebbAliasSettings.PasswordRequestSettings.AllowPasswordRequest);
                Assert.True(a2.SchedulerSettings.RunScheduler);

                window.Select("Favoritservrar");
                // Skapa ny on Favoritservrar first asks for a server name in an InputBox, which is
                // answered with srv9 before OK.
                Ui.Answer("Lägg till server", dialog => { ((PluginInterface.InputBox)dialog).Value = "srv9"; Ui.Click(DialogResult.OK)(dialog); });
                window.Menu("Skapa ny");
                window.Edit("Lösenord", "hemligt");
                window.SaveButton.PerformClick();
                Assert.Equal("hemligt", FavoriteServers.GetFavorites().Single(s => s.ServerName == "srv9").Password);
                // The password can be read back through GetFavorites, but its text must not appear
                // in the favorites file.
                Assert.DoesNotContain("hemligt", File.ReadAllText(LocalConfiguration.FavoritesFile));
            }
        }

        [Fact]
        public void TaBortRemovesAfterConfirmationButNotWithUnsavedEdits()
        {
            FavoriteServers.AddServer(new ExtendedSqlServer("srv1") { Username = "u", Password = "p" });
            using (ManagerWindow window = new ManagerWindow())
            {
                // A right click on empty space leaves nothing to create under or delete.
                window.Select("Kunder");
                // OnMouseDown is protected, so the right click is sent through reflection, at a
                // point near the bottom left of the tree's client area.
                typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(window.Tree, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 5, window.Tree.ClientSize.Height - 5, 0) });
                Assert.Null(window.Tree.SelectedNode);
                window.Tree.ContextMenuStrip.Show(window.Tree, 10, 10);
                // Messages are pumped so the menu can finish opening before its items are checked.
                Ui.Pump(50);
                Assert.DoesNotContain(window.Tree.ContextMenuStrip.Items.OfType<ToolStripMenuItem>(), i => i.Enabled && (i.Text == "Skapa ny" || i.Text == "Ta bort"));
                window.Tree.ContextMenuStrip.Close();

                window.Select("Kunder", "Beta AB", "B1");
                window.Edit("Server", "osparad");
                Ui.Answer("Ta bort objekt", Ui.Click(DialogResult.Yes));
                // With an unsaved edit, a confirmed delete is stopped by a Spara eller avbryt
                // message and B1 stays; Avbryt then drops the edit.
                Ui.Answer("Spara eller avbryt", Ui.Click(DialogResult.OK));
                window.Menu("Ta bort");
                Assert.NotNull(Stored(beta, "B1"));
                window.CancelButton.PerformClick();

                Ui.Answer("Ta bort objekt", Ui.Click(DialogResult.No));
                window.Menu("Ta bort");
                Assert.NotNull(Stored(beta, "B1"));

                Ui.Answer("Ta bort objekt", Ui.Click(DialogResult.Yes));
                window.Menu("Ta bort");
                Assert.Null(Stored(beta, "B1"));
                // Yes removes B1 from both the file and the tree.
                Assert.Equal(new[] { "B2" }, window.Children("Kunder", "Beta AB"));

                window.Select("Kunder", "Beta AB");
                Ui.Answer("Ta bort objekt", Ui.Click(DialogResult.Yes));
                window.Menu("Ta bort");
                // A customer can be deleted even while it still holds B2.
                Assert.DoesNotContain(Saved.EnumerateCustomerInfos(), i => i.Name == "Beta AB");

                window.Select("Favoritservrar", "srv1");
                Ui.Answer("Ta bort objekt", Ui.Click(DialogResult.Yes));
                window.Menu("Ta bort");
                Assert.Empty(FavoriteServers.GetFavorites());
                // Deleting a favorite removes it from the stored favorites and from the tree.
                Assert.Empty(window.Children("Favoritservrar"));
            }
        }

        [Fact]
        public void FlyttaAndKopieraTill()
        {
            ConnectionSettings b1 = Stored(beta, "B1");
            // B1 gets a user so the copy can be checked for new Guids at both levels.
            b1.Users.Add(new UserSettings());
            Store.UpdateConnection(b1);
            Store.Save();
            using (ManagerWindow window = new ManagerWindow())
            {
                // A customer whose edit was cancelled is still a target.
                window.Select("Kunder", "Alfa AB");
                window.Edit("CustomerName", "Ändrad");
                window.CancelButton.PerformClick();

                window.Select("Kunder", "Alfa AB", "A1");
                // Moving takes A1 out of Alfa AB in the file and puts it under Beta AB in both the
                // file and the tree.
                window.Menu("Flytta till...", "Beta AB");
                Assert.Null(Stored(alfa, "A1"));
                Assert.NotNull(Stored(beta, "A1"));
                Assert.Contains("A1", window.Children("Kunder", "Beta AB"));

                window.Select("Kunder", "Beta AB", "B1");
                window.Menu("Kopiera till...", "Alfa AB");
                // The copy gets " (Kopia)" after its name and new Guids for the connection and its
                // user, while B1 stays with Beta AB.
                ConnectionSettings copy = Stored(alfa, "B1 (Kopia)");
                Assert.NotEqual(b1.Guid, copy.Guid);
                Assert.NotEqual(b1.Users[0].Guid, copy.Users.Single().Guid);
                Assert.NotNull(Stored(beta, "B1"));
                Assert.Contains("B1 (Kopia)", window.Children("Kunder", "Alfa AB"));
            }
        }

        [Fact]
        public void DefaultsForRekrytAndTidterminal()
        {
            using (ManagerWindow window = new ManagerWindow())
            {
                window.Select("Kunder", "Alfa AB", "A1");
                window.Menu("Skapa standardvärde för CydemexRekryt");
                // shown is read only once, and the checks after the second menu entry go through
                // this same object, so that entry must change the object already in the grid.
                ConnectionSettings shown = (ConnectionSettings)window.Grid.SelectedObject;
                Assert.Equal("extern", shown.RecruitSettings.Authentication.User);
                // The first default sets the login to extern with a six-character password and a
                // limit of five mails a day.
                Assert.Equal(6, shown.RecruitSettings.Authentication.Password.Length);
                Assert.Equal(5, shown.RecruitSettings.SmtpMaximumDailyAmountOfMail);
                Assert.True(window.SaveButton.Enabled);
                window.SaveButton.PerformClick();

                window.Menu("Skapa standardvärde för Tidterminal");
                Assert.Equal("extern", shown.TidterminalSettings.Authentication.User);
                // The second default uses the same user but a different password.
                Assert.NotEqual(shown.RecruitSettings.Authentication.Password, shown.TidterminalSettings.Authentication.Password);
                window.SaveButton.PerformClick();
                Assert.Equal("extern", Stored(alfa, "A1").TidterminalSettings.Authentication.User);
            }
        }

        [Fact]
        public void UppdateraTradShowsTheStoreAsItNowStands()
        {
            using (ManagerWindow window = new ManagerWindow())
            {
                // Delta AB is added after the window opened and shows only after Uppdatera träd.
                LocalConfiguration.AddCustomer(Store, "Delta AB", "D1");
                window.Select("Kunder");
                window.Menu("Uppdatera träd");
                Assert.Equal(new[] { "Alfa AB", "Beta AB", "Delta AB" }, window.Children("Kunder"));
                Assert.Equal(new[] { "D1" }, window.Children("Kunder", "Delta AB"));
            }
        }

        [Fact]
        public void BdeAliasesAreReadFromTheFileTheRegistryNames()
        {
            string file = Path.GetTempFileName();
            // The file is written in code page 1252 and parsed by GetBDEConfigFile into the static
            // BDEFile that the read methods use; ANDRA has no database name, which must give an
            // empty string.
            File.WriteAllText(file, "\u0001\u0002DB OPEN\0\u0003LONALIAS\0\u0003TYPE\0\u0004MSSQL\0\u0003DATABASE NAME\0\u0004lon\0\u0003SERVER NAME\0\u0004sql01\0\u0003\r\n\0\u0003ANDRA\0\u0003SERVER NAME\0\u0004sql02\0\u0003", System.Text.Encoding.GetEncoding(1252));
            BDEConfigReader.BDEFile = BDEConfigReader.GetBDEConfigFile(file);
            Assert.Equal("lon", BDEConfigReader.ReadDatabaseName("LONALIAS"));
            Assert.Equal("sql02", BDEConfigReader.ReadServerName("ANDRA"));
            Assert.Equal(string.Empty, BDEConfigReader.ReadDatabaseName("ANDRA"));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Borland\Database Engine"))
                key.SetValue("CONFIGFILE01", file);
            try
            {
                // Clearing BDEFile makes the reader find the file through the CONFIGFILE01 value
                // written to the registry above.
                BDEConfigReader.BDEFile = null;
                Assert.Equal("sql01", BDEConfigReader.ReadServerName("LONALIAS"));
            }
            finally
            {
                // The whole parent key is removed and BDEFile cleared, so neither the key nor the
                // cached file outlives the test, even after a failed assertion.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Borland");
                BDEConfigReader.BDEFile = null;
            }
            // With the key gone, finding the path throws an Exception with this message, wrapping
            // a NullReferenceException.
            Exception error = Assert.Throws<Exception>(() => BDEConfigReader.GetBDEConfigFilePath());
            Assert.Equal("Kunde inte hitta BDE alias konfiguration (idapi32.cfg)", error.Message);
            Assert.IsType<NullReferenceException>(error.InnerException);
        }
    }
}
