using System;

namespace Vepa.Server.Config
{
    /// <summary>
    /// Holds the settings that the listener and VepaManager read, with their defaults.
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
