using System.Windows.Forms;

namespace TordaNia.UI
{
    /// <summary>System notifications from the tray icon.</summary>
    internal static class NotifyToast
    {
        /// <summary>
        /// Balloon from the given tray icon. Nothing is shown without an icon or text, and a
        /// shell that refuses the balloon is ignored.
        /// </summary>
        public static void ShowBalloon(NotifyIcon icon, string title, string text)
        {
            if (icon == null || string.IsNullOrEmpty(text)) return;
            try { icon.ShowBalloonTip(4000, title ?? "", text, ToolTipIcon.None); }
            catch { }
        }
    }
}
