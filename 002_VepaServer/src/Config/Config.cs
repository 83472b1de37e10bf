using System;

namespace Vepa.Server.Config
{
    /// <summary>
    /// Holds default settings; the listener and VepaManager use their own literals for port and
    /// URL, not these fields.
    /// </summary>
    public class Config
    {
        public int TCPListenPort = 7879;
        public string PDFLocation = "PDF/";
        public Uri ServerUri = new Uri("https://schedule.example/vertretung/vertretung.pdf");
    }

    public static class ConfigManager
    {
        public static Config config = new Config();
    }
}
