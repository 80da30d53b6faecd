/*
 * Drives the sign-in paths end to end against the backend at Backend.Url. Email sign-in and
 * registration go through LoginView and RegisterView on the UI thread, Telegram and QR sign-in go
 * through AppServices.Auth, and start-up is tested with a stored token the backend rejects. Each
 * test builds its services in a fresh Sandbox, and the UI tests run inside Ui.Run, where Screen
 * finds controls by walking the control tree and clicks them through the protected OnClick.
 * Screen.StopAtHome replaces the home view as soon as it appears, so a successful sign-in is seen
 * without the home screen's own start-up work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Storage;
using TordaNia.UI;
using Xunit;
using View = TordaNia.UI.View;

namespace TordaNia.Tests
{
    /// <summary>Start, email sign-in, registration, Telegram and QR sign-in.</summary>
    public class SignInJobsTests
    {
        [Fact]
        public void EmailSignIn_FieldErrorWrongPasswordToastThenHomeAndEmailRemembered()
        {
            // A fresh address on each run keeps registration from colliding with accounts left by
            // earlier runs.
            string email = Backend.NewEmail();
            using (var box = new Sandbox())
            {
                var s = box.Services();
                // Ui.Run blocks until the async body has finished on the UI thread, so the session
                // and store checks after it run once the window is disposed.
                Ui.Run(async () =>
                {
                    // The account is registered directly with the backend, so the window's sign-in
                    // is the first time these services see it.
                    await Backend.PostAsync("/auth/register", "{\"email\":\"" + email + "\",\"password\":\"Good-pass-1\"}");
                    using (MainWindow w = Screen.Open(s, () => new LoginView()))
                    {
                        // Hooked before any click so that the home view is caught as soon as it is
                        // added.
                        Func<bool> home = Screen.StopAtHome(w);
                        // Fields come in control order: index 0 is the email, index 1 the
                        // password.
                        BrandInput[] fields = Screen.Find<BrandInput>(w);
                        BrandButton login = Screen.Button(w, "Войти");

                        // A malformed email is rejected on the form: only the email field gets an
                        // error, and the password field has none.
                        fields[0].Text = "not-an-email";
                        Screen.Click(login);
                        Assert.Contains("email", fields[0].Error);
                        Assert.Null(fields[1].Error);

                        // The surrounding spaces must be trimmed, because the login_email stored
                        // afterwards is expected to equal the bare address.
                        fields[0].Text = " " + email + " ";
                        fields[1].Text = "wrong-pass";
                        Screen.Click(login);
                        // The wrong-password answer comes back asynchronously, so the toast is
                        // awaited rather than read at once.
                        await Wait.Until(() => Screen.Toast(w) == "Неверный email или пароль");
                        Assert.IsType<LoginView>(Screen.Top(w));
                        Assert.False(s.Auth.HasSession);
                        // After the failure the button must be clickable and not busy again, or
                        // the retry below could not send.
                        Assert.True(login.Enabled && !login.Busy, "the form stays locked after a failed sign-in");

                        fields[1].Text = "Good-pass-1";
                        Screen.Click(login);
                        // Completes only once StopAtHome has seen a HomeView added to the window.
                        await Wait.Until(home);
                    }
                });
                Assert.True(s.Auth.HasSession);
                Assert.Equal(email, s.Store.Get("login_email", null));
                // .Result is used because this code runs on the test thread, outside the UI body.
                Assert.Equal(email, s.Api.FetchMeAsync().Result["email"]);
            }
        }

        [Fact]
        public void Registration_MismatchMarksSecondFieldThenCabinetKeyLinksAndOpensHome()
        {
            string email = Backend.NewEmail();
            using (var box = new Sandbox())
            {
                var s = box.Services();
                Ui.Run(async () =>
                {
                    using (MainWindow w = Screen.Open(s, () => new LoginView()))
                    {
                        Func<bool> home = Screen.StopAtHome(w);
                        // The email typed on the sign-in page must carry over to the registration
                        // page, as the check on f[0] confirms.
                        Screen.Find<BrandInput>(w)[0].Text = email;
                        Screen.Click(Screen.Button(w, "Регистрация"));
                        var page = Assert.IsType<RegisterView>(Screen.Top(w));
                        BrandInput[] f = Screen.Find<BrandInput>(page);   // email, password, repeat, referral, key
                        Assert.Equal(email, f[0].Text);
                        BrandButton submit = Screen.Button(page, "Создать аккаунт");

                        // The two passwords differ only in their last digit.
                        f[1].Text = "Reg-pass-2025";
                        f[2].Text = "Reg-pass-2026";
                        Screen.Click(submit);
                        // A mismatch marks the repeat field, shows the same text as a toast, and
                        // creates no session.
                        Assert.Equal("Пароли не совпадают", f[2].Error);
                        Assert.Equal("Пароли не совпадают", Screen.Toast(w));
                        Assert.False(s.Auth.HasSession);

                        f[2].Text = "Reg-pass-2025";
                        // The key field at index 4 stays hidden until this toggle is pressed.
                        Screen.Click(Screen.Button(page, "Есть ключ из бота?"));
                        Assert.True(f[4].Visible);
                        f[4].Text = "KEY-FREE-8M3T-5RWA";
                        Screen.Click(submit);
                        await Wait.Until(home);
                        // The message about the bound key is still the visible toast once the home
                        // view has been reached.
                        Assert.StartsWith("Ключ привязан", Screen.Toast(w));
                    }
                });
                Dictionary<string, object> me = s.Api.FetchMeAsync().Result;
                Assert.Equal(email, me["email"]);
                // The key entered at registration must leave the account with an active
                // subscription and a family tariff.
                Assert.True((bool)me["subscription_active"]);
                Assert.Equal("family", ((Dictionary<string, object>)me["tariff"])["type"]);
            }
        }

        [Fact]
        public async Task TelegramSignIn_PollWaitsUntilBotConfirmsThenSessionWithTrial()
        {
            using (var box = new Sandbox())
            {
                var s = box.Services();
                // StartTelegramAsync returns a state, a bot URL carrying it as start=auth_
                // followed by the state, and the assist settings.
                var started = await s.Auth.StartTelegramAsync();
                Assert.Contains("start=auth_" + started.State, started.BotUrl);
                Assert.NotNull(started.Assist);
                // The assist's Telegram-only rule leaves the user's own apps filter in place.
                s.Cm.SetExcludedApps(new[] { "bank.exe" });
                await s.Assist.StartAsync(started.Assist);
                await s.Assist.StopAsync();
                Assert.Equal(new[] { "bank.exe" }, s.Engine.Filter.ExcludedProcessNames);
                // Before the bot confirms, polling returns false and no session is stored.
                Assert.False(await s.Auth.PollTelegramAsync(started.State));
                Assert.False(s.Auth.HasSession);

                // Ticks modulo 10^12 gives an id below 10^12 that differs from run to run.
                long id = DateTime.UtcNow.Ticks % 1000000000000L;
                // This endpoint performs the bot's confirmation for the given state.
                await Backend.PostAsync("/stub/telegram/confirm", "{\"state\":\"" + started.State + "\",\"telegram_id\":" + id + "}");
                Assert.True(await s.Auth.PollTelegramAsync(started.State));
                Assert.True(s.Auth.HasSession);
                // A Telegram account signing in for the first time is expected to be granted a
                // trial.
                Assert.True(s.Auth.LastTrialGranted);
                // The boxed type of the deserialised number can vary, so it is converted to long
                // before the comparison.
                Assert.Equal(id, Convert.ToInt64((await s.Api.FetchMeAsync())["telegram_id"]));
            }
        }

        [Fact]
        public async Task QrSignIn_CodeIsAnImageAndPollSignsInAsThePhonesAccount()
        {
            // A second account stands for the phone. Its token lets the confirmation below be made
            // as that signed-in account.
            string phone = Backend.NewEmail();
            string phoneToken = Screen.Token(await Backend.PostAsync("/auth/register", "{\"email\":\"" + phone + "\",\"password\":\"Phone-pass-1\"}"));
            using (var box = new Sandbox())
            {
                var s = box.Services();
                var started = await s.Auth.StartQrAsync();
                // The code arrives as a base64 PNG. Decoding it into an image wider than 100
                // pixels shows it is a usable picture and not empty data.
                using (var png = new MemoryStream(Convert.FromBase64String(started.QrPngBase64)))
                using (var img = Image.FromStream(png))
                    Assert.True(img.Width > 100);
                // Unconfirmed, the poll returns false.
                Assert.False(await s.Auth.PollQrAsync(started.State));

                await Backend.PostAsync("/stub/qr/confirm", "{\"state\":\"" + started.State + "\"}", phoneToken);
                // After confirmation these services are signed in as the phone's account, not a
                // new one.
                Assert.True(await s.Auth.PollQrAsync(started.State));
                Assert.Equal(phone, (await s.Api.FetchMeAsync())["email"]);
            }

            // Closing the page while its code waits ends the wait quietly: no error toast.
            using (var box = new Sandbox())
            {
                var s = box.Services();
                Ui.Run(async () =>
                {
                    using (MainWindow w = Screen.Open(s, () => new LoginView()))
                    {
                        Screen.Click(Screen.Button(w, "Войти по QR с другого телефона"));
                        var page = Assert.IsType<QrWaitView>(Screen.Top(w));
                        // Waits for the waiting text so that the close lands while the poll is
                        // running.
                        await Wait.Until(() => Screen.Find<TextBlock>(page).Any(t => t.Text.StartsWith("Ждём подтверждение")));
                        Screen.Click(Screen.Button(page, "Закрыть"));
                        // Half a second lets the cancelled wait end. The asserts then check that
                        // the sign-in page is back on top and that no toast was raised.
                        await Task.Delay(500);
                        Assert.IsType<LoginView>(Screen.Top(w));
                        Assert.Null(Screen.Toast(w));
                    }
                });
            }
        }

        [Fact]
        public void Start_StoredSessionRejectedGoesBackToSignIn()
        {
            using (var box = new Sandbox())
            {
                var s = box.Services();
                // A random token the backend does not know is saved as though left by an earlier
                // session.
                new SessionStore(s.Store).Token = "revoked-" + Guid.NewGuid().ToString("N");
                Ui.Run(async () =>
                {
                    using (MainWindow w = Program.OpenMainWindow(s, false))
                    {
                        // With a stored token the window opens straight to HomeView, before the
                        // token has been checked.
                        Assert.IsType<HomeView>(Screen.Top(w));
                        w.Show();
                        // Once the backend rejects the token, the window falls back to LoginView.
                        await Wait.Until(() => Screen.Top(w) is LoginView);
                        // After the fallback, CloseToTray must be off.
                        Assert.False(w.CloseToTray);
                    }
                });
                Assert.False(s.Auth.HasSession);
            }
        }
    }

    /// <summary>The program's window on the UI thread, driven the way a user's clicks drive it.</summary>
    internal static class Screen
    {
        public static MainWindow Open(AppServices s, Func<View> root)
        {
            // The root view is set before Show, and the caller owns the window and disposes it.
            var w = new MainWindow(s);
            w.SetRoot(root());
            w.Show();
            return w;
        }

        /// <summary>
        /// A home screen that appears is put aside at once, before its startup goes on to servers,
        /// polls and the update check, which the sign-in jobs don't need. Returns whether it appeared.
        /// </summary>
        public static Func<bool> StopAtHome(MainWindow w)
        {
            // reached is set inside BeginInvoke, so it changes only on the UI thread, the same
            // thread where Wait.Until reads it.
            bool reached = false;
            w.ControlAdded += (o, e) =>
            {
                // ControlAdded fires for direct children of the window. The swap is posted with
                // BeginInvoke so that it runs after the add has finished, not inside the event.
                if (e.Control is HomeView)
                    w.BeginInvoke((Action)delegate { reached = true; w.SetRoot(new View()); });
            };
            return () => reached;
        }

        /// <summary>The view on top: the last placed is brought to the front.</summary>
        public static View Top(MainWindow w) => w.Controls.OfType<View>().FirstOrDefault();

        /// <summary>
        /// Depth-first walk: each control comes first, then its descendants, in Controls order.
        /// </summary>
        public static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        public static T[] Find<T>(Control c) => All(c).OfType<T>().ToArray();

        /// <summary>
        /// Single throws when no button or more than one has this text, so a changed label fails
        /// loudly.
        /// </summary>
        public static BrandButton Button(Control c, string text) => Find<BrandButton>(c).Single(b => b.Text == text);

        /// <summary>
        /// Takes the last match in the depth-first walk when several controls share the type name.
        /// </summary>
        public static Control Named(Control c, string type) => All(c).Last(x => x.GetType().Name == type);

        /// <summary>
        /// Matched by type name. Returns null when no toast is visible.
        /// </summary>
        public static string Toast(MainWindow w) => All(w).FirstOrDefault(x => x.GetType().Name == "ToastView" && x.Visible)?.Text;

        /// <summary>
        /// OnClick is protected, so it is invoked through reflection. This raises Click with no
        /// mouse or focus involved.
        /// </summary>
        public static void Click(Control c) => Invoke(c, "OnClick", EventArgs.Empty);

        /// <summary>A left-button release at (x, y) of the control.</summary>
        public static void Release(Control c, int x, int y) => Invoke(c, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

        /// <summary>
        /// Presses until the screen asks in a sheet (a press while the screen is still busy with
        /// the last action is dropped), then presses the sheet's button.
        /// </summary>
        public static async Task Confirm(MainWindow w, Action press, string button)
        {
            // The condition both presses and checks. press runs on a poll only while no sheet is
            // open, so a dropped press is retried every 50 ms until a sheet appears.
            await Wait.Until(() => { if (Find<SheetView>(w).Length == 0) press(); return Find<SheetView>(w).Length > 0; });
            // The first sheet found supplies the button.
            Click(Button(Find<SheetView>(w)[0], button));
        }

        /// <summary>
        /// Reads the token field from a JSON answer such as the one from /auth/register.
        /// </summary>
        public static string Token(string json) =>
            (string)((Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json))["token"];

        /// <summary>
        /// Looks up the non-public instance method on Control by name and calls it with the event
        /// args.
        /// </summary>
        private static void Invoke(Control c, string method, EventArgs e) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
    }
}
