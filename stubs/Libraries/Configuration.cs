// Stand-in for the CydemexPS configuration: the store of customers and aliases (the local
// configuration database) and the managers that hand it out. The store keeps one XML document:
// in the file named by appSetting ConfigurationFile (default under ApplicationData
// Cydemex/CydemexPS/Configuration.xml), or, once the local file names an administration
// database, in that database's table "configuration" (id, document).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.CydemexPS.Server.DbCore;

namespace Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections
{
    public interface ICydemexServerConnectionManager
    {
        CustomerSettingsInfo[] EnumerateCustomerInfos();
        bool HasConfigurationChanged();
    }

    public interface ICydemexServerConnectionCrudOperations
    {
        ManagementSettings ReadManagement();
        void UpdateManagement(ManagementSettings management);
        CustomerSettings CreateCustomer();
        CustomerSettings ReadCustomer(Guid guid);
        void AddCustomer(CustomerSettings customer);
        void UpdateCustomer(CustomerSettings customer);
        void DeleteCustomer(Guid guid);
        ConnectionSettings CreateConnection(Guid customerGuid);
        void AddConnection(ConnectionSettings connection, Guid customerGuid);
        void UpdateConnection(ConnectionSettings connection);
        void DeleteConnection(Guid guid);
        void Save();
    }

    [Serializable]
    [XmlRoot("Configuration")]
    public class ConfigurationDocument
    {
        public ManagementSettings Management { get; set; } = new ManagementSettings();
        public List<CustomerSettings> Customers { get; set; } = new List<CustomerSettings>();
    }

