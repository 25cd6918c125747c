/*
 * Reads and writes a flat key=value text file in UTF-8. The constructor loads every line into
 * Values, Get and Set work only on that dictionary, and nothing reaches disk until Save rewrites
 * the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

class Settings {
    public string Path;
    public Dictionary<string, string> Values = new Dictionary<string, string>();

    public Settings(string path) {
        Path = path;
        if (File.Exists(path)) {
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                int p = line.IndexOf('=');
                // Lines without '=', or starting with it, are skipped. Keys and values are
                // trimmed, and a repeated key keeps its last value.
                if (p > 0) Values[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
            }
        }
    }

    public string Get(string k, string d) {
        string v;
        // An empty stored value counts as missing and returns the default.
        return (Values.TryGetValue(k, out v) && v != "") ? v : d;
    }

    public void Set(string k, string v) { Values[k] = v ?? ""; }

    public void Save() {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kv in Values) sb.AppendLine(kv.Key + "=" + kv.Value);
        // Writes every key in the dictionary's order, without a byte-order mark. Skipped lines
        // from the old file are not kept.
        File.WriteAllText(Path, sb.ToString(), new UTF8Encoding(false));
    }
}
