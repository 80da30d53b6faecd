using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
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

    /// <summary>Runs a body on a UI thread with a message loop, as the program's window runs.</summary>
    internal static class Ui
    {
        public static void Run(Func<Task> body, int timeoutMs = 60000)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var timer = new System.Windows.Forms.Timer { Interval = 10 };
                timer.Tick += async delegate
                {
                    timer.Stop();
                    try { await body(); }
                    catch (Exception ex) { error = ex; }
                    finally { Application.ExitThread(); }
                };
                timer.Start();
                Application.Run();
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(timeoutMs)) throw new TimeoutException("UI body did not finish in " + timeoutMs + " ms");
            if (error != null) throw new Exception("UI body failed", error);
        }

        /// <summary>Lets the message loop run until the condition holds (or the time is up).</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                await Task.Delay(50);
            }
        }
    }
}
