namespace BrimeRel.Models
{
    /// <summary>What the APP knows of the phone, itself and the server's answer to its install check (App.appParam).</summary>
    public class AppParam
    {
        public enum UpgradeState
        {
            NOT_CHECKED,
            YES,
            NO
        }

        public string GUID { get; set; }
        public string Manufacturer { get; set; }
        public string OS { get; set; }
        public string Model { get; set; }
        public string Height { get; set; }
        public string Width { get; set; }
        public double Density { get; set; }
        public string AppVersion { get; set; }
        public string Langue { get; set; }
        /// <summary>The console's firmware version, "" when not known.</summary>
        public string Firmware { get; set; } = "";
        public bool IsAppChecked { get; set; }
        public UpgradeState IsUpdateRequired { get; set; }
        public int LogLevel { get; set; }
        public string SAVPhone { get; set; }
        public string ShopUrl { get; set; }
        public string UserGuideUrl { get; set; }
    }
}
