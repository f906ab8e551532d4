/*
 * Reads a BDE alias configuration file, whose path comes from the registry, into a flat ordered
 * list of key/value pairs and looks up values for a named alias in that list. The file is cut into
 * blocks at NUL+ETX, and each block is cut into key and value at NUL+EOT. BDEFile caches the
 * parsed list in a static field on first use, and ReadKeyValue and its two wrappers read through
 * it.
 */
namespace Plugin.UI.Alias
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /*
     * BDE Alias konfigurationsfil är format BLOB med avgränsande flaggor (använd hex):
     * SOH: 0x01
     * STX: 0x02
     * EOT: 0x04
     * CODE 0: \0
     * ETX: 0x03
     * SP:  ' '
     * TAB: '\t'
     * NL:  '\n'
     * CR:  '\r'
     * 
     * Sökvägen till konfigfilen läses från registret:
     * CONFIGFILE01 i HKLM\SOFTWARE\Borland\Database Engine
     * 
     * Sökning sker för det alias som sökes.
     * 
     */

    public class BDEConfigReader
    {
        /// <summary>
        /// Cache behind BDEFile; null means not loaded yet.
        /// </summary>
        private static List<KeyValuePair<string, string>> bdeAliases = null;

        public static List<KeyValuePair<string, string>> GetBDEConfigFile()
        {
            // Reads the file at the registry path on every call; only BDEFile caches the result.
            return GetBDEConfigFile(GetBDEConfigFilePath());
        }

        public static string GetBDEConfigFilePath()
        {
            try
            {
                // A missing CONFIGFILE01 value gives the default path. A missing subkey makes
                // OpenSubKey return null and the next call throw, which is rethrown below with a
                // message naming the config file.
                return
                (string)
                Registry.LocalMachine
                .OpenSubKey("SOFTWARE")
                .OpenSubKey("Borland")
                .OpenSubKey("Database Engine")
                .GetValue(
                    "CONFIGFILE01", 
                    @"C:\Program Files\Common Files\Borland Shared\BDE\idapi32.cfg"
                );
            }
            catch (Exception ex)
            {
                throw new Exception("Kunde inte hitta BDE alias konfiguration (idapi32.cfg)", ex);
            }
        }

        public static List<KeyValuePair<string, string>> GetBDEConfigFile(string fileName)
        {
            List<KeyValuePair<string, string>> bdeAliases =
                new List<KeyValuePair<string, string>>();
            char[] splitKeys = new char[] { '\u0003', '\u0004', '\0', '\u0001', '\u0002', ' ', '\t', '\n', '\r' };
            string bdeTag = "\0\u0004";  //  NUL + EOT
            string bdeSeparator = "\0\u0003";   //  NUL + ETX

            // Reads the file as code page 1252 and trims the control and whitespace characters at
            // both ends.
            string bdeAliasFile = File.ReadAllText(fileName, Encoding.GetEncoding(1252)).Trim(splitKeys);
            // A count equal to the length sets no practical limit, and empty pieces are dropped.
            string[] blocks = bdeAliasFile.Split(new string[] { bdeSeparator }, bdeAliasFile.Length, StringSplitOptions.RemoveEmptyEntries);
            foreach (string b in blocks)
            {
                string block = b.Trim(splitKeys);
                string[] block_keyvalues =
                    block.Split(new string[] { bdeTag }, block.Length, StringSplitOptions.RemoveEmptyEntries);
                // A block of only control and whitespace characters holds no entry.
                if (block_keyvalues.Length == 0)
                    continue;
                KeyValuePair<string, string> blockPair;
                if (block_keyvalues.Length > 1)
                    blockPair = new KeyValuePair<string, string>(block_keyvalues[0].Trim(splitKeys), block_keyvalues[1].Trim(splitKeys));
                else
                    blockPair = new KeyValuePair<string, string>(block_keyvalues[0].Trim(splitKeys), null);

                bdeAliases.Add(blockPair);
            }
            return bdeAliases;
        }

        public static List<KeyValuePair<string, string>> BDEFile
        {
            get 
            {
                // Loaded once; assigning null through the setter makes the next read load the file
                // again.
                if (bdeAliases == null)
                {
                    bdeAliases = GetBDEConfigFile();
                }
                return bdeAliases;
            }
            set { bdeAliases = value; }
        }

        /// <summary>
        /// Walks the list in file order. Once an entry whose key equals aliasName has been passed,
        /// the first entry from there on whose key equals key is returned. For example, [("MYDB",
        /// null), ("SERVER NAME", "srv")] gives "srv" for ("MYDB", "SERVER NAME"). Matching is
        /// case-sensitive and is not limited to that alias's own entries.
        /// </summary>
        public static string ReadKeyValue(string aliasName, string key)
        {
            bool aliasNameHit = false;
            for (int i = 0; i < BDEFile.Count; i++)
            {
                KeyValuePair<string, string> alias = BDEFile[i];
                if (alias.Key.Equals(aliasName))
                    aliasNameHit = true;
                if (aliasNameHit && alias.Key.Equals(key))
                {
                    return alias.Value;
                }
            }
            // Returns an empty string when the alias name or the key is not found.
            return string.Empty;
        }

        public static string ReadDatabaseName(string aliasName)
        {
            return ReadKeyValue(aliasName, "DATABASE NAME");
        }

        public static string ReadServerName(string aliasName)
        {
            return ReadKeyValue(aliasName, "SERVER NAME");
        }
    }
}
