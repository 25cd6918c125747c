// Stand-in for the game client fifazf.exe, which is a whole game and is not rebuilt here.
// It writes the command line the launcher gave it to fifazf.args.txt beside itself, says so, and ends.
using System;
using System.IO;

static class Fifazf {
    static void Main(string[] args) {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fifazf.args.txt");
        File.WriteAllText(file, string.Join(" ", args));
        Console.WriteLine("fifazf stand-in: command line written to " + file);
    }
}
