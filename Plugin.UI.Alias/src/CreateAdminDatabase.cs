/*
 * Shows a modal dialog that confirms the parameters for a new administration database and, on
 * confirmation, asks ManagementDatabaseManager to create it. The caller passes server, database
 * and credentials to CreateDatabase. That method fills the form, derives the data and log file
 * names from the database name, and fetches default folder paths from the manager once per form
 * instance. The Create button removes "--" and apostrophes from the entered values, combines
 * folder and file name for each file, and calls the manager. On success the form closes and
 * CreateDatabase returns true; on failure the error is logged and shown, and the form stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Plugin.Alias;
using log4net;
using System.Text.RegularExpressions;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Configuration.Management;

namespace Plugin.UI.Alias
{
    public class CreateAdminDatabase : Form
    {
        /// <summary>
        /// Logger supplied by the caller. It must not be null, because the Create handler uses it
        /// both inside its try block and again in its catch block.
        /// </summary>
        private ILog log;
        /// <summary>
        /// Credentials stored by CreateDatabase. They never appear on the form and are only read
        /// when CreateDatabaseSettings builds the authentication settings.
        /// </summary>
        private string username;
        private string password;
        /// <summary>
        /// Result that CreateDatabase returns after the dialog closes. It is set to true only when
        /// the manager call returns without throwing.
        /// </summary>
        private bool databaseCreated;
        /// <summary>
        /// Cache behind DefaultDatabaseFilePaths; it stays null until that property is first read.
        /// </summary>
        private AdministrationDatabaseFilesSettings defaultDatabaseFilePaths;
        private IContainer components;
        private Button buttonCreate;
        private Button buttonCancel;
        private Label label1;
        private TextBox textBoxDatafilePath;
        private Label label4;
        private TextBox textBoxDatafileName;
        private Label label3;
        private TextBox textBoxDatabase;
        private Label label2;
        private TextBox textBoxServer;
        private Label label5;
        private TextBox textBoxLogfilePath;
        private Label label6;
        private TextBox textBoxLogfileName;
        private Label label7;
        /// <summary>
        /// Suffixes appended to the database name for the file names. For example, database Sales
        /// gives Sales_Data.mdf and Sales_Log.ldf.
        /// </summary>
        private readonly string dataFileSuffix = "_Data.mdf";
        private readonly string logFileSuffix = "_Log.ldf";

        public CreateAdminDatabase(ILog log)
        {
            this.log = log;
            InitializeComponents();
        }

        /// <summary>
        /// Asks the manager for default file folders only on first access, using the server,
        /// database and credentials the form holds at that moment. Later reads return the cached
        /// value even if those text boxes have changed since.
        /// </summary>
        private AdministrationDatabaseFilesSettings DefaultDatabaseFilePaths
        {
            get
            {
                if (this.defaultDatabaseFilePaths == null)
                {
                    this.defaultDatabaseFilePaths =
                        ManagementDatabaseManager.Instance().GetDefaultDatabaseFilesPaths(CreateDatabaseSettings());
                }

                return this.defaultDatabaseFilePaths;
            }
        }

        /// <summary>
        /// Builds settings from the stored credentials and the current server and database text
        /// boxes, so the result reflects whatever those boxes hold when it is called.
        /// </summary>
        private AdministrationDatabaseSettings CreateDatabaseSettings()
        {
            AdministrationDatabaseSettings settings = new AdministrationDatabaseSettings();
            settings.Authentication = new AuthenticationSettings(username, password);
            settings.Database = textBoxDatabase.Text;
            settings.Server = textBoxServer.Text;

            return settings;
        }

        /// <summary>
        /// Fills the form and blocks in ShowDialog until the form closes, then returns the flag
        /// left by the Create or Cancel handler. The credentials and the server and database boxes
        /// must be set before DefaultDatabaseFilePaths is read, because that lookup builds its
        /// settings from them.
        /// </summary>
        public bool CreateDatabase(String server, String database, String user, String password)
        {
            this.username = user;
            this.password = password;

            textBoxServer.Text = server;
            textBoxDatabase.Text = database;

            // Both file name boxes are disabled, so these derived names are fixed; the user can
            // only change the two folder boxes.
            textBoxDatafileName.Text = database + dataFileSuffix;
            textBoxDatafilePath.Text = DefaultDatabaseFilePaths.Data;

            textBoxLogfileName.Text = database + logFileSuffix;
            textBoxLogfilePath.Text = DefaultDatabaseFilePaths.Log;

            // Closing the window with its own close control runs neither handler, so the flag
            // keeps its last value, which is false on a new form.
            ShowDialog();
            return this.databaseCreated;
        }

        /// <summary>
        /// All steps, from cleaning and combining the paths to the manager call, run in one try
        /// block so that any failure reaches the same error report.
        /// </summary>
        private void buttonCreate_Click(object sender, EventArgs e)
        {
            try
            {
                log.Info("Skapar administrationsdatabas.");
               
                // sanitize
                Regex rx = new Regex("--|'");
                // The cleaned name goes back into the text box, which CreateDatabaseSettings reads.
                textBoxDatabase.Text = rx.Replace(textBoxDatabase.Text, "");
                // Folder and file name are cleaned separately and then joined. For example, folder
                // C:\Data and name it's_Log.ldf become C:\Data\its_Log.ldf.
                string logFile = System.IO.Path.Combine(rx.Replace(textBoxLogfilePath.Text, ""), rx.Replace(textBoxLogfileName.Text, ""));
                string dataFile = System.IO.Path.Combine(rx.Replace(textBoxDatafilePath.Text, ""), rx.Replace(textBoxDatafileName.Text, ""));
                // Uses the credentials stored by CreateDatabase; the server box is passed on
                // without cleaning.
                AdministrationDatabaseSettings databaseSettings = CreateDatabaseSettings();

                AdministrationDatabaseFilesSettings databaseFilesSettings = new AdministrationDatabaseFilesSettings() { 
                    Data = dataFile, 
                    Log = logFile
                };

                // The flag below is set only if this call returns normally. If it throws, control
                // jumps to the catch block and the flag stays as it was.
                ManagementDatabaseManager.Instance().CreateAdministrationDatabase(databaseSettings, databaseFilesSettings);
                
                databaseCreated = true;
            }
            catch (Exception ex)
            {
                // The message box shows this text, the exception message and a pointer to the
                // event log.
                string txt = "Ett fel har inträffat när administrationsdatabas skulle skapas.";
                log.Error(txt , ex);
                MessageBox.Show(String.Format("{0}:\n\n{1}\n\n{2}", txt, ex.Message, "Kontrollerar eventlogen för mer detaljer."), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning without Close keeps the dialog open, so the user can change the
                // folders and try again.
                return;
            }

            // Reached only after a successful creation; closing the form ends ShowDialog inside
            // CreateDatabase.
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Cancel explicitly clears the flag so that CreateDatabase returns false.
            databaseCreated = false;
            Close();
        }

        /// <summary>
        /// Disposes the components container only when it exists and the call comes from Dispose
        /// rather than a finalizer, then lets Form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout by hand from fifteen controls: two buttons, seven labels and six text
        /// boxes. Only the data and log folder boxes stay enabled; the server, database and both
        /// file name boxes are read-only displays filled by CreateDatabase.
        /// </summary>
        private void InitializeComponents()
        {
            this.buttonCreate = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxDatafilePath = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxDatafileName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxDatabase = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxLogfilePath = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.textBoxLogfileName = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            // Layout is suspended while the controls are configured and resumed at the end, so the
            // form computes its layout once.
            this.SuspendLayout();
            // 
            // buttonCreate
            // 
            this.buttonCreate.Location = new System.Drawing.Point(383, 237);
            this.buttonCreate.Name = "buttonCreate";
            this.buttonCreate.Size = new System.Drawing.Size(75, 23);
            this.buttonCreate.TabIndex = 4;
            this.buttonCreate.Text = "&Skapa";
            this.buttonCreate.UseVisualStyleBackColor = true;
            // "&Skapa" is the Create button; the ampersand makes S its access key. It is wired to
            // the handler that performs the creation.
            this.buttonCreate.Click += new System.EventHandler(this.buttonCreate_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(464, 237);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "&Avbryt";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // "&Avbryt" is the Cancel button, with A as its access key; it closes the form with
            // the flag cleared.
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(299, 33);
            this.label1.TabIndex = 6;
            this.label1.Text = "Administrationsdatabas med följande parametrar kommer att skapas.";
            // 
            // textBoxDatafilePath
            // 
            this.textBoxDatafilePath.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.textBoxDatafilePath.Location = new System.Drawing.Point(114, 146);
            this.textBoxDatafilePath.Name = "textBoxDatafilePath";
            this.textBoxDatafilePath.Size = new System.Drawing.Size(425, 20);
            this.textBoxDatafilePath.TabIndex = 4;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(27, 149);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(85, 13);
            this.label4.TabIndex = 16;
            this.label4.Text = "Datafilsökväg";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxDatafileName
            // 
            this.textBoxDatafileName.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            // Disabled because the data file name is derived from the database name.
            this.textBoxDatafileName.Enabled = false;
            this.textBoxDatafileName.Location = new System.Drawing.Point(114, 120);
            this.textBoxDatafileName.Name = "textBoxDatafileName";
            this.textBoxDatafileName.Size = new System.Drawing.Size(425, 20);
            this.textBoxDatafileName.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(27, 123);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(74, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Datafilnamn";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxDatabase
            // 
            this.textBoxDatabase.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            // Disabled: the database name comes from the caller and is only cleaned, not edited,
            // before use.
            this.textBoxDatabase.Enabled = false;
            this.textBoxDatabase.Location = new System.Drawing.Point(114, 94);
            this.textBoxDatabase.Name = "textBoxDatabase";
            this.textBoxDatabase.Size = new System.Drawing.Size(425, 20);
            this.textBoxDatabase.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(27, 97);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(54, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "Databas";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxServer
            // 
            this.textBoxServer.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            // Disabled: the server comes from the caller.
            this.textBoxServer.Enabled = false;
            this.textBoxServer.Location = new System.Drawing.Point(114, 68);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(425, 20);
            this.textBoxServer.TabIndex = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(27, 71);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(44, 13);
            this.label5.TabIndex = 10;
            this.label5.Text = "Server";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxLogfilePath
            // 
            this.textBoxLogfilePath.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.textBoxLogfilePath.Location = new System.Drawing.Point(114, 198);
            this.textBoxLogfilePath.Name = "textBoxLogfilePath";
            this.textBoxLogfilePath.Size = new System.Drawing.Size(425, 20);
            this.textBoxLogfilePath.TabIndex = 6;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(27, 201);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(79, 13);
            this.label6.TabIndex = 20;
            this.label6.Text = "Logfilsökväg";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxLogfileName
            // 
            this.textBoxLogfileName.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            // Disabled because the log file name is derived from the database name.
            this.textBoxLogfileName.Enabled = false;
            this.textBoxLogfileName.Location = new System.Drawing.Point(114, 172);
            this.textBoxLogfileName.Name = "textBoxLogfileName";
            this.textBoxLogfileName.Size = new System.Drawing.Size(425, 20);
            this.textBoxLogfileName.TabIndex = 5;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(27, 175);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(68, 13);
            this.label7.TabIndex = 18;
            this.label7.Text = "Logfilnamn";
            this.label7.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // CreateAdminDatabase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(562, 272);
            this.Controls.Add(this.textBoxLogfilePath);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.textBoxLogfileName);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.textBoxDatafilePath);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.textBoxDatafileName);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxDatabase);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonCreate);
            this.Controls.Add(this.buttonCancel);
            // Fixed tool-window border with no minimize or maximize box. CenterParent centers the
            // form on its owner when it is opened through ShowDialog.
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CreateAdminDatabase";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Skapa administrationsdatabas";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
