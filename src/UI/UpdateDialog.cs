/*
 * Builds a modal update dialog in code: one column holding the version title, a warning for
 * mandatory updates, a read-only notes box, a caption and a row of buttons. Each button runs its
 * action and then closes the dialog. A mandatory update offers only the download button. Escape
 * closes without calling any checker method, and ShowAndApply creates, shows and disposes the
 * dialog.
 */
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Yeni sürüm penceresi: sürüm (yeni / sizdeki), geçerli dildeki notlar, zorunluysa uyarısı. "İndir" izinli
/// indirme sayfasını tarayıcıda açar; "Şimdi değil" 24 saat erteler, "Bu sürümü atla" sürümü kalıcı yok sayar.
/// Zorunlu güncellemede erteleme/atlama etkisiz olduğundan (UpdateLogic.ShouldNotify) o iki düğme yoktur.
/// </summary>
public sealed class UpdateDialog : Form
{
    private UpdateDialog(UpdateChecker checker, UpdateInfo info)
    {
        float k = Theme.DpiOf(null) / 96f;
        int Px(int v) => (int)Math.Round(v * k);
        int inner = Px(440);
        Text = S.UpdWindow;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.Body;
        Padding = new Padding(Px(20), Px(16), Px(20), Px(16));

        var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        // Each line wraps at the inner width and leaves 10 scaled pixels below it.
        Label Line(string text, Font font, string? tag = null) =>
            new() { Text = text, Font = font, Tag = tag, AutoSize = true, MaximumSize = new Size(inner, 0), Margin = new Padding(0, 0, 0, Px(10)) };
        col.Controls.Add(Line(S.UpdTitle(info.VersionText, UpdateLogic.CurrentVersionText()), Theme.Subtitle));
        if (info.IsMandatory)
        {
            var warn = Line(S.UpdMandatory, Theme.BodyBold, "keep-color");
            warn.ForeColor = Theme.Danger;
            col.Controls.Add(warn);
        }
        var notes = info.Notes(S.IsTurkish);
        col.Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
            Text = (string.IsNullOrWhiteSpace(notes) ? S.UpdNoNotes : notes).Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Size = new Size(inner, Px(140)), Margin = new Padding(0, 0, 0, Px(10)), AccessibleName = S.UpdWindow,
        });
        col.Controls.Add(Line(S.UpdOpensBlog, Theme.Caption, "muted"));

        // Right-to-left flow puts the first added button, download, at the far right, with later
        // ones to its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        void Add(ThemedButton b, Action act)
        {
            b.Margin = new Padding(Px(8), 0, 0, 0);
            b.Click += (_, _) => { act(); Close(); };
            buttons.Controls.Add(b);
        }
        var download = Theme.PrimaryButton(S.UpdDownload, "\uE896");
        Add(download, () => ExternalLink.Open(info.Url(S.IsTurkish)));
        if (!info.IsMandatory)
        {
            Add(Theme.SecondaryButton(S.UpdLater, null), () => checker.Snooze(info));
            Add(Theme.SecondaryButton(S.UpdSkip, null), () => checker.Skip(info));
        }
        col.Controls.Add(buttons);
        Controls.Add(col);
        // Enter triggers the download.
        AcceptButton = download;
        ActiveControl = download;   // odak notlarda olsaydı metin seçili görünürdü
        // KeyPreview lets the form see Escape before the focused control does.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };   // kapatmak bir seçim değildir
        Theme.Apply(this);
        // The client height follows the column's preferred height at the inner width, so a wrapped
        // title or warning enlarges the dialog.
        ClientSize = new Size(inner + Padding.Horizontal, col.GetPreferredSize(new Size(inner, 0)).Height + Padding.Vertical);
    }

    /// <summary>Pencereyi kalıcı (modal) gösterir ve kullanıcının seçimini <paramref name="checker"/>'a uygular.</summary>
    public static void ShowAndApply(IWin32Window? owner, UpdateChecker checker, UpdateInfo info)
    {
        using var dialog = new UpdateDialog(checker, info);
        if (owner is null) dialog.ShowDialog(); else dialog.ShowDialog(owner);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyWindowChrome(this);
    }
}
