using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TordaNia.Core.Api;
using TordaNia.Core.Nodes;
using TordaNia.Core.Storage;

namespace TordaNia.Core.Vpn
{
    // Loads the subscription body. The direct request always goes first; when
    // no transport is up and tunnel candidates exist, a failed or silent
    // direct request gets a second chance through one of the nodes, and the
    // cached body is the last resort.
    //
    // A server verdict (ApiException) is never retried through a node.
    internal static class SubscriptionFetch
    {
        // How long the direct attempt gets before the tunnel takes over,
        // when a tunnel is available to try.
        private static readonly TimeSpan DirectBudget = TimeSpan.FromSeconds(8);

        // How many nodes to try before giving up on a tunnelled fetch.
        private const int NodeAttempts = 4;

        /// <summary>
        /// The order is direct, then tunnel, then cache. A null api throws before anything is
        /// tried, while null engine, cm or store only narrow the fallbacks.
        /// </summary>
        public static async Task<string> LoadAsync(
            MobileApi api, WindowsVpnEngine engine, ConnectionManager cm, KvStore store)
        {
            // Asking for one candidate is enough to learn whether any exists. With a transport
            // already up, requests ride it, so a separate node fetch is not needed.
            bool tunnelReady = engine != null && !engine.TransportActive
                && engine.Mode == VpnMode.None
                && cm != null && cm.SubscriptionTunnelCandidates(1).Count > 0;

            if (!tunnelReady)
            {
                // Nothing to fall back to, so there is no budget to wait out.
                var direct = api.FetchSubscriptionBodyAsync(null);
                return await WithCache(direct, store).ConfigureAwait(false);
            }

            // The direct path goes first, with a window to answer, and the
            // tunnel takes over only on a failure the network layer could be
            // responsible for.
            var task = api.FetchSubscriptionBodyAsync(null);
            // The delay is not cancelled and the direct task keeps running after the budget. Its
            // later answer or failure is still read by WithCache below.
            if (await Task.WhenAny(task, Task.Delay(DirectBudget)).ConfigureAwait(false) == task)
            {
                // Its own answer, including a definitive server verdict,
                // which must never be tunnelled away.
                try { return await task.ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // A transport failure gets the tunnel's turn before the
                    // cache is offered.
                    if (IsTransport(ex) && !engine.TransportActive)
                    {
                        // This is only reached when the direct request failed within the budget. A
                        // server verdict skips it because IsTransport rejects ApiException.
                        string t = await TryTunnel(api, engine, cm).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(t)) return t;
                    }
                    // The original exception is rethrown unchanged when there is no cache.
                    return await WithCache(Task.FromException<string>(ex), store).ConfigureAwait(false);
                }
            }

            // Still silent after the budget, so the tunnel takes over. The
            // direct request stays in flight and still answers if the tunnel
            // doesn't.
            if (!engine.TransportActive)
            {
                string body = await TryTunnel(api, engine, cm).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(body)) return body;
            }
            // This waits for the direct task with no further limit, so the total time is the
            // budget plus the node walk plus whatever the direct request still needs.
            return await WithCache(task, store).ConfigureAwait(false);
        }

        // Never runs while a transport is up.
        private static async Task<string> TryTunnel(
            MobileApi api, WindowsVpnEngine engine, ConnectionManager cm)
        {
            // The check repeats here because a transport can come up between LoadAsync's check and
            // this call.
            if (engine.TransportActive || engine.Mode != VpnMode.None) return null;

            foreach (var node in cm.SubscriptionTunnelCandidates(NodeAttempts))
            {
                // A transport coming up mid-walk ends it.
                if (engine.TransportActive) return null;
                try
                {
                    // Each attempt is serialised behind the engine's fetch lock, so node attempts
                    // run one after another, never in parallel.
                    string b = await engine.FetchThroughNodeAsync(node,
                        proxy => api.FetchSubscriptionBodyAsync(proxy)).ConfigureAwait(false);
                    // An empty or whitespace body counts as a miss and moves on to the next node.
                    if (!string.IsNullOrWhiteSpace(b)) return b;
                }
                // Server verdicts: return, never continue with the next node.
                catch (ApiException) { return null; }
                // A node that won't stand up is one node down; try the next.
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Only a failure falls back to the cache. An empty but successful body is returned as it
        /// is.
        /// </summary>
        private static async Task<string> WithCache(Task<string> direct, KvStore store)
        {
            try { return await direct.ConfigureAwait(false); }
            catch
            {
                // The last successfully loaded body, if there is one.
                string cached = store == null ? null
                    : store.Get(ConnectionManager.KSubscriptionBody, null);
                // When the cache is empty too, the direct failure propagates to the caller.
                if (!string.IsNullOrEmpty(cached)) return cached;
                throw;
            }
        }

        private static bool IsTransport(Exception ex)
        {
            // Checked first, at every level: server verdicts surface as
            // ApiException and are not transport failures.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
                if (cur is ApiException) return false;
            // The inner-exception chain is walked, so a transport failure wrapped in
            // AggregateException or another wrapper is still recognised.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
                if (cur is HttpRequestException
                    || cur is WebException
                    || cur is TaskCanceledException
                    || cur is System.Net.Sockets.SocketException
                    || cur is System.IO.IOException)
                    return true;
            // Loose text match last, for runtimes that wrap a dead connection
            // in something unnamed.
            string m = ex.Message ?? "";
            // Only the outermost message is matched, not the inner ones.
            return m.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
