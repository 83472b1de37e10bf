/*
 * Links the database, the PDF folder and the remote schedule: a timer compares the remote PDF's
 * Last-Modified time with the newest stored release, and when it is later, or nothing is stored
 * yet, downloads the PDF as the next version's file and records its release time and MD5 hash.
 * Clients are served by getVepa, which returns a stored PDF as base64 with its row, and by
 * getAllVepaInfos. Init must run first, since it opens the database and creates the timer that
 * AutoUpdate and UpdateInterval use.
 */
using System;

using System.IO;
using System.Net;
using System.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using System.Timers;
using Vepa.Server.Config;
using Vepa.Server.Database;
using Vepa.Shared;

namespace Vepa.Server
{
    static class VepaManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(VepaManager));

        static bool _autoupdate;
        static int _updateinterval;
        static Timer updateTimer;

        static IDatabase db;

        /// <summary>
        /// Turns the timer on or off; it needs the timer from Init.
        /// </summary>
        public static bool AutoUpdate
        {
            get
            {
                return _autoupdate;
            }
            set
            {
                _autoupdate = value;
                if (_autoupdate)
                    updateTimer.Enabled = true;
                else
                    updateTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Setting it turns the timer off, applies the interval in milliseconds and turns it on
        /// again, so it also starts the checks whatever AutoUpdate holds; Program's 10000 means a
        /// check every ten seconds.
        /// </summary>
        public static int UpdateInterval
        {
            get
            {
                return _updateinterval;
            }
            set
            {
                _updateinterval = value;
                updateTimer.Enabled = false;
                updateTimer.Interval = value;
                updateTimer.Enabled = true;

            }
        }

        public static void Init()
        {
            log.Info("Initializing VepaManager");

            db = new SQLite();
            db.Open();

            // The relative path Config.PDFLocation is used for both storing and reading PDFs.
            if (!Directory.Exists(ConfigManager.config.PDFLocation))
                Directory.CreateDirectory(ConfigManager.config.PDFLocation);

            updateTimer = new Timer();
            // 5000 ms holds until UpdateInterval replaces it; the timer does nothing until it is
            // enabled.
            updateTimer.Interval = 5000;
            updateTimer.Elapsed += UpdateTimerEvent;
        }


        public static VepaPDF getVepa(int version)
        {
            VepaPDF vepa = new VepaPDF();
            vepa.Info = db.getVepaInfo(version);

            // 9 is only the starting capacity; the builder grows to fit the path.
            StringBuilder vepaPath = new StringBuilder(9);
            vepaPath.Append(ConfigManager.config.PDFLocation);
            // File names are the version number, e.g. version 3 reads 3.pdf in the PDF folder.
            vepaPath.Append(version);
            vepaPath.Append(".pdf");
            try
            {


                // For version 3 with the default folder the path is PDF/3.pdf.
                if (File.Exists(vepaPath.ToString()))
                {
                    using (FileStream fs = new FileStream(vepaPath.ToString(), FileMode.Open))
                    {
                        BinaryReader br = new BinaryReader(fs);

                        // The whole file is read in one call and sent as base64 so it fits in the
                        // JSON response.
                        vepa.Data = Convert.ToBase64String(br.ReadBytes((int)fs.Length));

                        br.Close();
                        fs.Close();

                        vepa.FileAvailable = true;
                    }
                }
                else
                {
                    vepa.FileAvailable = false;
                    // Thrown only to reach the catch below, which logs it; the caller still gets
                    // the object with FileAvailable false.
                    throw new FileNotFoundException();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
            // Errors are logged, not passed on, so callers always receive an object, with Info
            // null when the version has no row.
            return vepa;
        }

        public static VepaInfo[] getAllVepaInfos()
        {
            return db.getAllVepaInfos();
        }

        public static void updateVepa()
        {
            log.Info("Downloading new Vepa");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigManager.config.ServerUri);
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            Stream contentStream = response.GetResponseStream();

            // The PDF's Last-Modified response header, in RFC1123 format, is the release time; a
            // missing header throws.
            DateTime parsedDateTime = DateTime.ParseExact(response.Headers["Last-Modified"], "r", System.Globalization.CultureInfo.InvariantCulture);
            log.Debug(parsedDateTime.GetDateTimeFormats('r', System.Globalization.CultureInfo.InvariantCulture)[0]);

            int chunkSize = 1024;
            byte[] data = new byte[chunkSize];
            int size = 0;

            // The file id is the version this download gets, so a file left by a failed download
            // is overwritten by the next one.
            VepaInfo lastInfo = db.getLatestVepaInfo();
            // With version 4 as the newest row the download goes to 5.pdf; an empty table gives
            // 0.pdf.
            int fileid = lastInfo != null ? lastInfo.Version + 1 : 0;
            StringBuilder vepaPath = new StringBuilder(9);
            vepaPath.Append(ConfigManager.config.PDFLocation);
            vepaPath.Append(fileid);
            vepaPath.Append(".pdf");

            using FileStream stream = File.Create(vepaPath.ToString());

            // Copies the body in chunks of up to 1024 bytes until Read returns 0 at the end of the
            // stream.
            while ((size = contentStream.Read(data, 0, chunkSize)) != 0)
            {
                stream.Write(data, 0, size);
            }
            stream.Close();



            //VepaInfo Erstellen
            VepaInfo info = new VepaInfo();
            // The first download gets version 0, the same as its file id.
            if (lastInfo != null)
                info.Version = lastInfo.Version + 1;
            else
                info.Version = 0;
            info.ReleaseDateTime = parsedDateTime;

            using FileStream fs = File.OpenRead(vepaPath.ToString());
            // Hashes the file as written to disk, reopened from its start.
            MD5 md5 = new MD5CryptoServiceProvider();
            // The digest is stored as lowercase hex, so no byte of it is lost.
            info.PdfHash = Convert.ToHexStringLower(md5.ComputeHash(fs));
            fs.Close();

            // The row is written only after the file is complete, so a download that throws
            // earlier leaves no row.
            db.createVepaInfo(info);
        }

        /// <summary>
        /// Requests the schedule URL only for its Last-Modified header, without reading the body; a
        /// missing or malformed header throws to the caller.
        /// </summary>
        static DateTime CurrentVepaDateTime()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigManager.config.ServerUri);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            DateTime parsedDateTime = DateTime.ParseExact(response.Headers["Last-Modified"], "r", System.Globalization.CultureInfo.InvariantCulture);
            response.Close();
            response.Dispose();

            return parsedDateTime;
        }

        // Ticks that overlap a long download wait for it, so that each version is stored once.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void UpdateTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Read again on each tick, so a version stored by the previous tick is seen.
            VepaInfo lastinfo = db.getLatestVepaInfo();
            // With rows stored, the remote time is fetched and compared first; an empty table
            // downloads at once.
            if (lastinfo != null)
            {
                log.Info("Checking for new Vepa.");
                // Downloads when the PDF's Last-Modified is later than the stored release.
                if (lastinfo.ReleaseDateTime.Ticks < CurrentVepaDateTime().Ticks)
                {
                    updateVepa();
                }
            }
            else
            {
                updateVepa();
            }
        }
    }
}
