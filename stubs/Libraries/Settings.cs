// Stand-in for the settings classes of the CydemexPS server libraries: what the plug-ins read and
// edit in a PropertyGrid, serializable so that they travel by value over .NET Remoting and are
// kept in the configuration store's XML document.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Cydemex.CydemexPS.Server.Configuration.CydemexPSWebbSettings;
using Cydemex.CydemexPS.Server.Configuration.Utilities;

namespace Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings
{
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class AuthenticationSettings
    {
        public AuthenticationSettings()
        {
        }

        public AuthenticationSettings(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; set; }

        [PasswordPropertyText(true)]
        public string Password { get; set; }

        public override string ToString()
        {
            return User;
        }
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class AdministrationDatabaseSettings
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public AuthenticationSettings Authentication { get; set; } = new AuthenticationSettings();

        public override string ToString()
        {
            return Server + "." + Database;
        }
    }

    [Serializable]
    public class AdministrationDatabaseFilesSettings
    {
        public string Data { get; set; }
        public string Log { get; set; }
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.CydemexPSWebbSettings
{
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CaptchaSetting
    {
        public bool UseCaptcha { get; set; }
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CaptchaSettings
    {
        public CaptchaSetting Alias { get; set; } = new CaptchaSetting();
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class PasswordRequestSettings
    {
        public bool AllowPasswordRequest { get; set; }
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CydemexPSWebbMainSettings
    {
        public CaptchaSettings CaptchaSettings { get; set; } = new CaptchaSettings();
        public PasswordRequestSettings PasswordRequestSettings { get; set; } = new PasswordRequestSettings();
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class CydemexPSWebbAliasSettings
    {
        public CaptchaSetting AliasCaptchaSetting { get; set; } = new CaptchaSetting();
        public PasswordRequestSettings PasswordRequestSettings { get; set; } = new PasswordRequestSettings();
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections
{
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class UserSettings
    {
        public Guid Guid { get; set; } = Guid.NewGuid();
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SchedulerSettings
    {
        public bool RunScheduler { get; set; }
        public List<string> SchedulerTaskSettings { get; set; } = new List<string>();
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TidterminalSettings
    {
        public AuthenticationSettings Authentication { get; set; } = new AuthenticationSettings();
    }

    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RecruitSettings
    {
        public AuthenticationSettings Authentication { get; set; } = new AuthenticationSettings();
        public int SmtpMaximumDailyAmountOfMail { get; set; }
        public string SmtpAccountInformationBody { get; set; }
        public string SmtpAccountInformationFrom { get; set; }
        public string SmtpAccountInformationSubject { get; set; }
        public string SmtpThanxForYourApplicationFrom { get; set; }
        public string SmtpThanxForYourApplicationSubject { get; set; }
    }

    /// <summary>
    /// One alias: a customer's connection to a Cydemex database and the web settings that go
    /// with it.
    /// </summary>
    [Serializable]
    public class ConnectionSettings : IComparable<ConnectionSettings>
    {
        [ReadOnly(true)]
        public Guid Guid { get; set; } = Guid.NewGuid();

        [Browsable(false)]
        public Guid ParentGuid { get; set; }

        public string Name { get; set; } = "";
        public string Server { get; set; } = "";
        public string Database { get; set; } = "";
        public AuthenticationSettings Authentication { get; set; } = new AuthenticationSettings();
        public string HostHeader { get; set; } = "";
        public List<UserSettings> Users { get; set; } = new List<UserSettings>();
        public SchedulerSettings SchedulerSettings { get; set; } = new SchedulerSettings();
        public CydemexPSWebbAliasSettings CydemexPSWebbAliasSettings { get; set; } = new CydemexPSWebbAliasSettings();
        public RecruitSettings RecruitSettings { get; set; } = new RecruitSettings();
        public TidterminalSettings TidterminalSettings { get; set; } = new TidterminalSettings();

        [DisplayName("Kringgå IE-bugg.")]
        public bool CircumventIEBug { get; set; }

        public ConnectionSettings Clone()
        {
            return SerializeUtilities.Copy(this);
        }

        public int CompareTo(ConnectionSettings other)
        {
            return string.Compare(Name, other.Name, StringComparison.CurrentCulture);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    [Serializable]
    public class CustomerSettings
    {
        [ReadOnly(true)]
        public Guid Guid { get; set; } = Guid.NewGuid();

        public string CustomerName { get; set; } = "";

        [Browsable(false)]
        public List<ConnectionSettings> Connections { get; set; } = new List<ConnectionSettings>();

        public SchedulerSettings SchedulerSettings { get; set; } = new SchedulerSettings();

        public CustomerSettings Clone()
        {
            return SerializeUtilities.Copy(this);
        }
    }

    [Serializable]
    public class CustomerSettingsInfo : IComparable
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }

        public int CompareTo(object obj)
        {
            return string.Compare(Name, ((CustomerSettingsInfo)obj).Name, StringComparison.CurrentCulture);
        }
    }

    /// <summary>
    /// The settings that all customers share.
    /// </summary>
    [Serializable]
    public class ManagementSettings
    {
        public CydemexPSWebbMainSettings CydemexPSWebbMainSettings { get; set; } = new CydemexPSWebbMainSettings();
        public AdministrationDatabaseSettings AdministrationDatabaseSettings { get; set; } = new AdministrationDatabaseSettings();

        public object Clone()
        {
            return SerializeUtilities.Copy(this);
        }
    }
}
