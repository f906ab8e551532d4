/*
 * Checks that the alias toolbar's version list decides which service the connection list is read
 * from. The constructor wipes the local configuration and adds one local customer, so a list that
 * shows the service's customer instead proves the remote source is used; Dispose wipes it again.
 * WriteVersions writes two version entries, the first pointing at the running service and the
 * second at an unused port, then reloads the remoting settings. Work edits through the manager,
 * switches to the unreachable version and back, and checks the label, list and tree at each step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.CydemexPS.Server.Configuration.RemotingSettings;
using Plugin.UI.Alias;
using Xunit;

namespace Tests
{
    public class RemoteVersionTests : IDisposable
    {
        /// <summary>
        /// The versions file sits beside the test binaries, the same path LocalConfiguration.Reset
        /// deletes, so each test starts with no remote versions.
        /// </summary>
        private readonly string versionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemotingVersions.xml");

        public RemoteVersionTests()
        {
            LocalConfiguration.Reset();
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Lokal kund", "L1");
        }

        public void Dispose()
        {
            LocalConfiguration.Reset();
        }

        private void WriteVersions(int portA, int portB)
        {
            File.WriteAllText(versionsFile,
                "<versions><version name=\"7.1\" server=\"localhost\" port=\"" + portA + "\" />" +
                "<version name=\"7.2\" server=\"localhost\" port=\"" + portB + "\" /></versions>");
            // Without the reload the client settings keep the versions read earlier, and the
            // toolbar would not see the ports just written.
            RemotingSettingClientManagement.ReloadConfiguration();
        }

        /// <summary>
        /// Job 5: 7.1 is served by the service stand-in, nothing answers for 7.2.
        /// </summary>
        [Fact]
        public void ConnectionListComesFromTheChosenVersionsService()
        {
            string serviceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The customer is written straight into the file the service will load, before the
            // service starts, so it is there from the first connection.
            LocalConfiguration.AddCustomer(new ConfigurationStore(serviceFile), "Tjänstkund", "T1");
            using (ServiceProcess service = new ServiceProcess(ServiceProcess.FreePort(), serviceFile))
            {
                WriteVersions(service.Port, ServiceProcess.FreePort());
                using (ManagerWindow window = new ManagerWindow())
                    Work(window, service, serviceFile);
            }
        }

        private static void Work(ManagerWindow window, ServiceProcess service, string serviceFile)
        {
            HostWindow host = window.Host;
            ToolStripComboBox versions = host.Item<ToolStripComboBox>("toolStripDependentBinPathList");
            ToolStripLabel label = host.Item<ToolStripLabel>("toolStripLabelAlias");
            Assert.True(versions.Available);
            Assert.True(host.Item<ToolStripLabel>("toolStripRemoting").Available);
            Assert.Equal("7.1", versions.Text);
            // The expected entries are the service's customer and its alias T1; the local customer
            // added in the constructor must not appear.
            Assert.Equal(new[] { "** Tjänstkund", "T1" }, host.ConnectionListTexts);
            Assert.Equal("Ansluten till CydemexPSService localhost:" + service.Port + " (version 7.1).", label.ToolTipText);

            window.Menu("Uppdatera träd");
            window.Select("Kunder", "Tjänstkund");
            window.Edit("CustomerName", "Tjänstkund sparad");
            window.SaveButton.PerformClick();
            // The saved name reaching serviceFile shows that the manager's save went through the
            // service rather than to the local configuration.
            Assert.Contains("Tjänstkund sparad", File.ReadAllText(serviceFile));

            // Index 1 is version 7.2, whose port has no listener, so the label turns to red error
            // text, the alias list is hidden and the customer node in the tree empties.
            versions.SelectedIndex = 1;
            Ui.Pump(50);
            Assert.Equal("Kan inte läsa in anslutningar, kontrollera fjärranslutningar.", label.Text);
            Assert.Equal(Color.Red, label.ForeColor);
            Assert.False(host.Item<ToolStripComboBox>("toolStripComboAliasList").Available);
            Assert.Empty(window.Children("Kunder"));

            // Switching back to 7.1 must reconnect and reload, so the list and tree now show the
            // name saved earlier.
            versions.SelectedIndex = 0;
            Ui.Pump(50);
            Assert.Equal("Anslutning", label.Text);
            Assert.True(host.Item<ToolStripComboBox>("toolStripComboAliasList").Available);
            Assert.Equal(new[] { "** Tjänstkund sparad", "T1" }, host.ConnectionListTexts);
            Assert.Equal(new[] { "Tjänstkund sparad" }, window.Children("Kunder"));
        }
    }
}
