/*
 * Builds the launcher's login window and its two account dialogs, which all talk to the game
 * server through Api. Saved values are kept in FO3Play.ini next to the executable. On start the
 * window loads those values, and once it is shown it refreshes the desktop shortcut and checks the
 * server. Play logs in, saves the settings, swaps the language file, then starts fifazf.exe with
 * the returned token, keeping this window minimized until the game exits. The register and
 * password dialogs take the main window's server address and report success on its status line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

class MainForm : Form {
    const string DefaultServer = "game-server.example:8080";
    /// <summary>
    /// Shared palette, also read by SmallForm so that the dialogs match the main window.
    /// </summary>
    public static readonly Color Bg = Color.FromArgb(18, 24, 22);
    public static readonly Color FieldBg = Color.FromArgb(28, 36, 33);
    public static readonly Color Accent = Color.FromArgb(46, 160, 98);
    public static readonly Color Fg = Color.FromArgb(230, 236, 233);
    public static readonly Color Muted = Color.FromArgb(150, 162, 156);

    readonly string dir;
    readonly Settings ini;
    string serverAddr;
    TextBox user, pass;
    CheckBox remember;
    ComboBox lang;
    Label status;
    Button play;

    public MainForm() {
        dir = AppDomain.CurrentDomain.BaseDirectory;
        ini = new Settings(Path.Combine(dir, "FO3Play.ini"));
        Text = "FO3 Play";
        ClientSize = new Size(420, 408);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg; ForeColor = Fg;
        Font = new Font("Segoe UI", 10f);

        Label title = new Label() { Text = "FO3 Play", Font = new Font("Segoe UI Semibold", 20f), AutoSize = true, Location = new Point(28, 20) };
        Label sub = new Label() { Text = "Máy chủ riêng của cộng đồng - đăng nhập để chơi", ForeColor = Muted, AutoSize = true, Location = new Point(30, 62) };
        Controls.Add(title); Controls.Add(sub);

        // Running vertical position for the layout. Tracing it: user field at 100, password at 162
        // (each AddField adds 62), checkbox at 224, play button at 264, links at 322, status at
        // 356. The 44-pixel status label therefore ends at 400, inside the 408-pixel client
        // height.
        int y = 100;
        serverAddr = ini.Get("server", DefaultServer);
        // Api.Base is replaced only when the ini holds a non-empty server. Otherwise Base keeps
        // its built-in value, while serverAddr still falls back to DefaultServer for the game
        // arguments.
        if (ini.Get("server", "") != "") Api.Base = "https://" + serverAddr;
        user = AddField("Tên đăng nhập", ref y, ini.Get("username", ""), false);
        pass = AddField("Mật khẩu", ref y, Unprotect(ini.Get("password", "")), true);

        // Ticked whenever a saved password entry exists, even if Unprotect could not decrypt it.
        remember = new CheckBox() { Text = "Nhớ mật khẩu", Checked = ini.Get("password", "") != "", AutoSize = true, Location = new Point(30, y), ForeColor = Muted };
        Controls.Add(remember);

        Label langLabel = new Label() { Text = "Ngôn ngữ game", ForeColor = Muted, AutoSize = true, Location = new Point(220, y + 2) };
        Controls.Add(langLabel);
        lang = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(320, y - 2), Width = 70, BackColor = FieldBg, ForeColor = Fg, FlatStyle = FlatStyle.Flat };
        lang.Items.AddRange(new object[] { "vi", "en", "th" });
        // A saved code that is not in the list leaves SelectedIndex at -1, so the next line falls
        // back to the first item, "vi".
        lang.SelectedItem = ini.Get("lang", "vi");
        if (lang.SelectedIndex < 0) lang.SelectedIndex = 0;
        Controls.Add(lang);

        y += 40;
        play = new Button() { Text = "ĐĂNG NHẬP VÀ CHƠI", Location = new Point(30, y), Size = new Size(360, 46), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 11f) };
        play.FlatAppearance.BorderSize = 0;
        play.Click += (s, e) => Play();
        Controls.Add(play);
        AcceptButton = play;

        y += 58;
        LinkLabel reg = LinkButton("Đăng ký tài khoản", new Point(30, y));
        reg.Click += (s, e) => new RegisterForm(this).ShowDialog(this);
        LinkLabel chg = LinkButton("Đổi mật khẩu", new Point(160, y));
        chg.Click += (s, e) => new PasswordForm(this).ShowDialog(this);
        LinkLabel chk = LinkButton("Kiểm tra máy chủ", new Point(275, y));
        chk.Click += (s, e) => CheckServer();

        y += 34;
        status = new Label() { Text = "", ForeColor = Muted, Location = new Point(30, y), Size = new Size(360, 44) };
        Controls.Add(status);

        // Runs after the window is visible, so the messages from the shortcut step and the server
        // check appear on the status label.
        Shown += (s, e) => {
            EnsureDesktopShortcut();
            CheckServer();
        };
    }

    // Tạo (hoặc cập nhật) biểu tượng "FO3 Play" ngoài Desktop, trỏ tới FO3Play.exe,
    // dùng icon của game. Chỉ ghi lại đĩa nếu đường dẫn thực sự thay đổi.
    void EnsureDesktopShortcut() {
        try {
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FO3 Play.lnk");
            string target = Path.Combine(dir, "FO3Play.exe");
            // Skips the work only when the link exists and the ini records the same target. Moving
            // the game folder changes the target, so the link is rewritten.
            if (File.Exists(link) && ini.Get("shortcut", "") == target) return;
            // The shortcut is built through the WScript.Shell COM object using late-bound
            // InvokeMember calls, so no interop assembly is referenced.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { target });
            // BaseDirectory normally ends in a backslash, which is trimmed for the shortcut's
            // working folder.
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { dir.TrimEnd('\\') });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { "FO3 Play - đăng nhập và vào game" });
            // ",0" picks the first icon resource inside fifazf.exe.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { Path.Combine(dir, "fifazf.exe") + ",0" });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
            // The target is recorded only after Save succeeds, so a failed attempt is retried on
            // the next start.
            ini.Set("shortcut", target); ini.Save();
            Say("Đã tạo biểu tượng \"FO3 Play\" ngoài Desktop.", false);
        } catch { /* không tạo được shortcut thì bỏ qua, không ảnh hưởng tới play */ }
    }

    /// <summary>
    /// Read by the dialogs and inserted into the game's command line.
    /// </summary>
    public string Server { get { return serverAddr; } }

    /// <summary>
    /// Places a label at y and the text box 22 pixels below it, then advances y by 62 through the
    /// ref parameter.
    /// </summary>
    TextBox AddField(string label, ref int y, string value, bool secret) {
        Controls.Add(new Label() { Text = label, ForeColor = Muted, AutoSize = true, Location = new Point(30, y) });
        TextBox t = new TextBox() { Text = value, Location = new Point(30, y + 22), Width = 360, BackColor = FieldBg, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret };
        Controls.Add(t);
        y += 62;
        return t;
    }

    LinkLabel LinkButton(string text, Point p) {
        LinkLabel l = new LinkLabel() { Text = text, AutoSize = true, Location = p, LinkColor = Accent, ActiveLinkColor = Fg };
        Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Errors are shown in red, other messages in the muted color. Refresh repaints at once, so
    /// text such as the logging-in message is visible before the blocking request that follows.
    /// </summary>
    public void Say(string text, bool error) {
        status.ForeColor = error ? Color.FromArgb(240, 120, 110) : Muted;
        status.Text = text;
        status.Refresh();
    }

    void CheckServer() {
        try {
            Dictionary<string, object> r = Api.Call(Server, "/launcher/status", null);
            // A reply whose "result" is not true counts as an odd answer and is shown as an error.
            // Any exception, including a network failure or an unparsable reply, gives the
            // cannot-connect message.
            Say(Api.Ok(r) ? "Máy chủ đang hoạt động." : "Máy chủ trả lời lạ.", !Api.Ok(r));
        } catch {
            Say("Không kết nối được máy chủ. Kiểm tra mạng hoặc thử lại sau.", true);
        }
    }

    void Play() {
        string exe = Path.Combine(dir, "fifazf.exe");
        // Checked first: the launcher must sit in the same folder as fifazf.exe.
        if (!File.Exists(exe)) { Say("Không thấy fifazf.exe: hãy đặt FO3Play.exe trong thư mục game.", true); return; }
        // The username is trimmed before the emptiness test, but the password is not. So a
        // password of only spaces passes this check.
        if (user.Text.Trim() == "" || pass.Text == "") { Say("Nhập tên đăng nhập và mật khẩu.", true); return; }
        // Disabled to block a second launch. Every failure path below, and the game's exit, turn
        // it back on.
        play.Enabled = false;
        try {
            Say("Đang đăng nhập...", false);
            Dictionary<string, object> r = Api.Call(Server, "/launcher/login", new Dictionary<string, object> {
                { "username", user.Text.Trim() }, { "password", pass.Text }
            });
            // Shows the server's "reason" text. If the key is missing, Str returns "" and the
            // label is cleared.
            if (!Api.Ok(r)) { Say(Api.Str(r, "reason"), true); play.Enabled = true; return; }
            string token = Api.Str(r, "token");

            // Settings are written only after a successful login. The password is stored encrypted
            // when "remember" is ticked and blanked otherwise.
            ini.Set("username", user.Text.Trim());
            ini.Set("password", remember.Checked ? Protect(pass.Text) : "");
            ini.Set("lang", (string)lang.SelectedItem);
            ini.Save();

            // Runs before the game starts so that it reads the chosen language file.
            ApplyLanguage((string)lang.SelectedItem);

            // Passes the launcher's own process id, the server address, the login token and the
            // primary screen size. For example, a 1920x1080 screen gives "maxwidth 1920 maxheight
            // 1080".
            string args = string.Format(
                "pid {0} gameserver {1} protocol http dumptruck 127.0.0.1 dbglog 1 region th token {2} accnt 1 dlang 0 maxwidth {3} maxheight {4} maxquality 3",
                Process.GetCurrentProcess().Id, Server, token,
                Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.WorkingDirectory = dir;
            // Shell execution must be off for EnvironmentVariables to apply to the child process.
            psi.UseShellExecute = false;
            // The RunAsInvoker compatibility layer has Windows start the game at the launcher's
            // privilege level, without an elevation prompt.
            psi.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
            Process game = Process.Start(psi);
            Say("Game đang chạy. Giữ cửa sổ này mở trong lúc chơi.", false);
            WindowState = FormWindowState.Minimized;
            // Exited is raised only with EnableRaisingEvents on. It fires off the UI thread, so
            // BeginInvoke moves the restore and the status update back onto the form's thread.
            game.EnableRaisingEvents = true;
            game.Exited += (s, e) => BeginInvoke(new Action(() => { WindowState = FormWindowState.Normal; Say("Game đã thoát.", false); play.Enabled = true; }));
        } catch (Exception ex) {
            Say("Lỗi: " + ex.Message, true);
            play.Enabled = true;
        }
    }

    // Bản Thái gốc được giữ lại lần đầu trong LANGUAGESTRING_THA.orig.json,
    // hễ chọn ngôn ngữ khác thì sao chép bản dịch tương ứng đè lên LANGUAGESTRING_THA.json.
    void ApplyLanguage(string code) {
        try {
            string locale = Path.Combine(dir, "data\\ui\\external");
            string live = Path.Combine(locale, "LANGUAGESTRING_THA.json");
            string orig = Path.Combine(locale, "LANGUAGESTRING_THA.orig.json");
            // Without the live Thai file there is nothing to replace, so no backup is made either.
            if (!File.Exists(live)) return;
            // The backup is made once only, so later overwrites never replace the original Thai
            // text.
            if (!File.Exists(orig)) File.Copy(live, orig);
            // "th" restores the backup. For example, "en" copies LANGUAGESTRING_THA.en.json over
            // the live file. A missing translation leaves the live file as it is.
            string src = (code == "th") ? orig : Path.Combine(locale, "LANGUAGESTRING_THA." + code + ".json");
            if (File.Exists(src)) File.Copy(src, live, true);
        } catch { /* thiếu file ngôn ngữ thì vẫn chơi được */ }
    }

    static string Protect(string s) {
        if (s == "") return "";
        byte[] data = Encoding.UTF8.GetBytes(s);
        // DPAPI with CurrentUser scope, so only the same Windows account can decrypt it. Base64
        // keeps the bytes storable as one ini line.
        byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    static string Unprotect(string s) {
        try {
            if (s == "") return "";
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        } catch { return ""; }
    }
}

/// <summary>
/// Base for the account dialogs. Fields stack from y=20, adding 60 each. Finish must be called
/// last: it places the button at the current y, creates msg and sizes the window.
/// </summary>
class SmallForm : Form {
    protected readonly MainForm main;
    protected Label msg;
    protected int y = 20;
    public SmallForm(MainForm m, string title) {
        main = m;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = MainForm.Bg; ForeColor = MainForm.Fg;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(360, 100);
    }
    protected TextBox Field(string label, bool secret) {
        Controls.Add(new Label() { Text = label, ForeColor = MainForm.Muted, AutoSize = true, Location = new Point(20, y) });
        TextBox t = new TextBox() { Location = new Point(20, y + 22), Width = 320, BackColor = MainForm.FieldBg, ForeColor = this.ForeColor, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret };
        Controls.Add(t);
        y += 60;
        return t;
    }
    protected Button Finish(string text) {
        Button b = new Button() { Text = text, Location = new Point(20, y), Size = new Size(320, 40), FlatStyle = FlatStyle.Flat, BackColor = MainForm.Accent, ForeColor = Color.White };
        b.FlatAppearance.BorderSize = 0;
        Controls.Add(b);
        AcceptButton = b;
        msg = new Label() { Location = new Point(20, y + 48), Size = new Size(320, 40), ForeColor = Color.FromArgb(240, 120, 110) };
        Controls.Add(msg);
        // For RegisterForm's four fields, y reaches 260, so the button sits at 260, msg at 308 and
        // the client height becomes 356.
        ClientSize = new Size(360, y + 96);
        return b;
    }
}

class RegisterForm : SmallForm {
    public RegisterForm(MainForm m) : base(m, "Đăng ký tài khoản") {
        TextBox name = Field("Tên đăng nhập (3-20 ký tự: a-z, 0-9, _ . -)", false);
        TextBox email = Field("Email (không bắt buộc)", false);
        TextBox p1 = Field("Mật khẩu (ít nhất 6 ký tự)", true);
        TextBox p2 = Field("Nhập lại mật khẩu", true);
        Finish("Tạo tài khoản").Click += (s, e) => {
            // Only the match of the two passwords is checked before sending. Any other refusal
            // arrives as the server's reason in msg.
            if (p1.Text != p2.Text) { msg.Text = "Hai mật khẩu không khớp."; return; }
            try {
                Dictionary<string, object> r = Api.Call(main.Server, "/launcher/register", new Dictionary<string, object> {
                    { "username", name.Text.Trim() }, { "password", p1.Text }, { "email", email.Text.Trim() }
                });
                if (!Api.Ok(r)) { msg.Text = Api.Str(r, "reason"); return; }
                // The confirmation shows the name lowercased and closes the dialog. Failures keep
                // it open with the message below the button.
                main.Say("Đã tạo tài khoản " + name.Text.Trim().ToLower() + ". Đăng nhập để chơi.", false);
                Close();
            } catch (Exception ex) { msg.Text = "Lỗi: " + ex.Message; }
        };
    }
}

class PasswordForm : SmallForm {
    public PasswordForm(MainForm m) : base(m, "Đổi mật khẩu") {
        TextBox name = Field("Tên đăng nhập", false);
        TextBox old = Field("Mật khẩu hiện tại", true);
        TextBox p1 = Field("Mật khẩu mới", true);
        Finish("Đổi mật khẩu").Click += (s, e) => {
            try {
                // Sends the current password under "password" and the new one under "newpassword";
                // the dialog closes only when the server reports success.
                Dictionary<string, object> r = Api.Call(main.Server, "/launcher/password", new Dictionary<string, object> {
                    { "username", name.Text.Trim() }, { "password", old.Text }, { "newpassword", p1.Text }
                });
                if (!Api.Ok(r)) { msg.Text = Api.Str(r, "reason"); return; }
                main.Say("Đã đổi mật khẩu.", false);
                Close();
            } catch (Exception ex) { msg.Text = "Lỗi: " + ex.Message; }
        };
    }
}
