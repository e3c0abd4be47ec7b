/*
 * Keeps the licence JSON in a settings file, derives a hashed device id, opens allowed licence
 * pages in the shell and forwards POST requests to the licence API. Handle picks the action from
 * the message's "op" string and returns null for an unknown op or an unreadable file. Post sends
 * only to paths under the licence API and reports a rejected path or any failure as status 0.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace LanbeLia;

/// Licence storage, machine fingerprints, and a bounded POST proxy. The page can only talk to
/// the licence API of the app's website; this client is cookie-free.
internal static class Licence {
    /// <summary>
    /// One shared client for every proxied POST; a request that passes the 20-second timeout
    /// throws, and Post reports that as status 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static string File => System.IO.Path.Combine(Runtime.Paths.SettingsDir, "licence.json");

    public static async Task<JsonNode?> Handle(JsonObject m) {
        switch (m["op"]?.GetValue<string>() ?? "") {
            case "load":
                // A missing file and unparsable content both come back as null, so the page cannot
                // tell them apart.
                try { return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) : null; }
                catch { return null; }
            case "save":
                try {
                    System.IO.Directory.CreateDirectory(Runtime.Paths.SettingsDir);
                    // A message without "value" writes the literal null, which "load" later parses
                    // back to null.
                    System.IO.File.WriteAllText(File, m["value"]?.ToJsonString() ?? "null");
                    return true;
                }
                catch { return false; }
            case "device":
                return Device();
            case "open": {
                var url = m["url"]?.GetValue<string>() ?? "";
                // The check is ordinal and case-sensitive; any other URL returns false and is
                // never handed to the shell.
                if (!url.StartsWith("https://licensing.example/", StringComparison.Ordinal)) return false;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            case "post":
                return await Post(m["path"]?.GetValue<string>() ?? "", m["body"]);
            default:
                return null;
        }
    }

    private static JsonObject Device() {
        string guid = "";
        try {
            // Opening the 64-bit view reads the native key even when the process runs as 32-bit.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // The fallback depends on the machine name, so renaming the PC changes the id.
        if (guid.Length == 0) guid = "no-guid-" + Environment.MachineName;
        // SHA-256 gives 64 hex characters; keeping the first 32 makes an id of "win-" plus 32 hex
        // digits.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("valnovik-device:" + guid))).ToLowerInvariant();
        return new JsonObject {
            ["id"] = "win-" + h[..32],
            ["name"] = Environment.MachineName,
            ["test"] = false
        };
    }

    private static async Task<JsonObject> Post(string path, JsonNode? body) {
        if (!path.StartsWith("/api/licence/", StringComparison.Ordinal) || path.Contains(".."))
            return new JsonObject { ["status"] = 0 };
        try {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://licensing.example" + path);
            req.Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd("LanbeLiaEditor/" + Program.Product.Version + " (Windows; VALNOVIK)");
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? j = null;
            // A non-JSON reply, such as an HTML error page with status 502, yields status 502 and
            // a null body.
            try { j = JsonNode.Parse(text); } catch { }
            return new JsonObject { ["status"] = (int)res.StatusCode, ["body"] = j };
        }
        catch { return new JsonObject { ["status"] = 0 }; }
    }
}
