/*
 * Tests SetupForm: its folder box starts with the folder holding fifazf.exe beside the test
 * binaries, or stays empty with a hint when that file is missing. Installing into a folder without
 * fifazf.exe is refused and writes nothing, while a folder that has it receives an identical
 * FO3Play.exe and the .vi and .en language files. Because it briefly renames the shared
 * fifazf.exe, it relies on the disabled parallelization declared in LauncherTests.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The installer's jobs, through SetupForm as SetupProgram.Main opens it; the stand-in fifazf.exe
// lies beside Setup.exe in the test folder.
public class SetupTests {
    static readonly string Dir = LauncherTests.Dir;

    [Fact]
    public void FindsTheGameFolderBesideItselfElseGivesAHint() {
        using (SetupForm f = new SetupForm())
            Assert.Equal(Dir.TrimEnd('\\'), f.Controls.OfType<TextBox>().Single().Text);
        string game = Path.Combine(Dir, "fifazf.exe"), aside = game + ".aside";
        // Renamed to simulate a missing game; the finally restores it even on failure so other
        // tests still find it.
        File.Move(game, aside);
        try {
            using (SetupForm f = new SetupForm()) {
                Assert.Equal("", f.Controls.OfType<TextBox>().Single().Text);
                Assert.StartsWith("Chưa tìm thấy thư mục game.", f.Controls.OfType<Label>().Last().Text);
            }
        } finally { File.Move(aside, game); }
    }

    [Fact]
    public void InstallWritesTheLauncherAndLanguagesOnlyIntoAGameFolder() {
        // Random temp folders; only the first gets a copy of fifazf.exe.
        string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), empty = game + "-empty";
        Directory.CreateDirectory(game);
        Directory.CreateDirectory(empty);
        File.Copy(Path.Combine(Dir, "fifazf.exe"), Path.Combine(game, "fifazf.exe"));
        using (SetupForm f = new SetupForm()) {
            f.Show();
            TextBox folder = f.Controls.OfType<TextBox>().Single();
            folder.Text = empty;
            f.AcceptButton.PerformClick();
            Assert.Equal("Thư mục này không có fifazf.exe.", f.Controls.OfType<Label>().Last().Text);
            // The refused install must have written nothing into the empty folder.
            Assert.Empty(Directory.GetFileSystemEntries(empty));

            folder.Text = game;
            f.AcceptButton.PerformClick();
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "FO3Play.exe")), File.ReadAllBytes(Path.Combine(game, "FO3Play.exe")));
        string lang = Path.Combine(game, "data", "ui", "external");
        Assert.True(File.Exists(Path.Combine(lang, "LANGUAGESTRING_THA.vi.json")));
        Assert.True(File.Exists(Path.Combine(lang, "LANGUAGESTRING_THA.en.json")));
    }
}
