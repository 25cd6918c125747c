// Stand-in for the community game server (game-server.example), a game's server that is not rebuilt here.
// It serves the launcher's four /launcher/ routes on https://127.0.0.1:PORT, with accounts kept in memory.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class GameServer {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
    static readonly Regex NameRule = new Regex("^[a-z0-9_.-]{3,20}$");

    static void Main(string[] args) {
        HttpListener l = Start(int.Parse(args[0]));
        Console.WriteLine("Game server stand-in listening on " + string.Join(" ", l.Prefixes));
        Serve(l);
    }

    // Mono's HttpListener serves https://...:PORT with the PORT.cer and PORT.pvk it finds in
    // ~/.config/.mono/httplistener. They are copied there from gameserver.pem and gameserver.pvk, a
    // self-signed certificate for 127.0.0.1 and its key made for this stand-in, and cert-sync trusts
    // the certificate for this user, so the launcher's certificate check passes.
    public static HttpListener Start(int port) {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
        string pem = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gameserver.pem");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, port + ".cer"), new X509Certificate2(pem).RawData);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gameserver.pvk"), Path.Combine(dir, port + ".pvk"), true);
        Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user " + pem) { UseShellExecute = false }).WaitForExit();
        HttpListener l = new HttpListener();
        l.Prefixes.Add("https://127.0.0.1:" + port + "/");
        l.Start();
        return l;
    }

    public static void Serve(HttpListener l) {
        while (true) {
            HttpListenerContext c = l.GetContext();
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (c.Request.HasEntityBody)
                using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    body = Json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? body;
            byte[] reply = Encoding.UTF8.GetBytes(Json.Serialize(Handle(c.Request.Url.AbsolutePath, body)));
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(reply, 0, reply.Length);
            c.Response.Close();
        }
    }

    static Dictionary<string, object> Handle(string path, Dictionary<string, object> body) {
        string name = Str(body, "username").Trim().ToLower(), pass = Str(body, "password"), known;
        bool exists = Accounts.TryGetValue(name, out known);
        switch (path) {
            case "/launcher/status":
                return Reply(true, null, null);
            case "/launcher/register":
                if (!NameRule.IsMatch(name)) return Reply(false, "reason", "Tên đăng nhập phải có 3-20 ký tự: a-z, 0-9, _ . -");
                if (exists) return Reply(false, "reason", "Tên đăng nhập này đã có người dùng.");
                if (pass.Length < 6) return Reply(false, "reason", "Mật khẩu phải có ít nhất 6 ký tự.");
                Accounts[name] = pass;
                return Reply(true, null, null);
            case "/launcher/login":
                if (!exists || known != pass) return Reply(false, "reason", "Sai tên đăng nhập hoặc mật khẩu.");
                return Reply(true, "token", Guid.NewGuid().ToString("N"));
            case "/launcher/password":
                if (!exists || known != pass) return Reply(false, "reason", "Sai tên đăng nhập hoặc mật khẩu hiện tại.");
                string next = Str(body, "newpassword");
                if (next.Length < 6) return Reply(false, "reason", "Mật khẩu mới phải có ít nhất 6 ký tự.");
                Accounts[name] = next;
                return Reply(true, null, null);
        }
        return Reply(false, "reason", "Máy chủ không có " + path + ".");
    }

    static Dictionary<string, object> Reply(bool result, string key, string value) {
        Dictionary<string, object> r = new Dictionary<string, object> { { "result", result } };
        if (key != null) r[key] = value;
        return r;
    }

    static string Str(Dictionary<string, object> r, string k) {
        object v;
        return (r.TryGetValue(k, out v) && v != null) ? v.ToString() : "";
    }
}
