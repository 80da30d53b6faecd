namespace TordaNia.Core.Vpn
{
    // An application entry: display name, process name and executable path.
    internal sealed class InstalledApp
    {
        /// <summary>
        /// Id is not checked for uniqueness here.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string ProcessName { get; set; }   // e.g. "chrome.exe"
        public string ExePath { get; set; }
    }
}