    public class ConfigurationStore : MarshalByRefObject, ICydemexServerConnectionManager, ICydemexServerConnectionCrudOperations
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationDocument));
        private readonly string fileName;
        private ConfigurationDocument document;
        private string storedText;

        public ConfigurationStore(string fileName)
        {
            this.fileName = fileName;
            Reload();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Reads the stored document again; changes not saved are dropped.
        /// </summary>
        public void Reload()
        {
            storedText = ReadStored();
            document = storedText == null ? new ConfigurationDocument() : Parse(storedText);
        }

        #region Storage

        internal static ConfigurationDocument Parse(string text)
        {
            using (StringReader reader = new StringReader(text))
                return (ConfigurationDocument)serializer.Deserialize(reader);
        }

        internal static string Format(ConfigurationDocument document)
        {
            using (StringWriter writer = new StringWriter())
            {
                using (XmlWriter xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                    serializer.Serialize(xml, document);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The document in the local file, or null when there is none.
        /// </summary>
        internal ConfigurationDocument ReadLocalDocument()
        {
            return File.Exists(fileName) ? Parse(File.ReadAllText(fileName)) : null;
        }

        internal void WriteLocalDocument(ConfigurationDocument local)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            File.WriteAllText(fileName, Format(local));
        }

        /// <summary>
        /// The administration database the local file names, or null when none is in use.
        /// </summary>
        internal AdministrationDatabaseSettings AdministrationDatabase
        {
            get
            {
                ConfigurationDocument local = ReadLocalDocument();
                if (local == null || string.IsNullOrEmpty(local.Management.AdministrationDatabaseSettings.Database))
                    return null;
                return local.Management.AdministrationDatabaseSettings;
            }
        }

        internal static DbCoreConnection Connect(AdministrationDatabaseSettings settings, string database)
        {
            return new DbCoreConnection(settings.Server, database, settings.Authentication.User, settings.Authentication.Password);
        }

        private string ReadStored()
        {
            AdministrationDatabaseSettings database = AdministrationDatabase;
            if (database == null)
                return File.Exists(fileName) ? File.ReadAllText(fileName) : null;
            using (DbCoreConnection connection = Connect(database, database.Database))
                return (string)connection.Execute("select document from configuration where id = 1");
        }

        private void WriteStored(string text)
        {
            AdministrationDatabaseSettings database = AdministrationDatabase;
            if (database == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                File.WriteAllText(fileName, text);
            }
            else
            {
                using (DbCoreConnection connection = Connect(database, database.Database))
                    connection.Execute("update configuration set document = @p0 where id = 1", text);
            }
            storedText = text;
        }

        #endregion

        #region ICydemexServerConnectionManager

        public CustomerSettingsInfo[] EnumerateCustomerInfos()
        {
            return document.Customers
                .Select(c => new CustomerSettingsInfo { Guid = c.Guid, Name = c.CustomerName })
                .ToArray();
        }

        public bool HasConfigurationChanged()
        {
            return ReadStored() != storedText;
        }

        #endregion

        #region ICydemexServerConnectionCrudOperations

        private CustomerSettings FindCustomer(Guid guid)
        {
            CustomerSettings customer = document.Customers.FirstOrDefault(c => c.Guid == guid);
            if (customer == null)
                throw new ArgumentException("Kunden " + guid + " finns inte.");
            return customer;
        }

        private CustomerSettings FindCustomerOfConnection(Guid guid)
        {
            CustomerSettings customer = document.Customers.FirstOrDefault(c => c.Connections.Any(cs => cs.Guid == guid));
            if (customer == null)
                throw new ArgumentException("Aliaset " + guid + " finns inte.");
            return customer;
        }

        public ManagementSettings ReadManagement()
        {
            return (ManagementSettings)document.Management.Clone();
        }

        public void UpdateManagement(ManagementSettings management)
        {
            document.Management = (ManagementSettings)management.Clone();
        }

        public CustomerSettings CreateCustomer()
        {
            return new CustomerSettings();
        }

        public CustomerSettings ReadCustomer(Guid guid)
        {
            return FindCustomer(guid).Clone();
        }

        public void AddCustomer(CustomerSettings customer)
        {
            document.Customers.Add(customer.Clone());
        }

        public void UpdateCustomer(CustomerSettings customer)
        {
            CustomerSettings stored = FindCustomer(customer.Guid);
            CustomerSettings updated = customer.Clone();
            // The connections are kept apart from the customer's own settings.
            updated.Connections = stored.Connections;
            document.Customers[document.Customers.IndexOf(stored)] = updated;
        }

        public void DeleteCustomer(Guid guid)
        {
            document.Customers.Remove(FindCustomer(guid));
        }

        public ConnectionSettings CreateConnection(Guid customerGuid)
        {
            return new ConnectionSettings { ParentGuid = customerGuid };
        }

        public void AddConnection(ConnectionSettings connection, Guid customerGuid)
        {
            ConnectionSettings added = connection.Clone();
            added.ParentGuid = customerGuid;
            FindCustomer(customerGuid).Connections.Add(added);
        }

        public void UpdateConnection(ConnectionSettings connection)
        {
            List<ConnectionSettings> connections = FindCustomerOfConnection(connection.Guid).Connections;
            connections[connections.FindIndex(cs => cs.Guid == connection.Guid)] = connection.Clone();
        }

        public void DeleteConnection(Guid guid)
        {
            FindCustomerOfConnection(guid).Connections.RemoveAll(cs => cs.Guid == guid);
        }

        public void Save()
        {
            WriteStored(Format(document));
        }

        #endregion
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings
{
    using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;

    /// <summary>
    /// Hands out the configuration store, in the process or, through ServiceConnector, from the
    /// service.
    /// </summary>
    public class ConfigurationManager : MarshalByRefObject
    {
        private static ConfigurationManager instance;
        private static string configurationFile;
        private ConfigurationStore store;

        /// <summary>
        /// The file of the local configuration: set by the program, else appSetting
        /// ConfigurationFile, else Cydemex/CydemexPS/Configuration.xml under ApplicationData.
        /// </summary>
        public static string ConfigurationFile
        {
            get
            {
                return configurationFile
                    ?? System.Configuration.ConfigurationManager.AppSettings["ConfigurationFile"]
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cydemex", "CydemexPS", "Configuration.xml");
            }
            set { configurationFile = value; }
        }

        public static ConfigurationManager GetConfigurationManager()
        {
            if (instance == null)
                instance = new ConfigurationManager();
            return instance;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public bool IsAlive()
        {
            return true;
        }

        public ConfigurationStore Store
        {
            get
            {
                if (store == null)
                    store = new ConfigurationStore(ConfigurationFile);
                return store;
            }
        }
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.Management
{
    using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;

    /// <summary>
    /// The administration database of the local configuration. PostgreSQL places its own files:
    /// the data and log file names are not used, and the data folder is the server's.
    /// </summary>
    public class ManagementDatabaseManager
    {
        private static readonly ManagementDatabaseManager instance = new ManagementDatabaseManager();

        public static ManagementDatabaseManager Instance()
        {
            return instance;
        }

        private static ConfigurationStore Store
        {
            get { return ConfigurationManager.GetConfigurationManager().Store; }
        }

        public bool UseAdministrationDatabase
        {
            get { return Store.AdministrationDatabase != null; }
        }

        public ManagementSettings ManagementSettings
        {
            get
            {
                ConfigurationDocument local = Store.ReadLocalDocument();
                return local == null ? new ManagementSettings() : local.Management;
            }
        }

        public AdministrationDatabaseFilesSettings GetDefaultDatabaseFilesPaths(AdministrationDatabaseSettings settings)
        {
            using (DbCoreConnection connection = ConfigurationStore.Connect(settings, "postgres"))
            {
                string folder = (string)connection.Execute("select current_setting('data_directory')");
                return new AdministrationDatabaseFilesSettings { Data = folder, Log = folder };
            }
        }

        /// <summary>
        /// Creates the database with the current configuration in it; from then on the local
        /// file names it and the configuration is kept there.
        /// </summary>
        public void CreateAdministrationDatabase(AdministrationDatabaseSettings settings, AdministrationDatabaseFilesSettings files)
        {
            ConfigurationStore store = Store;
            ConfigurationDocument document = store.ReadLocalDocument() ?? new ConfigurationDocument();
            document.Management.AdministrationDatabaseSettings = settings;
            using (DbCoreConnection connection = ConfigurationStore.Connect(settings, "postgres"))
                connection.Execute("create database \"" + settings.Database.Replace("\"", "\"\"") + "\"");
            using (DbCoreConnection connection = ConfigurationStore.Connect(settings, settings.Database))
            {
                connection.Execute("create table configuration (id integer primary key, document text not null)");
                connection.Execute("insert into configuration (id, document) values (1, @p0)", ConfigurationStore.Format(document));
            }
            store.WriteLocalDocument(document);
            store.Reload();
        }
    }
}
