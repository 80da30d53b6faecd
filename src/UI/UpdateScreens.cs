/*
 * Two screens for installing an app update: UpdateView, a full screen for an update the app cannot
 * continue without, and UpdateBanner, a strip on the main screen for an update the user may take.
 * Both pass the AppUpdateInfo to an InstallAsync call with a Progress<double>. That progress
 * callback turns a fraction from 0 to 1 into the bar or fill and into text from
 * UpdateBanner.Status. After a successful install, UpdateView quits through ExitApp, while the
 * banner calls the onExit action it was given. UpdateView lets the user retry after a failure.
 * Disposing the banner cancels its running install.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaNia.Core.Update;

namespace TordaNia.UI
{
    /// <summary>Обязательное обновление: без него приложение дальше не пускает.</summary>
    internal sealed class UpdateView : View
    {
        private readonly AppUpdateInfo _info;
        private readonly ScrollView _body = new ScrollView
        {
            Inner = new Padding(24, 16, 24, 24),
            Gap = 0,
            Dock = DockStyle.Fill,
        };
        private readonly ProgressLine _progress = new ProgressLine { Visible = false };
        private readonly TextBlock _status = new TextBlock("", F.M(13.5f), BrandColors.Muted, 1.35f) { Align = StringAlignment.Center };
        private readonly BrandButton _install;

        public UpdateView(AppUpdateInfo info)
        {
            _info = info;
            _install = new BrandButton("Обновить", ButtonKind.Filled) { Icon = Glyph.Rocket };
            _install.Click += async (s, e) => await InstallAsync();
            Controls.Add(_body);
        }

        public override void PaintSurface(Graphics g)
        {
            Paint3Stops(g, ClientRectangle, BrandColors.Sky, Color.White, Color.White);
        }

        public override void OnAppearing()
        {
            // Built once the body has its width: centred items keep the width they are laid out at.
            _body.Fill = BrandColors.Sky;
            _body.BeginUpdate();
            _body.AddCentered(new DuckAvatar(104));
            _body.AddCentered(new Wordmark(26), 16);
            _body.Add(new TextBlock("Нужно обновить приложение", F.B(22), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 24);
            _body.Add(new TextBlock("Эта версия больше не поддерживается. Установите обновление, чтобы снова подключаться.",
                F.M(14), BrandColors.Muted, 1.35f) { Align = StringAlignment.Center }, 6);
            _body.Add(new TextBlock("Версия " + AppConfig.AppVersion + " → " + _info.LatestVersionName,
                F.S(14), BrandColors.Text, 1.22f) { Align = StringAlignment.Center }, 10);

            // A null from UiData.Clean leaves the "what's new" card out entirely.
            string changes = UiData.Clean(_info.Changelog);
            if (changes != null)
            {
                var card = new CardGroup { Dividers = false, Inner = new Padding(16, 14, 16, 14) };
                card.Add(new TextBlock("Что нового", F.B(15), BrandColors.Text, 1.22f), 0);
                card.Add(new TextBlock(changes, F.M(13.5f), BrandColors.Muted, 1.4f), 6);
                _body.Add(card, 20);
            }

            // The button, bar and status line are fields rather than locals so that InstallAsync
            // can update them after this layout is built.
            _body.Add(_install, 24);
            _body.Add(_progress, 16);
            _body.Add(_status, 8);
            _body.EndUpdate();
        }

        private async Task InstallAsync()
        {
            // Busy also guards against a second click starting another install while one is still
            // running.
            if (_install.Busy) return;
            _install.Busy = true;
            _progress.Value = 0;
            _progress.Visible = true;
            _status.Text = UpdateBanner.Status(0);
            // Progress<double> posts each report to the context it was created on, here the UI
            // thread; a report of 0.42 sets the bar to 42 and the text to "Скачиваем… 42%".
            var progress = new Progress<double>(delegate (double p)
            {
                _progress.Value = (int)(p * 100);
                _status.Text = UpdateBanner.Status(p);
            });
            try
            {
                // This screen offers no cancel, and ConfigureAwait(true) brings the code below
                // back to the UI thread, where the controls are touched.
                await S.Updates.InstallAsync(_info, progress, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On failure the button is unlocked and relabelled, so the next click runs the
                // whole install again from zero; the toast shows the cleaned exception message, or
                // a fixed text when that is null.
                _install.Busy = false;
                _install.Text = "Повторить";
                _progress.Visible = false;
                _status.Text = "";
                Toast(UiData.Clean(ex.Message) ?? "Не удалось установить обновление");
                return;
            }
            _status.Text = UpdateBanner.Status(1);

            // Скрипт обновления ждёт выхода этого процесса — выходим так же, как из трея.
            ExitApp();
        }
    }

    /// <summary>Полоска мягкого обновления на главной: скачивает, ставит и перезапускает.</summary>
    internal sealed class UpdateBanner : Surface
    {
        // Поля под тень, как у карточки региона.
        private const int M = 10;
        private const int MTop = 6;
        private const int MBottom = 14;
        private readonly AppUpdateService _updates;
        private readonly AppUpdateInfo _info;
        private readonly Action _onExit;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private double _fraction;

        public UpdateBanner(AppUpdateService updates, AppUpdateInfo info, Action onExit)
        {
            _updates = updates;
            _info = info;
            _onExit = onExit;
            // Total height 6 + 64 + 14 = 84, leaving a 64-pixel card between the shadow margins.
            Height = MTop + 64 + MBottom;
        }

        internal static string Status(double fraction)
        {
            // Thresholds are checked from the top: 1 or more gives the restart text, 0.9 to just
            // under 1 gives "installing", above 0 gives a percentage (0.5 → "Скачиваем… 50%"), and
            // 0 or below gives the starting text.
            if (fraction >= 1) return "Перезапускаем приложение…";
            if (fraction >= 0.9) return "Устанавливаем…";
            if (fraction > 0) return "Скачиваем… " + (int)(fraction * 100) + "%";
            return "Скачиваем обновление…";
        }

        /// <summary>Ставит обновление и зовёт onExit; при ошибке прячется и пробрасывает её.</summary>
        public async Task RunAsync()
        {
            // Each run starts from an empty bar and shows the banner again, even if an earlier
            // failure hid it.
            _fraction = 0;
            Visible = true;
            Invalidate();
            var progress = new Progress<double>(delegate (double p)
            {
                _fraction = p;
                // A report can arrive after the banner was disposed; in that case the repaint is
                // skipped.
                if (!IsDisposed) Invalidate();
            });
            try
            {
                await _updates.InstallAsync(_info, progress, _cts.Token).ConfigureAwait(true);
            }
            // Главную закрыли (например, выход из аккаунта) — загрузку бросаем молча.
            catch (OperationCanceledException) when (IsDisposed) { return; }
            catch
            {
                // A cancellation while the banner is still alive fails the when filter and ends up
                // here as well: the banner hides and the exception goes to the caller.
                if (!IsDisposed) Visible = false;
                throw;
            }
            // If the banner was disposed while the install was finishing, onExit is not called.
            if (IsDisposed) return;
            _fraction = 1;
            Invalidate();
            _onExit();
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling here makes the running install throw OperationCanceledException, which
            // RunAsync drops because IsDisposed is then true.
            if (disposing) _cts.Cancel();
            base.Dispose(disposing);
        }

        protected override void Draw(Graphics g)
        {
            // The card sits inside the shadow margins, offset by half a pixel so the 1-pixel
            // outline is crisp; a 300×84 banner gives the card (10.5, 6.5, 279, 63).
            var r = new RectangleF(M + 0.5f, MTop + 0.5f, Width - M * 2 - 1, Height - MTop - MBottom - 1);
            Gfx.Shadow(g, r, 20f, Gfx.Alpha(BrandColors.Blue, 18), 20f, 4f, false);
            using (var path = Gfx.Round(r, 20f))
            {
                using (var fill = new SolidBrush(Color.White)) g.FillPath(fill, path);
                using (var stroke = new Pen(BrandColors.Line, 1f)) g.DrawPath(stroke, path);
            }

            var badge = new RectangleF(r.X + 14f, r.Y + 12f, 36f, 36f);
            using (var soft = new SolidBrush(Gfx.Alpha(BrandColors.Orange, 26))) g.FillEllipse(soft, badge);
            // The 20-pixel glyph is centred in the 36-pixel badge: 8 + 20 + 8.
            Glyphs.Draw(g, Glyph.Rocket, new RectangleF(badge.X + 8f, badge.Y + 8f, 20f, 20f), BrandColors.Orange);

            float x = badge.Right + 12f;
            float w = Math.Max(10f, r.Right - 14f - x);
            Font title = F.B(15f);
            Font sub = F.M(13f);
            float th = Gfx.LineHeight(title);
            float sh = Gfx.LineHeight(sub);
            // Centres the title, a 2-pixel gap and the status line as one block on the badge's
            // vertical centre.
            float top = badge.Y + badge.Height / 2f - (th + 2f + sh) / 2f;
            Gfx.Text(g, "Обновление " + _info.LatestVersionName, title, BrandColors.Text, new RectangleF(x, top, w, th));
            Gfx.Text(g, Status(_fraction), sub, BrandColors.Muted, new RectangleF(x, top + th + 2f, w, sh));

            var track = new RectangleF(x, r.Bottom - 11f, w, 4f);
            using (var path = Gfx.Round(track, 2f))
            using (var b = new SolidBrush(BrandColors.BlueSoft))
                g.FillPath(b, path);
            // Without progress, only the empty track is drawn.
            if (_fraction <= 0) return;
            // The fill is the track width times the fraction capped at 1, and never narrower than
            // 4 pixels so its rounded ends still show; a 200-pixel track at 0.5 fills 100 pixels.
            using (var path = Gfx.Round(new RectangleF(track.X, track.Y, Math.Max(4f, track.Width * (float)Math.Min(1, _fraction)), track.Height), 2f))
            using (var b = new SolidBrush(BrandColors.Orange))
                g.FillPath(b, path);
        }
    }
}
