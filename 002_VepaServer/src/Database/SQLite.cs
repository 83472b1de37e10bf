/*
 * Keeps one VepaInfo row per version in the SQLite file db.sqlite in the working directory, with
 * the release time as invariant-culture text and the PDF hash beside it. Open must run first: it
 * opens the single connection that every other method builds its commands on, and creates the
 * Vepas table if it is absent. Each method puts a fresh command in the shared cmd field and
 * disposes it when its using block ends. getVepaInfo and getLatestVepaInfo return null when no row
 * matches, and getAllVepaInfos returns an empty array for an empty table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;

using Vepa.Shared;




namespace Vepa.Server.Database
{
    public class SQLite:IDatabase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SQLite));

        /// <summary>
        /// Opened by Open and used by every query; Close closes and disposes it.
        /// </summary>
        SQLiteConnection con;
        SQLiteCommand cmd;
        /// <summary>
        /// Used both to write release times and to parse them back, so stored text reads the same
        /// on any machine culture.
        /// </summary>
        CultureInfo provider = CultureInfo.InvariantCulture;

        

        
        public SQLite()
        {
            
        }

        public void Open()
        {
            var databaseFile = "db.sqlite";
            con = new SQLiteConnection();
            con.ConnectionString = "Data Source=" + databaseFile;
            con.Open();

            // IF NOT EXISTS lets Open run again on an existing file without touching its rows.
            using (cmd = new SQLiteCommand(con))
            {
                //Create table
                cmd.CommandText = String.Format("CREATE TABLE IF NOT EXISTS Vepas (id integer primary key, version INTERGER NOT NULL, release DATETIME, hash TEXT);");
                cmd.ExecuteNonQuery();



                log.Info("Created table \"Vepa\"");
            }

        }

        public void Close()
        {
            con.Close();
            con.Dispose();
        }

        public void createVepaInfo(VepaInfo vepa)
        {
            using (cmd = new SQLiteCommand(con))
            {
                //update version
                cmd.CommandText = "INSERT INTO Vepas (version, release, hash) VALUES(@version, @release, @hash)";
                // The id column is filled by SQLite as the row key; lookups go by version.
                cmd.Parameters.AddWithValue("@version", vepa.Version);
                // Stored as text in the invariant culture, the one the readers parse it with.
                cmd.Parameters.AddWithValue("@release", vepa.ReleaseDateTime.ToString(provider));
                cmd.Parameters.AddWithValue("@hash", vepa.PdfHash);
                cmd.ExecuteNonQuery();
            }
            log.Info("Created new Vepa entry (Version: " + vepa.Version + ")");
        }

        public VepaInfo getVepaInfo(int version)
        {
            VepaInfo vepa = new VepaInfo();
            using (cmd = new SQLiteCommand(con))
            {
                cmd.CommandText = "SELECT version, release, hash FROM Vepas WHERE(version=@version)";
                cmd.Parameters.AddWithValue("@version", version);
                using SQLiteDataReader r = cmd.ExecuteReader();
                // Read moves to the first row if there is one; HasRows then tells whether the
                // version matched, so an unknown version yields null rather than an exception. If
                // several rows share a version, only the first one read is used.
                r.Read();
                if (r.HasRows)
                {
                    vepa.Version = r.GetInt32(0);
                    // The stored text is UTC and is read back as UTC.
                    vepa.ReleaseDateTime = DateTime.Parse(r.GetString(1), provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    // The as cast gives null for a NULL hash column instead of throwing.
                    vepa.PdfHash = r.GetValue(2) as string;
                }
                else
                {
                    vepa = null;
                }

                r.Close();
                r.Dispose();
            }

            return vepa;
        }

        public VepaInfo[] getAllVepaInfos()
        {
            List<VepaInfo> vepas = new List<VepaInfo>();
            using (cmd = new SQLiteCommand(con))
            {
                cmd.CommandText = String.Format("SELECT version, release, hash FROM Vepas");
                using SQLiteDataReader r = cmd.ExecuteReader();
                // Each row read becomes one VepaInfo, in the order SQLite returns them; no rows
                // leave the list empty.
                while (r.Read())
                {
                    VepaInfo vepa = new VepaInfo();
                    vepa.Version = r.GetInt32(0);
                    vepa.ReleaseDateTime = DateTime.Parse(r.GetString(1), provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    vepa.PdfHash = r.GetValue(2) as string;
                    vepas.Add(vepa);
                }

                r.Close();
                r.Dispose();
            }
            return vepas.ToArray();
        }

        public VepaInfo getLatestVepaInfo()
        {
            VepaInfo vepa = new VepaInfo();
            using (cmd = new SQLiteCommand(con))
            {
                // Sorting by version descending makes LIMIT 1 the newest row: with versions 0, 1
                // and 2 stored, version 2 is returned.
                cmd.CommandText = String.Format("SELECT version, release, hash FROM Vepas ORDER BY version DESC LIMIT 1");
                using SQLiteDataReader r = cmd.ExecuteReader();
                r.Read();
                // An empty table leaves HasRows false, which VepaManager reads as no download yet.
                if (r.HasRows)
                {
                    vepa.Version = r.GetInt32(0);
                    vepa.ReleaseDateTime = DateTime.Parse(r.GetString(1), provider, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    vepa.PdfHash = r.GetValue(2) as string;
                }
                else
                {
                    vepa = null;
                }

                r.Close();
                r.Dispose();
            }

            return vepa;
        }
    }
}
