/*
 * Keeps a per-user list of favourite SQL servers in FavoriteServers.xml under the roaming
 * application data folder, with passwords encrypted through EncryptionHelper. The loaded
 * XmlDocument, its servers root and the file path are static and shared by all calls. GetFavorites
 * fills them in. AddServer and RemoveServer call GetFavorites first when nothing is loaded, then
 * edit the document and save it back to the file.
 */
using System;
using System.Collections.Generic;
using Cydemex.CydemexPS.Server.Common;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace Plugin.UI.Alias
{
    public class FavoriteServers
    {
        static XmlDocument xdoc;
        static XmlNode servers;

        static string favoriteServerFile;

        /// <summary>
        /// Rebuilds the path, creates the folder and an empty file if needed, then reads every
        /// server element. Errors are swallowed, so the list holds whatever was read before the
        /// failure: a missing user attribute on the third entry returns the first two servers.
        /// </summary>
        public static List<ExtendedSqlServer> GetFavorites()
        {
            List<ExtendedSqlServer> returnValue = new List<ExtendedSqlServer>();

            try
            {
                favoriteServerFile = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                favoriteServerFile = Path.Combine(favoriteServerFile, "Cydemex\\CydemexPS\\Systemhantering\\");

                if (!Directory.Exists(favoriteServerFile))
                    Directory.CreateDirectory(favoriteServerFile);

                favoriteServerFile = Path.Combine(favoriteServerFile, "FavoriteServers.xml");

                EncryptionHelper encHelp = EncryptionHelper.GetEncryptionHelper();

                if (File.Exists(favoriteServerFile))
                    LoadXmlDocument(favoriteServerFile);
                else
                    CreateFavoriteFile(favoriteServerFile);


                if (servers != null)
                {
                    XmlNodeList nodes = servers.SelectNodes("server");
                    ExtendedSqlServer server;

                    foreach (XmlNode serverNode in nodes)
                    {
                        server = new ExtendedSqlServer();

                        server.ServerName = serverNode.Attributes["name"].Value;
                        server.Username = serverNode.Attributes["user"].Value;
                        // Stored passwords are encrypted; only the in-memory object holds plain
                        // text.
                        server.Password = encHelp.DeCrypt(serverNode.Attributes["password"].Value);

                        returnValue.Add(server);
                    }
                }
            }
            catch // Filen kunde inte öppnas.
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Updates only the first existing entry with the same name; otherwise it appends a new
        /// element. The whole document is saved after each call. If loading left servers null, the
        /// query below throws.
        /// </summary>
        public static void AddServer(ExtendedSqlServer server)
        {
            if (servers == null)
                GetFavorites();

            // XPathLiteral quotes the name, so a name containing an apostrophe still forms a valid
            // query.
            XmlNodeList nodes = servers.SelectNodes("//server[@name=" + XPathLiteral(server.ServerName) + "]");

            EncryptionHelper encHelp = EncryptionHelper.GetEncryptionHelper();

            XmlNode ourNode;
            if (nodes.Count == 0)
            {
                ourNode = xdoc.CreateNode(XmlNodeType.Element, "server", null);

                XmlAttribute name = xdoc.CreateAttribute("name");
                XmlAttribute user = xdoc.CreateAttribute("user");
                XmlAttribute password = xdoc.CreateAttribute("password");

                name.Value = server.ServerName;
                user.Value = server.Username;
                password.Value = encHelp.EnCrypt(server.Password);

                ourNode.Attributes.Append(name);
                ourNode.Attributes.Append(user);
                ourNode.Attributes.Append(password);

                servers.AppendChild(ourNode);
            }
            else
            {
                ourNode = nodes[0];

                ourNode.Attributes["name"].Value = server.ServerName;
                ourNode.Attributes["user"].Value = server.Username;
                ourNode.Attributes["password"].Value = encHelp.EnCrypt(server.Password);
            }

            xdoc.Save(favoriteServerFile);
        }

        /// <summary>
        /// The value as an XPath string literal, also when it holds apostrophes.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // A value without apostrophes is wrapped in single quotes, so srv1 becomes 'srv1'.
            // With apostrophes, O'Neil becomes concat('O', "'", 'Neil').
            if (!value.Contains("'"))
                return "'" + value + "'";
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        private static void LoadXmlDocument(String filename)
        {
            xdoc = new XmlDocument();
            // Without a resolver, any external DTDs or entities the file references are not
            // fetched.
            xdoc.XmlResolver = null;
            // Opened with shared read and write access so the file can still be saved by others
            // while it is read.
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                xdoc.Load(stream);

            // The root element must be named servers; otherwise this is null and GetFavorites
            // returns an empty list.
            servers = xdoc.SelectSingleNode("servers");
        }

        /// <summary>
        /// Public, so it can be called on its own, which is why it checks the directory itself. It
        /// replaces the shared document with one that holds only the XML declaration and an empty
        /// servers root.
        /// </summary>
        public static void CreateFavoriteFile(String filename) 
        {
            string fileDir = Path.GetDirectoryName(filename);

            if (!Directory.Exists(fileDir))
                Directory.CreateDirectory(fileDir);

            xdoc = new XmlDocument();
            XmlDeclaration d = xdoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xdoc.AppendChild(d);

            servers = xdoc.CreateNode(XmlNodeType.Element, "servers", null);
            xdoc.AppendChild(servers);

            xdoc.Save(filename);
        }

        /// <summary>
        /// Removes every element with a matching name, and saves the file even when nothing
        /// matched.
        /// </summary>
        internal static void RemoveServer(ExtendedSqlServer server)
        {
            if (servers == null)
                GetFavorites();

            XmlNodeList nodes = servers.SelectNodes("//server[@name=" + XPathLiteral(server.ServerName) + "]");

            if (nodes.Count > 0)
            {
                foreach (XmlNode ourNode in nodes)
                {
                    servers.RemoveChild(ourNode);
                }
            }

            xdoc.Save(favoriteServerFile);
        }
    }
}
