/*
 * Holds the server's update answer and compares it with the running build. NeedsUpdate is true
 * when a higher version code exists; MustUpdate is true when the server forces the update or the
 * build is below the minimum.
 */
namespace TordaNia.Core.Update
{
    internal sealed class AppUpdateInfo
    {
        public int LatestVersionCode { get; set; }
        public string LatestVersionName { get; set; }
        public int MinVersionCode { get; set; }
        public bool Force { get; set; }
        public string Changelog { get; set; }
        public string InstallerUrl { get; set; }

        public bool NeedsUpdate
        {
            get { return LatestVersionCode > AppConfig.AppVersionCode; }
        }

        public bool MustUpdate
        {
            get { return Force || AppConfig.AppVersionCode < MinVersionCode; }
        }
    }
}
