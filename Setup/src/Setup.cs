using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

static class SetupProgram
{
    /// <summary>
    /// Windows Forms and the COM shell objects used for the folder dialog and the shortcuts need a
    /// single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // This has to run before any window is created, so it stays ahead of constructing
        // SetupForm.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

/// <summary>
/// The constructor lays out the controls and pre-fills the folder box from DetectGame. The install
/// button runs Install, which checks the folder, writes the embedded files, creates two shortcuts,
/// offers to start the launcher and then closes the form.
/// </summary>
class SetupForm : Form
{
    static readonly Color Bg = Color.FromArgb(10, 22, 17);
    static readonly Color FieldBg = Color.FromArgb(19, 40, 31);
    static readonly Color Accent = Color.FromArgb(61, 220, 132);
    static readonly Color Fg = Color.FromArgb(234, 243, 238);
    static readonly Color Muted = Color.FromArgb(147, 168, 157);

    /// <summary>
    /// Kept as fields because Browse, Say and Install reach these controls after the constructor
    /// has finished.
    /// </summary>
    TextBox folder;
    Label status;
    Button install;

    public SetupForm()
    {
        Text = "Cài đặt FO3 Play";
        ClientSize = new Size(480, 300);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        ForeColor = Fg;
        Font = new Font("Segoe UI", 10);

        Controls.Add(new Label
        {
            Text = "FO3 Play",
            Font = new Font("Segoe UI Semibold", 20),
            AutoSize = true,
            Location = new Point(28, 18)
        });
        Controls.Add(new Label
        {
            Text = "Cài launcher vào thư mục game FO3 và tạo biểu tượng ngoài Desktop.",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(30, 60)
        });
        Controls.Add(new Label
        {
            Text = "Thư mục game (có fifazf.exe)",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(30, 100)
        });
        // Text is empty when DetectGame finds no candidate, and that empty value is what triggers
        // the hint at the end of the constructor.
        folder = new TextBox
        {
            Location = new Point(30, 124),
            Width = 330,
            BackColor = FieldBg,
            ForeColor = Fg,
            BorderStyle = BorderStyle.FixedSingle,
            Text = DetectGame()
        };
        Controls.Add(folder);

        var browse = new Button
        {
            Text = "Chọn...",
            Location = new Point(370, 122),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Fg
        };
        browse.FlatAppearance.BorderColor = Color.FromArgb(31, 58, 46);
        browse.Click += (s, e) => Browse();
        Controls.Add(browse);

        install = new Button
        {
            Text = "CÀI ĐẶT",
            Location = new Point(30, 172),
            Size = new Size(420, 46),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.FromArgb(4, 20, 11),
            Font = new Font("Segoe UI Semibold", 11)
        };
        install.FlatAppearance.BorderSize = 0;
        install.Click += (s, e) => Install();
        Controls.Add(install);
        // Pressing Enter anywhere on the form runs Install.
        AcceptButton = install;

        status = new Label
        {
            Location = new Point(30, 230),
            Size = new Size(420, 56),
            ForeColor = Muted
        };
        Controls.Add(status);

        if (folder.Text == "") Say("Chưa tìm thấy thư mục game. Bấm \"Chọn...\" để chỉ tới thư mục có fifazf.exe.", false);
    }

    // Tự dò thư mục game: Setup.exe thường nằm cạnh fifazf.exe.
    static string DetectGame()
    {
        // The base directory normally ends with a backslash, so trimming it keeps the returned
        // path tidy when it is shown in the text box.
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string[] candidates = {
            dir, Path.Combine(dir, "fo3-client"), Path.Combine(dir, "FO3"),
            @"C:\Games\FO3", @"D:\Games\FO3", @"E:\Games\FO3", @"C:\FO3", @"D:\FO3",
            @"C:\Games\FOVN-Private", @"D:\Games\FOVN-Private", @"E:\Games\FOVN-Private"
        };
        // The first folder that holds the game executable wins, so the setup's own folder and its
        // subfolders are checked before the fixed drive paths.
        foreach (var c in candidates)
            if (File.Exists(Path.Combine(c, "fifazf.exe"))) return c;
        return "";
    }

    void Browse()
    {
        // The box changes only on OK, so cancelling keeps whatever was typed or detected.
        using (var fd = new FolderBrowserDialog { Description = "Chọn thư mục game FO3 (có fifazf.exe)" })
            if (fd.ShowDialog(this) == DialogResult.OK) folder.Text = fd.SelectedPath;
    }

    void Say(string text, bool error)
    {
        status.ForeColor = error ? Color.FromArgb(255, 120, 110) : Muted;
        status.Text = text;
        // Refresh repaints the label at once instead of waiting for the next message-loop pass.
        status.Refresh();
    }

    static void Extract(string resource, string dest)
    {
        // Creates missing parent folders, such as the nested locale folder, and does nothing if
        // they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // The resource name is the embedded file's logical name, not a path. File.Create
        // overwrites an existing file, so a reinstall replaces the launcher and the JSON files.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream f = File.Create(dest))
            s.CopyTo(f);
    }

    void Install()
    {
        // Normalises the typed path, so "D:\Games\FO3\ " becomes "D:\Games\FO3" before it is
        // combined.
        string dir = folder.Text.Trim().TrimEnd('\\');
        // Validating before any write means a wrong folder leaves nothing half-installed.
        if (!File.Exists(Path.Combine(dir, "fifazf.exe")))
        {
            Say("Thư mục này không có fifazf.exe.", true);
            return;
        }
        try
        {
            // Disabling blocks a second click while files are copied. Only the catch blocks turn
            // it back on, because success closes the form.
            install.Enabled = false;
            string play = Path.Combine(dir, "FO3Play.exe");
            Extract("FO3Play.exe", play);
            string locale = Path.Combine(dir, "data", "ui", "external");
            Extract("vi.json", Path.Combine(locale, "LANGUAGESTRING_THA.vi.json"));
            Extract("en.json", Path.Combine(locale, "LANGUAGESTRING_THA.en.json"));

            // Lối tắt ngoài Desktop + lối tắt trong Start Menu, đều trỏ vào FO3Play.exe.
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FO3 Play.lnk"), play, dir);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FO3 Play.lnk"), play, dir);

            Say("Đã cài xong. Biểu tượng \"FO3 Play\" đã có ngoài Desktop.", false);
            if (MessageBox.Show(this, "Cài đặt xong! Mở FO3 Play để đăng ký / đăng nhập ngay?", "FO3 Play",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(play) { WorkingDirectory = dir });
            // Closing the only form ends Application.Run, so the setup process exits.
            Close();
        }
        catch (UnauthorizedAccessException)
        {
            Say("Không ghi được vào thư mục game. Chạy lại bộ cài bằng \"Run as administrator\".", true);
            install.Enabled = true;
        }
        catch (Exception ex)
        {
            Say("Lỗi: " + ex.Message, true);
            install.Enabled = true;
        }
    }

    // Tạo lối tắt .lnk qua WScript.Shell.
    static void CreateShortcut(string lnk, string target, string workdir)
    {
        // The shell object is created late-bound from its ProgID, and every member is called by
        // name through InvokeMember, so no interop assembly is referenced.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type s = sc.GetType();
        s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workdir });
        s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "FO3 Play - đăng nhập và vào game" });
        // ",0" picks the first icon resource in the game executable.
        s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Path.Combine(workdir, "fifazf.exe") + ",0" });
        // The .lnk file is written only when Save runs; setting the properties alone puts nothing
        // on disk.
        s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
