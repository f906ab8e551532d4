/*
 * Lets the user enter a server, database name, user and password for the administration database
 * and create it. At construction the four text boxes are filled from the administration database
 * settings of the local management configuration, but only when a database name is set there. The
 * Create button passes the four values to a CreateAdminDatabase dialog. When the dialog reports
 * success, the owning plug-in reloads its connection manager. Errors while loading only reach the
 * log; errors while creating are shown in a message box and logged.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Configuration.Management;
using log4net;
using WeifenLuo.WinFormsUI.Docking;

namespace Plugin.UI.Alias
{
    /// <summary>
    /// Window where the administration database is named and created; the toolbar follows once it
    /// is in use.
    /// </summary>
    public class AdminDatabaseManager : DockContent
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The owner is used only after a successful create, to reload its connection manager.
        /// </summary>
        private readonly AliasUI plugin;
        private Label labelServer;
        private TextBox textBoxServer;
        private Label labelDatabase;
        private TextBox textBoxDatabase;
        private Label labelUsername;
        private TextBox textBoxUsername;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private Button buttonCreate;

        public AdminDatabaseManager(AliasUI owner)
        {
            // This must run before LoadSettings, which writes to the text boxes that are created
            // here.
            InitializeComponent();
            plugin = owner;
            LoadSettings();
        }

        /// <summary>
        /// Shows the administration database in use, if any.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                AdministrationDatabaseSettings settings =
                    ManagementDatabaseManager.Instance().ManagementSettings.AdministrationDatabaseSettings;
                // With no settings or an empty database name, all four fields stay empty.
                if (settings != null && !string.IsNullOrEmpty(settings.Database))
                {
                    textBoxServer.Text = settings.Server;
                    textBoxDatabase.Text = settings.Database;
                    // If Authentication is null, the exception is caught below after the server
                    // and database fields are already filled, so the window shows a partial
                    // result.
                    textBoxUsername.Text = settings.Authentication.User;
                    textBoxPassword.Text = settings.Authentication.Password;
                }
            }
            catch (Exception ex)
            {
                log.Error("Fel vid hämtning av administrationsdatabas.", ex);
            }
        }

        private void buttonCreate_Click(object sender, EventArgs e)
        {
            try
            {
                // The using block disposes the dialog even when CreateDatabase throws.
                using (CreateAdminDatabase dialog = new CreateAdminDatabase(log))
                {
                    // The values go exactly as typed, empty strings included. The reload happens
                    // only when CreateDatabase returns true.
                    if (dialog.CreateDatabase(textBoxServer.Text, textBoxDatabase.Text, textBoxUsername.Text, textBoxPassword.Text))
                        plugin.ReloadConnectionManager();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid skapande av administrationsdatabas: " + Environment.NewLine + ex.Message, @"Fel vid skapande",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                log.Error("Fel vid skapande av administrationsdatabas.", ex);
            }
        }

        private void InitializeComponent()
        {
            this.labelServer = new System.Windows.Forms.Label();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.labelDatabase = new System.Windows.Forms.Label();
            this.textBoxDatabase = new System.Windows.Forms.TextBox();
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonCreate = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelServer
            // 
            this.labelServer.AutoSize = true;
            this.labelServer.Location = new System.Drawing.Point(12, 15);
            this.labelServer.Name = "labelServer";
            this.labelServer.TabIndex = 0;
            this.labelServer.Text = "Server";
            // 
            // textBoxServer
            // 
            this.textBoxServer.Location = new System.Drawing.Point(110, 12);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(250, 20);
            this.textBoxServer.TabIndex = 1;
            // 
            // labelDatabase
            // 
            this.labelDatabase.AutoSize = true;
            this.labelDatabase.Location = new System.Drawing.Point(12, 41);
            this.labelDatabase.Name = "labelDatabase";
            this.labelDatabase.TabIndex = 2;
            this.labelDatabase.Text = "Databas";
            // 
            // textBoxDatabase
            // 
            this.textBoxDatabase.Location = new System.Drawing.Point(110, 38);
            this.textBoxDatabase.Name = "textBoxDatabase";
            this.textBoxDatabase.Size = new System.Drawing.Size(250, 20);
            this.textBoxDatabase.TabIndex = 3;
            // 
            // labelUsername
            // 
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new System.Drawing.Point(12, 67);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.TabIndex = 4;
            this.labelUsername.Text = "Användarnamn";
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Location = new System.Drawing.Point(110, 64);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new System.Drawing.Size(250, 20);
            this.textBoxUsername.TabIndex = 5;
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(12, 93);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.TabIndex = 6;
            this.labelPassword.Text = "Lösenord";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(110, 90);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(250, 20);
            this.textBoxPassword.TabIndex = 7;
            // 
            // buttonCreate
            // 
            this.buttonCreate.Location = new System.Drawing.Point(285, 120);
            this.buttonCreate.Name = "buttonCreate";
            this.buttonCreate.Size = new System.Drawing.Size(75, 23);
            this.buttonCreate.TabIndex = 8;
            this.buttonCreate.Text = "Skapa...";
            this.buttonCreate.UseVisualStyleBackColor = true;
            this.buttonCreate.Click += new System.EventHandler(this.buttonCreate_Click);
            // 
            // AdminDatabaseManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 160);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelDatabase);
            this.Controls.Add(this.textBoxDatabase);
            this.Controls.Add(this.labelUsername);
            this.Controls.Add(this.textBoxUsername);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.buttonCreate);
            this.Name = "AdminDatabaseManager";
            this.TabText = "Administrationsdatabas";
            this.Text = "Administrationsdatabas";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
