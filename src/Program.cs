using System;
using System.Windows.Forms;
using TordaNia.Core;
using TordaNia.Core.Vpn;
using TordaNia.UI;

namespace TordaNia
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Повышенный помощник TUN (запускает TunHelperClient): без окна.
            if (args.Length >= 3 && args[0] == TunHelperFiles.Arg)
                return TunHelperHost.Run(args[1], int.Parse(args[2]));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppServices services = AppServices.Create();
            try
            {
                using (MainWindow window = OpenMainWindow(services, Array.IndexOf(args, "--minimized") >= 0))
                    Application.Run(window);
            }
            finally
            {
                // Exit / auto-close: no orphan core after the window is gone.
                services.Cm.Shutdown();
                InstallCleanup.OnAppExit();
            }
            return 0;
        }

        /// <summary>Главное окно на экране входа или, при сохранённой сессии, на главном.</summary>
        internal static MainWindow OpenMainWindow(AppServices services, bool minimized)
        {
            bool signedIn = services.Auth.HasSession;
            // В трей уходит только главный экран: значок в трее создаёт HomeView.
            var window = new MainWindow(services) { StartHidden = minimized && signedIn };
            window.SetRoot(signedIn ? (TordaNia.UI.View)new HomeView() : new LoginView());
            return window;
        }
    }
}
