using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The launcher's jobs, through MainForm and its dialogs as Program.Main opens them, against the
// stand-in game server on 127.0.0.1 and the stand-in fifazf.exe beside the launcher.
public class LauncherTests {
    internal static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Set once by StartServer when the class is first initialized, so every test talks to the same
    /// server and its accounts; each INI a test writes points the launcher at this port.
    /// </summary>
    static readonly int Port = StartServer();

    static int StartServer() {
        int port = FreePort();
        HttpListener listener = GameServer.Start(port);
        // A background thread, so the endless Serve loop does not keep the test process alive
        // after the tests end.
        new Thread(() => GameServer.Serve(listener)) { IsBackground = true }.Start();
        return port;
    }

    /// <summary>
    /// Binding port 0 lets the system pick an unused port, which is read and then released; the
    /// status test uses such a port with nothing listening on it to get a failed connection.
    /// </summary>
    static int FreePort() {
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    static void Until(Func<bool> done) {
        // Polls up to 400 times at 25 ms, about 10 seconds, calling DoEvents so queued window
        // messages are processed while waiting; the final Assert fails the test if the condition
        // never became true.
        for (int i = 0; i < 400 && !done(); i++) { Application.DoEvents(); Thread.Sleep(25); }
        Assert.True(done());
    }

    static MainForm Open(string ini) {
        // Written before the form is built; the first test checks the saved username and language
        // right after Show.
        File.WriteAllText(Path.Combine(Dir, "FO3Play.ini"), ini);
        MainForm f = new MainForm();
        f.Show();
        return f;
    }

    /// <summary>
    /// The status line is taken to be the last Label among the form's direct controls, so adding a
    /// label after it changes what this reads.
    /// </summary>
    static string Status(Form f) { return f.Controls.OfType<Label>().Last().Text; }

    /// <summary>
    /// Fills text boxes in control-collection order; boxes past the given texts keep their text,
    /// and more texts than boxes throws.
    /// </summary>
    static void Fill(Form f, params string[] texts) {
        List<TextBox> boxes = f.Controls.OfType<TextBox>().ToList();
        for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
    }

    /// <summary>
    /// Register and LogsIn go straight to the server through Api, bypassing the forms, to set up or
    /// check accounts.
    /// </summary>
    static void Register(string name, string password) {
        Assert.True(Api.Ok(Api.Call(null, "/launcher/register", new Dictionary<string, object> {
            { "username", name }, { "password", password }, { "email", "" } })));
    }

    static bool LogsIn(string name, string password) {
        return Api.Ok(Api.Call(null, "/launcher/login", new Dictionary<string, object> { { "username", name }, { "password", password } }));
    }

    [Fact]
    public void OpensWithSavedUsernameAndLanguage() {
        using (MainForm f = Open("server=127.0.0.1:" + Port + "\nusername=tuan\nlang=en\n")) {
            Assert.Equal("tuan", f.Controls.OfType<TextBox>().First().Text);
            Assert.Equal("en", f.Controls.OfType<ComboBox>().Single().SelectedItem);
        }
    }

    [Fact]
    public void StatusLineTellsWhetherTheServerAnswers() {
        using (MainForm f = Open("server=127.0.0.1:" + Port + "\n")) {
            // Opening the form turns the INI's server=host:port into an https base address.
            Assert.Equal("https://127.0.0.1:" + Port, Api.Base);
            Until(() => Status(f) == "Máy chủ đang hoạt động.");
        }
        // Nothing listens on a freshly freed port, so the status line must report the failed
        // connection.
        using (MainForm f = Open("server=127.0.0.1:" + FreePort() + "\n"))
            Until(() => Status(f).StartsWith("Không kết nối được máy chủ"));
    }

    [Fact]
    public void RegisterRefusesDifferentPasswordsThenCreatesTheAccount() {
        using (MainForm f = Open("server=127.0.0.1:" + Port + "\n"))
        using (RegisterForm r = new RegisterForm(f)) {
            r.Show();
            // The two passwords differ, so the form shows the mismatch and LogsIn confirms that no
            // account was created.
            Fill(r, "Lan.99", "", "abcdef", "abcdeg");
            r.Controls.OfType<Button>().Single().PerformClick();
            Assert.Equal("Hai mật khẩu không khớp.", Status(r));
            Assert.False(LogsIn("lan.99", "abcdef"));

            Fill(r, "Lan.99", "", "abcdef", "abcdef");
            r.Controls.OfType<Button>().Single().PerformClick();
            // After success the message appears on the main form, not on the register form.
            Assert.Equal("Đã tạo tài khoản lan.99. Đăng nhập để chơi.", Status(f));
            Assert.True(LogsIn("lan.99", "abcdef"));
        }
    }

    [Fact]
    public void PasswordFormChangesThePassword() {
        using (MainForm f = Open("server=127.0.0.1:" + Port + "\n"))
        using (PasswordForm p = new PasswordForm(f)) {
            Register("minh", "cu1234");
            p.Show();
            // Username, current password, new password, in that box order.
            Fill(p, "minh", "cu1234", "moi5678");
            p.Controls.OfType<Button>().Single().PerformClick();
            Assert.Equal("Đã đổi mật khẩu.", Status(f));
            Assert.False(LogsIn("minh", "cu1234"));
            Assert.True(LogsIn("minh", "moi5678"));
        }
    }

    [Fact]
    public void PlayLogsInStartsTheGameAndRemembersTheChoices() {
        // The live Thai-named file holds {"th":1} and an .en.json copy holds {"en":1}; the
        // .orig.json is deleted first so the run starts from the same state. Choosing en must
        // leave the English content live, and choosing th afterwards must bring the Thai content
        // back.
        string lang = Path.Combine(Dir, "data", "ui", "external"), live = Path.Combine(lang, "LANGUAGESTRING_THA.json");
        string args = Path.Combine(Dir, "fifazf.args.txt"), ini = Path.Combine(Dir, "FO3Play.ini");
        Directory.CreateDirectory(lang);
        File.Delete(Path.Combine(lang, "LANGUAGESTRING_THA.orig.json"));
        File.WriteAllText(live, "{\"th\":1}");
        File.WriteAllText(Path.Combine(lang, "LANGUAGESTRING_THA.en.json"), "{\"en\":1}");
        File.Delete(args);
        Register("hoa", "matkhau1");

        using (MainForm f = Open("server=127.0.0.1:" + Port + "\n")) {
            Fill(f, "hoa", "sai-mat-khau");
            f.AcceptButton.PerformClick();
            Assert.Equal("Sai tên đăng nhập hoặc mật khẩu.", Status(f));
            Assert.False(File.Exists(args));

            Fill(f, "hoa", "matkhau1");
            // With this box checked the next MainForm refills the password box, yet the saved INI
            // must not contain the password in plain text; unchecking it later leaves an empty
            // password= line.
            f.Controls.OfType<CheckBox>().Single().Checked = true;
            f.Controls.OfType<ComboBox>().Single().SelectedItem = "en";
            f.AcceptButton.PerformClick();
            // The form shows this message once the started game process has exited.
            Until(() => Status(f) == "Game đã thoát.");
        }
        Assert.Matches("^pid \\d+ gameserver 127.0.0.1:" + Port + " .* token [0-9a-f]{32} .* maxwidth \\d+ maxheight \\d+ ", File.ReadAllText(args));
        Assert.Equal("{\"en\":1}", File.ReadAllText(live));
        string saved = File.ReadAllText(ini);
        Assert.Contains("username=hoa", saved);
        Assert.Contains("lang=en", saved);
        Assert.DoesNotContain("matkhau1", saved);

        // Built without Open, so it reads the INI saved by the previous run.
        using (MainForm f = new MainForm()) {
            f.Show();
            Assert.Equal("matkhau1", f.Controls.OfType<TextBox>().Last().Text);
            f.Controls.OfType<CheckBox>().Single().Checked = false;
            f.Controls.OfType<ComboBox>().Single().SelectedItem = "th";
            f.AcceptButton.PerformClick();
            Until(() => Status(f) == "Game đã thoát.");
        }
        Assert.Equal("{\"th\":1}", File.ReadAllText(live));
        // (?m) lets ^ and $ match at each line, and \r? accepts Windows line endings.
        Assert.Matches("(?m)^password=\r?$", File.ReadAllText(ini));
    }
}
