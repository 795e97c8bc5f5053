/*
 * Builds the activation dialog, which shows this machine's code, lets the user paste a license
 * token or import it from a file, and returns OK, Retry or Cancel to the caller. A fixed-width
 * teal column on the left holds the payment QR image and contact link. A scrollable column on the
 * right holds the form itself. Paste, import and the activate button all fill licenseInput, and
 * ActivateCode trims it, refreshes TrustedTime and hands it to LicenseClient.Install. All status
 * text goes through Feedback into the single message label, so only the latest outcome is ever
 * visible.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TiktokVideoLab;

// 注册界面。
internal sealed class RegistrationForm : Form {
    private static readonly Color Ink = Color.FromArgb(24, 49, 54), Teal = Color.FromArgb(21, 75, 72);
    private readonly TextBox code;
    private readonly TextBox licenseInput;
    private readonly Label message;
    private readonly PictureBox qr;
    internal RegistrationForm(string reason) {
        code = new TextBox {
            ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(242, 246, 246), Dock = DockStyle.Fill
        };
        // The 32768-character limit matches the checks in PasteCode and ImportCode. MaxLength only
        // limits typing, so text set from code has to be checked separately.
        licenseInput = new TextBox {
            Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(247, 249, 249), AccessibleName = "授权码",
            PlaceholderText = "在这里粘贴完整授权码", MaxLength = 32768 };
        // Mnemonics are off so that an ampersand in the reason or feedback text shows literally
        // instead of becoming an underline.
        message = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(86, 107, 109), UseMnemonic = false };
        qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, BackColor = Color.White };
        Text = "tiktok 视频分析台 · 软件授权"; Font = new Font("Microsoft YaHei UI", 10F);
        ForeColor = Ink; BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 650); MinimumSize = new Size(880, 650);
        using (var icon = typeof(RegistrationForm).Assembly.GetManifestResourceStream("app-icon.ico"))
            if (icon != null) Icon = new Icon(icon);
        var shell = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var left = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = Teal, ForeColor = Color.White, Margin = Padding.Empty,
            Padding = new Padding(26, 24, 26, 20)
        };
        // Six fixed rows plus the percent row below make up the seven rows in RowCount. The
        // 280-pixel row holds the QR panel, and the last row takes any remaining height for the
        // contact link.
        foreach (var h in new[] { 70, 24, 280, 48, 38, 54 }) left.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        left.Controls.Add(new Label { Text = "tiktok视频分析台", Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        left.Controls.Add(new Label { Text = "视频质量分析与处理", Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(189, 217, 208) }, 0, 1);
        var qrPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8),
            Margin = new Padding(0, 12, 0, 0) };
        qrPanel.Controls.Add(qr);
        left.Controls.Add(qrPanel, 0, 2);
        left.Controls.Add(new Label { Text = "¥ 2,800", Font = new Font(Font.FontFamily, 25F, FontStyle.Bold),
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        left.Controls.Add(new Label { Text = "订阅价格 2800 元/年", Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(189, 217, 208), TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
        left.Controls.Add(new Label { Text = "付款后，请将机器码\n及付款截图发送至下方邮箱。",
            Dock = DockStyle.Fill, ForeColor = Color.FromArgb(218, 234, 229) }, 0, 5);
        var mail = new LinkLabel { Text = "support@license.example", AutoSize = true,
            LinkColor = Color.White, ActiveLinkColor = Color.FromArgb(162, 221, 202), LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 12, 0, 0) };
        mail.LinkClicked += (_, _) => Copy("support@license.example", "联系邮箱已复制。");
        left.Controls.Add(mail, 0, 6);
        // The image is copied into a new Bitmap so the resource stream can be closed right away.
        // The copy is owned by this form and released in Dispose.
        using (var imageStream = typeof(RegistrationForm).Assembly.GetManifestResourceStream("registration-qr.png"))
        using (var image = Image.FromStream(imageStream!)) qr.Image = new Bitmap(image);

        var form = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        var content = new TableLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = 10, Padding = new Padding(32, 30, 32, 20), Margin = Padding.Empty };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Ten fixed heights, one for each of the ten content rows. With AutoSize on, the content
        // grows to their sum plus padding, and the outer panel scrolls when the window is shorter.
        foreach (var h in new[] { 48, 44, 30, 58, 42, 126, 40, 58, 58, 40 })
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        content.Controls.Add(new Label { Text = "激活软件", Font = new Font(Font.FontFamily, 24F, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        content.Controls.Add(new Label { Text = "粘贴授权码或导入 license 文件，即可开始使用。",
            Dock = DockStyle.Fill, ForeColor = Color.FromArgb(86, 107, 109) }, 0, 1);
        content.Controls.Add(new Label { Text = "本机机器码", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        var codeRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(12, 12, 8, 8),
            Margin = new Padding(0, 0, 0, 6), BackColor = Color.FromArgb(242, 246, 246) };
        codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
        codeRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The machine code is read once when the form is built. The text box is read-only so it
        // can still be selected and copied by hand when the clipboard fails.
        code.Font = new Font("Consolas", 9.5F); code.Text = LicenseClient.MachineCode();
        code.AccessibleName = "本机机器码";
        var copy = Button("复制", false); copy.Padding = Padding.Empty; copy.Click += (_, _) => Copy(code.Text, "机器码已复制，可发送至联系邮箱。");
        codeRow.Controls.Add(code, 0, 0);
        codeRow.Controls.Add(copy, 1, 0);
        content.Controls.Add(codeRow, 0, 3);
        content.Controls.Add(new Label { Text = "授权码", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(0, 0, 0, 8) }, 0, 4);
        var inputPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), Margin = Padding.Empty,
            BackColor = Color.FromArgb(247, 249, 249), BorderStyle = BorderStyle.FixedSingle };
        inputPanel.Controls.Add(licenseInput);
        content.Controls.Add(inputPanel, 0, 5);
        var pasteLink = new LinkLabel { Text = "从剪贴板粘贴", AutoSize = true, LinkColor = Teal,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 10, 0, 0) };
        pasteLink.LinkClicked += (_, _) => PasteCode();
        content.Controls.Add(pasteLink, 0, 6);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var activate = Button("激活软件", true); activate.Margin = new Padding(0, 6, 10, 6);
        var import = Button("导入 license 文件", false); import.Margin = new Padding(0, 6, 0, 6);
        activate.Click += (_, _) => ActivateCode();
        import.Click += (_, _) => ImportCode();
        actions.Controls.Add(activate, 0, 0); actions.Controls.Add(import, 1, 0);
        content.Controls.Add(actions, 0, 7);
        message.Text = reason; message.Padding = new Padding(0, 10, 0, 0);
        content.Controls.Add(message, 0, 8);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var trial = new LinkLabel { Text = "体验演示", AutoSize = true, LinkColor = Teal,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 8, 22, 0) };
        // Retry is the demo path: Main treats it as not licensed and still opens the main window.
        trial.LinkClicked += (_, _) => { DialogResult = DialogResult.Retry; Close(); };
        var exit = new LinkLabel { Text = "退出软件", AutoSize = true, LinkColor = Color.FromArgb(105, 121, 124),
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 8, 0, 0) };
        exit.LinkClicked += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bottom.Controls.Add(trial); bottom.Controls.Add(exit); content.Controls.Add(bottom, 0, 9);
        form.Controls.Add(content);
        shell.Controls.Add(left, 0, 0); shell.Controls.Add(form, 1, 0);
        Controls.Add(shell);
        // Fits the window to the working area of its current screen. MinimumSize is lowered first,
        // because otherwise the old 880x650 minimum would stop Size from shrinking. For example,
        // on a 1280x600 working area the minimum becomes 880x600, the height is clamped to 600,
        // and the top edge lands at area.Top.
        Load += (_, _) => {
            var area = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(880, area.Width), Math.Min(650, area.Height));
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        };
    }
    /// <summary>
    /// Primary buttons get a solid teal fill and no border. Secondary buttons are white with teal
    /// text and a one-pixel grey border.
    /// </summary>
    private Button Button(string text, bool primary) {
        var button = new Button {
            Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = primary ? Teal : Color.White, ForeColor = primary ? Color.White : Teal,
            UseVisualStyleBackColor = false, Padding = new Padding(4) };
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(207, 220, 219);
        return button;
    }
    /// <summary>
    /// The clipboard can throw ExternalException when another process holds it. In that case the
    /// user is told to copy by hand and nothing else changes.
    /// </summary>
    private void Copy(string text, string feedback) {
        try { Clipboard.SetText(text); Feedback(feedback, false); }
        catch (ExternalException) { Feedback("剪贴板暂不可用，请选中文字手动复制。", true); }
    }
    private void PasteCode() {
        try {
            if (!Clipboard.ContainsText()) { Feedback("剪贴板中没有文字。", true); return; }
            var text = Clipboard.GetText();
            // Text assigned from code bypasses MaxLength, so over-long clipboard text is rejected
            // here instead of being cut off silently.
            if (text.Length > 32768) { Feedback("授权码过长，请检查复制的内容。", true); return; }
            licenseInput.Text = text.Trim(); licenseInput.Focus();
            Feedback("授权码已粘贴，请点击激活软件。", false);
        } catch (ExternalException) {
            Feedback("剪贴板暂不可用，可在输入框按 Ctrl+V。", true);
        }
    }
    private void ImportCode() {
        using var dialog = new OpenFileDialog { Filter = "授权文件|*.license;*.json|所有文件|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try {
            // The size is checked in bytes before reading. The ArgumentException thrown here is
            // caught below, and its message is shown as the feedback text.
            if (new FileInfo(dialog.FileName).Length > 32768) throw new ArgumentException("授权文件过大。");
            licenseInput.Text = File.ReadAllText(dialog.FileName);
            // Activation starts straight away after import. ActivateCode trims the file text and
            // handles its own failures, so none of them reach the catches below.
            ActivateCode();
        }
        catch (IOException) { Feedback("读取文件失败，请重新选择授权文件。", true); }
        catch (UnauthorizedAccessException) { Feedback("无法读取该文件，请检查文件权限。", true); }
        catch (ArgumentException error) { Feedback(error.Message, true); }
    }
    /// <summary>
    /// This is async void because it runs from click handlers, so every expected failure has to be
    /// caught here. The whole form is disabled during the awaited time refresh, which blocks double
    /// clicks and closing midway. On success the dialog returns OK. Any failure leaves it open with
    /// a message.
    /// </summary>
    private async void ActivateCode() {
        var token = licenseInput.Text.Trim();
        if (token.Length == 0) { Feedback("请先粘贴授权码或导入 license 文件。", true); licenseInput.Focus(); return; }
        try {
            Enabled = false; Feedback("正在验证网络时间和授权…", false);
            // The time refresh runs first, so the token is installed only after it completes. If
            // the refresh throws InvalidOperationException, its message is shown by the catch
            // below.
            await TrustedTime.RefreshAsync(); LicenseClient.Install(token);
            DialogResult = DialogResult.OK;
            Close();
        }
        // 校验失败不算软件故障，保持窗口便于客户更换授权文件。
        catch (Exception error) when (error is CryptographicException or FormatException or System.Text.Json.JsonException or ArgumentException) {
            Feedback("授权码无效、已到期或与本机不匹配，请核对后重试。", true);
        }
        catch (IOException) { Feedback("保存授权失败，请检查磁盘空间后重试。", true); }
        catch (UnauthorizedAccessException) { Feedback("保存授权失败，请检查当前用户目录权限。", true); }
        catch (InvalidOperationException error) { Feedback(error.Message, true); }
        finally { if (!IsDisposed) Enabled = true; }
    }
    private void Feedback(string text, bool error) {
        message.Text = text; message.ForeColor = error ? Color.FromArgb(166, 63, 54) : Teal;
    }
    /// <summary>
    /// The PictureBox does not dispose its Image, so the bitmap copy made in the constructor is
    /// released here.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) qr.Image?.Dispose(); base.Dispose(disposing); }
}
