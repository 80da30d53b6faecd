using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one backend stand-in, one set of local servers and per-process settings
// (XDG_DATA_HOME), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaNia.Tests
{
    /// <summary>
    /// A fresh per-user data folder (AppPaths.WorkDir lives under XDG_DATA_HOME on Mono), the
    /// program's services composed in it as Program composes them, and the folder removed after.
    /// Every sandbox is the same device (one hwid, as Windows' MachineGuid would give on one
    /// machine), so the tests don't use up the accounts' device slots.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "tordania-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            File.WriteAllText(Core.AppPaths.HwidFile, MachineHwid);
        }

        public const string MachineHwid = "7e57c0de5a7e4c1d9a0b1c2d3e4f5a6b";

        public string Root { get; }
        public string WorkDir => Core.AppPaths.WorkDir;

        /// <summary>The services as Program creates them, with their settings in this sandbox.</summary>
        public AppServices Services() => AppServices.Create(WorkDir);

        /// <summary>The services signed in to a fresh account: a friend's referral brings an active trial, none leaves it unpaid.</summary>
        public async Task<AppServices> SignedInAsync(bool activePlan = true)
        {
            AppServices s = Services();
            await s.Auth.RegisterAsync(Backend.NewEmail(), "Test-pass-2025", null, activePlan ? "ANNA7" : null);
            return s;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>The backend stand-in of stubs/api that the test run started (stubs/start.sh).</summary>
    internal static class Backend
    {
        public static string Url
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("TORDANIA_API_URL");
                Assert.False(string.IsNullOrEmpty(url), "TORDANIA_API_URL is not set: start the stand-ins (stubs/start.sh) first");
                return url.Split(',')[0].TrimEnd('/');
            }
        }

        public static string NewEmail() => "t" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";

        /// <summary>Calls a stand-in-only endpoint (the bot, the phone) and returns the answer body.</summary>
        public static async Task<string> PostAsync(string path, string json, string token = null)
        {
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                var req = new HttpRequestMessage(HttpMethod.Post, Url + path)
                {
                    Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json"),
                };
                if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
                using (HttpResponseMessage resp = await client.SendAsync(req).ConfigureAwait(false))
                {
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Assert.True(resp.IsSuccessStatusCode, path + ": " + (int)resp.StatusCode + " " + body);
                    return body;
                }
            }
        }
    }

    /// <summary>
    /// Runs a body on the UI thread, a message loop as the program's window has. One thread serves
    /// every test: under Mono a message loop started on a second thread gets no messages.
    /// </summary>
    internal static class Ui
    {
        private static SynchronizationContext _context;
        private static IntPtr _display;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        /// <summary>
        /// An X server resets when its last client leaves and refuses connections meanwhile; a
        /// short-lived connection made while Windows Forms starts can leave it so, and Windows
        /// Forms gives up for good on its first refusal. One connection held for the whole run
        /// keeps the server from resetting.
        /// </summary>
        private static void HoldDisplay()
        {
            for (int i = 0; _display == IntPtr.Zero && i < 100; i++)
                if ((_display = XOpenDisplay(IntPtr.Zero)) == IntPtr.Zero) Thread.Sleep(100);
        }

        private static SynchronizationContext Context
        {
            get
            {
                if (_context != null) return _context;
                HoldDisplay();
                // The test host keeps running when a thread of its dies, so a failed start is
                // handed on here, not left to wait for ever.
                Exception failed = null;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    try
                    {
                        _context = new WindowsFormsSynchronizationContext();
                        SynchronizationContext.SetSynchronizationContext(_context);
                    }
                    catch (Exception ex) { failed = ex; }
                    finally { ready.Set(); }
                    if (failed == null) Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!ready.Wait(60000)) throw new TimeoutException("the UI thread did not start in 60 s");
                if (failed != null) throw new Exception("the UI thread did not start", failed);
                return _context;
            }
        }

        public static void Run(Func<Task> body, int timeoutMs = 60000)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Context.Post(async _ =>
            {
                try { await body(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            }, null);
            if (!done.Wait(timeoutMs)) throw new TimeoutException("UI body did not finish in " + timeoutMs + " ms");
            if (error != null) throw new Exception("UI body failed", error);
        }
    }

    internal static class Wait
    {
        /// <summary>Polls until the condition holds (or the time is up); on the UI thread the loop runs meanwhile.</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                await Task.Delay(50);
            }
        }

        public static async Task Within(Task task, int timeoutMs = 60000)
        {
            if (await Task.WhenAny(task, Task.Delay(timeoutMs)) != task)
                throw new TimeoutException("not done in " + timeoutMs + " ms");
            await task;
        }
    }

    /// <summary>What the program leaves on this machine: its system proxy settings and its cores.</summary>
    internal static class Machine
    {
        public static object ProxySetting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                return key?.GetValue(name);
        }

        /// <summary>Cores started for this sandbox (their configs live in its work folder).</summary>
        public static string[] CoresOf(Sandbox box)
        {
            return Directory.GetDirectories("/proc").Select(d =>
            {
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' '); }
                catch { return ""; }
            }).Where(cmd => cmd.Contains(box.Root)).ToArray();
        }
    }
}
