/*
 * These tests drive the main window inside Ui.Run, using services from a disposable Sandbox. One
 * test pushes pages and sheets and checks the order of lifecycle callbacks recorded by probe
 * subclasses. Another checks start-up routing, which depends on whether a session is stored and on
 * the minimized flag. A third checks that settings toggles reach the services and the current
 * user's Run registry key. Screen helpers find the top view and its controls, and Wait.Until polls
 * for effects that land later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TordaNia.Core.Vpn;
using TordaNia.Core;
using TordaNia.UI;
using Xunit;

namespace TordaNia.Tests
{
    public class WindowTests
    {
        // Records the lifecycle calls the window makes.
        private sealed class ProbePage : PageView
        {
            /// <summary>
            /// Callbacks are appended in call order, and tests compare the whole sequence, so any
            /// extra or reordered callback fails.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public ProbePage(string title) : base(title) { }
            public override void OnAppearing() { Calls.Add("appearing"); }
            public override void OnResumed() { Calls.Add("resumed"); }
            public override void OnClosed() { Calls.Add("closed"); }
        }

        private sealed class ProbeSheet : SheetView
        {
            public readonly List<string> Calls = new List<string>();
            public ProbeSheet() : base("Проба", null, 28) { }
            public override void OnAppearing() { Calls.Add("appearing"); }
            /// <summary>
            /// Together with OnAppearing, this lets a test see that a sheet is shown before it is
            /// opened.
            /// </summary>
            protected override void OnOpened() { Calls.Add("opened"); }
            public override void OnClosed() { Calls.Add("closed"); }
        }

        [Fact]
        public void MainWindow_PagesAndSheetsComeAndGoWithLifecycleAndResult()
        {
            using (var box = new Sandbox())
            {
                AppServices services = box.Services();
                Ui.Run(async () =>
                {
                    // False here keeps the window visible; the start-up test passes true to start
                    // minimized.
                    using (MainWindow window = Program.OpenMainWindow(services, false))
                    {
                        window.Show();
                        // A fresh sandbox has no stored session, so the window starts on the
                        // sign-in view.
                        Assert.IsType<LoginView>(Screen.Top(window));

                        var first = new ProbePage("Первая");
                        var second = new ProbePage("Вторая");
                        window.Push(first);
                        window.Push(second);
                        Assert.Same(second, Screen.Top(window));
                        // Only the top page stays visible after a push.
                        Assert.False(first.Visible);

                        var sheet = new ProbeSheet();
                        // The task completes with the string later passed to Close, so awaiting it
                        // checks that the result flows back.
                        Task<string> picked = window.ShowSheet(sheet);
                        sheet.Close("выбор");
                        Assert.Equal("выбор", await picked);
                        Assert.Equal(new[] { "appearing", "opened", "closed" }, sheet.Calls);

                        // Back dismisses a sheet with no result.
                        Task<string> dismissed = window.ShowSheet(new ProbeSheet());
                        // With a sheet open, Back closes that sheet rather than popping the second
                        // page, and the sheet yields null.
                        window.Back();
                        Assert.Null(await dismissed);

                        // The first page gets "resumed", not a second "appearing", when it becomes
                        // top again.
                        second.Close();
                        Assert.Equal(new[] { "appearing", "closed" }, second.Calls);
                        Assert.Equal(new[] { "appearing", "resumed" }, first.Calls);
                        Assert.Same(first, Screen.Top(window));
                        // Disposal is not complete when Close returns, hence the polling.
                        await Wait.Until(() => second.IsDisposed);

                        // Replacing the root closes the page still on the stack.
                        window.SetRoot(new LoginView());
                        Assert.Equal("closed", first.Calls.Last());
                        Assert.IsType<LoginView>(Screen.Top(window));
                    }
                });
            }
        }

        [Fact]
        public void Start_CleanProfileOpensSignInStoredSessionOpensHomeInTray()
        {
            using (var box = new Sandbox())
            {
                AppServices clean = box.Services();
                Ui.Run(async () =>
                {
                    using (MainWindow window = Program.OpenMainWindow(clean, true))
                    {
                        window.Show();
                        Assert.IsType<LoginView>(Screen.Top(window));
                        // Without a session there is no tray to hide in.
                        Assert.True(window.Visible);
                    }

                    // Signing in stores a session in the sandbox profile, so services built from
                    // the same box afterwards start signed in.
                    await clean.Auth.LoginEmailAsync("anna@example.com", "Anna-pass-2025");
                    // Started again on the same profile, --minimized.
                    AppServices stored = box.Services();
                    using (MainWindow window = Program.OpenMainWindow(stored, true))
                    {
                        window.Show();
                        Assert.IsType<HomeView>(Screen.Top(window));
                        // A stored session plus the minimized flag leaves the window hidden even
                        // after Show, until ShowFromTray.
                        Assert.False(window.Visible);
                        window.ShowFromTray();
                        Assert.True(window.Visible);
                    }
                    // Each service set's Cm is shut down before the sandbox is disposed.
                    stored.Cm.Shutdown();
                    clean.Cm.Shutdown();
                });
            }
        }

        [Fact]
        public void Settings_TogglesAreSavedAndSignOutReturnsToSignIn()
        {
            using (var box = new Sandbox())
            {
                // Blocking on Result signs in before Ui.Run starts, so the window opens on
                // HomeView.
                AppServices s = box.SignedInAsync().Result;
                Ui.Run(async () =>
                {
                    using (MainWindow window = Program.OpenMainWindow(s, false))
                    {
                        window.Show();
                        var home = (HomeView)Screen.Top(window);
                        // The sheet is looked up afresh on each call and is null until it opens;
                        // row throws unless exactly one tile has the title.
                        Func<SettingsSheet> sheet = () => Screen.Find<SettingsSheet>(window).FirstOrDefault();
                        Func<string, Tile> row = title => Screen.Find<Tile>(sheet()).Single(t => t.Title == title);
                        Action<Control> tap = c => Screen.Release(c, 5, 5);
                        // Single makes the test fail unless exactly one round button on the home
                        // view has this width.
                        RoundIconButton tune = Screen.Find<RoundIconButton>(home).Single(b => b.Width == 48);

                        tap(tune);
                        // The settings sheet appears after the tap, not at once.
                        await Wait.Until(() => sheet() != null);
                        tap(row("Автоподключение"));
                        tap(row("Запускать при входе в Windows"));
                        tap(row("Все программы через VPN"));
                        Assert.True(s.Cm.AutoConnect);
                        Assert.Equal("proxy", s.Engine.PreferredMode);
                        // The autostart entry must end with the minimized flag so that start at
                        // sign-in goes to the tray.
                        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                            Assert.EndsWith("\" --minimized", (string)run.GetValue("VPN Ducks"));
                        // A second tap on the same row turns autostart off again.
                        tap(row("Запускать при входе в Windows"));
                        Assert.False(Autostart.IsEnabled);

                        // Signing out clears the session and routes back to the sign-in view.
                        tap(row("Выйти"));
                        await Wait.Until(() => Screen.Top(window) is LoginView);
                        Assert.False(s.Auth.HasSession);
                    }
                    s.Cm.Shutdown();
                });
            }
        }
    }
}
