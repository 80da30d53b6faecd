/*
 * Drives the account, billing and notifications pages end to end. Each test opens a Sandbox, signs
 * in without an active plan, and opens one page in a MainWindow through Screen inside Ui.Run. It
 * then acts on the page's controls and polls with Wait.Until until both the screen and the
 * backend, queried through s.Api, show the expected result. The device test adds a second device
 * with a raw HTTP request, the checkout test reads the payment link back from the clipboard and
 * fetches its page, and the notification test recounts unread items through the API after each
 * click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Storage;
using TordaNia.UI;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>Account devices, billing checkout, notifications.</summary>
    public class AccountJobsTests
    {
        [Fact]
        public void Account_BlockUnblockAndResetDevicesFromTheList()
        {
            using (var box = new Sandbox())
            {
                var s = box.SignedInAsync(activePlan: false).Result;
                // This computer, then a phone of the same account, take their slots on the subscription fetch.
                s.Api.FetchSubscriptionBodyAsync(null).Wait();
                // The second device is made by calling /subscription with the same bearer token
                // but a fresh random X-Hwid, so the backend sees a device other than this
                // computer; UseProxy false keeps the request off any system proxy.
                using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, Backend.Url + "/subscription");
                    req.Headers.Add("Authorization", "Bearer " + new SessionStore(s.Store).Token);
                    req.Headers.Add("X-Hwid", "phone-" + Guid.NewGuid().ToString("N"));
                    req.Headers.Add("X-Device-Model", "Pixel Test");
                    http.SendAsync(req).Result.EnsureSuccessStatusCode();
                }
                // Returns the length of the array under the given key of the devices response,
                // such as "items" or "blocked_items", and queries the backend anew on every call.
                Func<string, int> count = key => ((object[])s.Api.FetchDevicesAsync().Result[key]).Length;

                Ui.Run(async () =>
                {
                    using (MainWindow w = Screen.Open(s, () => new AccountPage()))
                    {
                        // The phone's row is the last one; the one of this computer has no action.
                        Action phone = () => { Control row = Screen.Named(w, "DeviceRow"); Screen.Release(row, row.Width - 26, 32); };
                        Func<bool> blockedShown = () => Screen.Find<SectionHeader>(w).Any(h => h.Text == "Заблокированные");
                        // The list loads asynchronously, so both rows must be present before the
                        // phone's row is pressed.
                        await Wait.Until(() => Screen.All(w).Count(c => c.GetType().Name == "DeviceRow") == 2);
                        await Screen.Confirm(w, phone, "Заблокировать");
                        // Blocking is checked on both sides: one entry in blocked_items and a
                        // "Заблокированные" section header on the page.
                        await Wait.Until(() => count("blocked_items") == 1 && blockedShown());

                        await Screen.Confirm(w, phone, "Разблокировать");
                        // Unblocking returns the phone to items, making two again, and the blocked
                        // section disappears.
                        await Wait.Until(() => count("blocked_items") == 0 && count("items") == 2 && !blockedShown());

                        await Screen.Confirm(w, () => Screen.Click(Screen.Button(w, "Сбросить все")), "Сбросить");
                        // The toast reports one device reset, and items then drops from 2 to 1.
                        await Wait.Until(() => Screen.Toast(w) == "Сброшено: 1");
                        Assert.Equal(1, count("items"));
                    }
                });
            }
        }

        [Fact]
        public void Billing_CheckoutByCardCopiesTheUnpaidOrderLink()
        {
            using (var box = new Sandbox())
            {
                var s = box.SignedInAsync(activePlan: false).Result;
                string link = null;
                Ui.Run(async () =>
                {
                    using (MainWindow w = Screen.Open(s, () => new BillingPage()))
                    {
                        // Waits for the three plan tiles to load before the first one is used.
                        await Wait.Until(() => Screen.Find<Tile>(w).Length == 3);
                        Tile month = Screen.Find<Tile>(w)[0];
                        // Releasing at the tile's centre opens a confirmation whose "Картой"
                        // choice starts a card checkout.
                        await Screen.Confirm(w, () => Screen.Release(month, month.Width / 2, month.Height / 2), "Картой");
                        // The browser does not open here, so the page copies the link to the
                        // clipboard and says so; the link is read while still inside Ui.Run.
                        await Wait.Until(() => Screen.Toast(w) == "Не удалось открыть браузер — ссылка скопирована");
                        link = Clipboard.GetText();
                    }
                });
                Assert.StartsWith(Backend.Url + "/pay/", link);
                using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
                {
                    // The order page behind the link names plan, price and payment method, and
                    // shows the order as unpaid.
                    string page = http.GetStringAsync(link).Result;
                    Assert.Contains("1 месяц (private), 199 ₽, card", page);
                    Assert.Contains("не оплачен", page);
                }
            }
        }

        [Fact]
        public void Notifications_OpenMarksReadAndFollowsDeeplinksThenReadAll()
        {
            using (var box = new Sandbox())
            {
                var s = box.SignedInAsync(activePlan: false).Result;
                Func<int> unread = () => Convert.ToInt32(s.Api.NotificationsUnreadAsync().Result["unread"]);
                // The seeded account starts with three unread notifications.
                Assert.Equal(3, unread());
                Ui.Run(async () =>
                {
                    using (MainWindow w = Screen.Open(s, () => new NotificationsPage()))
                    {
                        Func<Control[]> tiles = () => Screen.All(w).Where(c => c.GetType().Name == "NotifTile").ToArray();
                        await Wait.Until(() => tiles().Length == 3);
                        BrandButton readAll = Screen.Button(w, "Прочитать все");
                        Assert.True(readAll.Visible);

                        Screen.Click(tiles()[0]);   // "billing"
                        // Opening the first tile follows its billing deeplink and marks it read,
                        // bringing unread from 3 to 2.
                        await Wait.Until(() => Screen.Top(w) is BillingPage && unread() == 2);
                        w.Back();
                        Assert.IsType<NotificationsPage>(Screen.Top(w));

                        Screen.Click(tiles()[2]);   // a web link: shown in a sheet that offers to open it
                        // The third tile's web link opens a MessageSheet rather than leaving the
                        // app, and marks that notification read, bringing unread to 1.
                        await Wait.Until(() => Screen.Find<MessageSheet>(w).Length == 1 && unread() == 1);
                        Assert.NotNull(Screen.Button(Screen.Find<MessageSheet>(w)[0], "Открыть"));
                        w.Back();

                        Screen.Click(readAll);
                        // Reading all brings unread to 0 and hides the button.
                        await Wait.Until(() => unread() == 0 && !readAll.Visible);
                    }
                });
            }
        }
    }
}
