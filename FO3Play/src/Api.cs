/*
 * Wraps the game server's JSON API for the launcher. Call sends a GET when there is no body and a
 * JSON POST when there is one, to Base plus the path, and returns the reply parsed into a
 * dictionary. Ok and Str then read fields from that reply without throwing on missing keys.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Api {
    public static string Base = "https://game-server.example";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public static Dictionary<string, object> Call(string server, string path, Dictionary<string, object> body) {
        // Set before every request so that HTTPS connections to Base negotiate TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (WebClient wc = new WebClient()) {
            wc.Encoding = Encoding.UTF8;
            string url = Base + path;
            string text;
            if (body == null) {
                text = wc.DownloadString(url);
            } else {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                text = wc.UploadString(url, "POST", Json.Serialize(body));
            }
            return Json.Deserialize<Dictionary<string, object>>(text);
        }
    }

    public static bool Ok(Dictionary<string, object> r) {
        object v;
        // True only when "result" exists and is the boolean true. A string "true" or the number 1
        // counts as false.
        return r.TryGetValue("result", out v) && v is bool && (bool)v;
    }

    public static string Str(Dictionary<string, object> r, string k) {
        object v;
        // A missing key or a null value both come back as "". This gives callers such as the
        // status label a printable string.
        return (r.TryGetValue(k, out v) && v != null) ? v.ToString() : "";
    }
}
