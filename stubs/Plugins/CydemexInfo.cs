// Stand-in for the CydemexInfo plug-in that the host hands to Plugin.UI.Alias: reads the versions
// recorded in a Cydemex database's version table, "dbversion" with the column "version"
// (text such as "7.1.0").
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Cydemex.CydemexPS.Server.DbCore;
using PluginInterface;

namespace Plugin.CydemexInfo
{
    public class CydemexInfo : PluginBase
    {
        public override string Name
        {
            get { return "CydemexInfo"; }
        }

        public override string Description
        {
            get { return "Information om Cydemex-databaser."; }
        }

        public override string Author
        {
            get { return "Stand-in"; }
        }

        public override void Initialize()
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// The database's versions, newest first.
        /// </summary>
        public List<Version> ReadCydemexDBVersion(DbCoreConnection connection)
        {
            DataTable table = new DataTable();
            connection.Fill("select version from dbversion", table);
            return table.Rows.Cast<DataRow>()
                .Select(row => new Version(row["version"].ToString()))
                .OrderByDescending(v => v)
                .ToList();
        }
    }
}
