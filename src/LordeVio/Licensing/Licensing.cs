/*
 * Verifies signed license keys and tracks a trial period per product name, keeping every value
 * redundantly in a shared data-folder file, the 64-bit HKLM view and HKCU. A key has the form
 * NK1.header.signature: the base64url header is JSON whose ECDSA/SHA-256 signature is checked
 * before its product, version, expiry and optional machine binding. Evaluate loads the stored key
 * and, if it is missing, invalid or expired, falls back to WithDemo, which counts trial days from
 * a FirstRun date held steady by a forward-only LastSeen date. Dates are stored with a short hash
 * tag over the date and MachineId, and reads merge all copies, taking the oldest FirstRun and the
 * newest of any other name. IniFile is a separate case-insensitive reader and writer for sectioned
 * key=value files.
 */
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace LordeVio.Licensing;

public static class LordeVioLicense
{
    /// <summary>
    /// Both the trial length and the upper bound DemoDaysLeft can return.
    /// </summary>
    public const int DemoDays = 40;
    private const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzlocxmJmT4CoJBzyocVxj9s1/Mc489qs1xH4wUoDtA86rd+f1LU9YWOVVo9PA4PWqwbZYvUyZyk1i8jDRGcIbA==";

    private static string? _machineId;
    /// <summary>
    /// Computed once per process and cached.
    /// </summary>
    public static string MachineId => _machineId ??= ComputeMachineId();

    private static string ComputeMachineId()
    {
        string raw;
        try
        {
            using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Falls back to the machine name when the registry value is missing, not a string, or
            // unreadable.
            raw = rk?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { raw = Environment.MachineName; }
        // The SHA-256 hex digest has 64 characters and only the first 32 are kept, so MachineId is
        // always 32 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Splits the 32 characters into eight groups of four joined by dashes and upper-cased, e.g.
    /// "0123abcd…" becomes "0123-ABCD-…".
    /// </summary>
    public static string MachineIdDisplay =>
        string.Join("-", Enumerable.Range(0, 8).Select(i => MachineId.Substring(i * 4, 4))).ToUpperInvariant();

    // ---------------------------------------------------------------- doğrulama
    public static bool TryVerify(string? key, string product, out LicensePayload? payload, out string error)
    {
        payload = null;
        error = "";
        // Line breaks and spaces are stripped anywhere in the key, so a key pasted across several
        // lines still parses.
        key = (key ?? "").Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
        if (key.Length == 0) { error = "Lisans anahtarı boş."; return false; }

        var parts = key.Split('.');
        if (parts.Length != 3 || parts[0] != "NK1") { error = "Lisans anahtarı biçimi geçersiz."; return false; }

        byte[] header, sig;
        try
        {
            header = B64UrlDecode(parts[1]);
            sig = B64UrlDecode(parts[2]);
        }
        catch { error = "Lisans anahtarı bozuk."; return false; }

        try
        {
            using var ecd = ECDsa.Create();
            ecd.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
            // The signature covers the ASCII text "NK1." plus the header exactly as it appears in
            // the key, still base64url-encoded; IeeeP1363 means the signature bytes are the raw
            // fixed-length r and s values concatenated, not DER.
            var msg = Encoding.ASCII.GetBytes("NK1." + parts[1]);
            if (!ecd.VerifyData(msg, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "Lisans anahtarının imzası geçersiz."; return false; }
        }
        catch { error = "Lisans anahtarı doğrulanamadı."; return false; }

        try { payload = JsonSerializer.Deserialize<LicensePayload>(header); }
        catch { payload = null; }
        // Only version 1 payloads are accepted, and payload is reset to null on every failure so
        // callers never receive a rejected payload.
        if (payload is null || payload.Version != 1) { error = "Lisans anahtarı içeriği okunamadı."; payload = null; return false; }

        if (!string.Equals(payload.Product, product, StringComparison.OrdinalIgnoreCase))
        { error = $"Bu anahtar {payload.Product} içindir, {product} için kullanılamaz."; payload = null; return false; }

        // An empty MachineId leaves the key usable on any machine; otherwise dashes are removed so
        // both the dashed display form and the raw form match.
        if (!string.IsNullOrWhiteSpace(payload.MachineId) &&
            !string.Equals(Normalize(payload.MachineId), MachineId, StringComparison.OrdinalIgnoreCase))
        { error = "Bu lisans başka bir bilgisayar için verilmiş."; payload = null; return false; }

        return true;
    }

    private static string Normalize(string id) => id.Replace("-", "").Trim().ToLowerInvariant();

    private static byte[] B64UrlDecode(string s)
    {
        // Turns base64url into standard base64 and restores padding: a length remainder of 2 gets
        // "==", 3 gets "=", and 1 can never be valid base64.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(s);
    }

    // ---------------------------------------------------------------- dayanıklı durum
    public static LicenseState Evaluate(string product)
    {
        var key = LoadKey(product);
        if (key is not null)
        {
            if (TryVerify(key, product, out var pl, out var why) && pl is not null)
            {
                // An expired license keeps its payload and message, but WithDemo decides the final
                // mode.
                if (pl.ExpiresAt is { } exp && exp.ToUniversalTime() < DateTime.UtcNow)
                    return WithDemo(product, LicenseMode.LicenseExpired, pl,
                        $"Lisans süresi {exp.ToLocalTime():dd.MM.yyyy} tarihinde doldu.");
                return new LicenseState(LicenseMode.Licensed, 0, pl, null);
            }
            // A stored key that fails verification is treated like no key, except that its error
            // text is passed on.
            return WithDemo(product, null, null, why);
        }
        return WithDemo(product, null, null, null);
    }

    private static LicenseState WithDemo(string product, LicenseMode? forced, LicensePayload? p, string? msg)
    {
        // Calling DemoDaysLeft also writes FirstRun and LastSeen, so every evaluation touches
        // storage.
        var left = DemoDaysLeft(product);
        var mode = forced ?? (left > 0 ? LicenseMode.Demo : LicenseMode.DemoExpired);
        // An expired license reports LicenseExpired only once the trial is also over; with, say, 5
        // trial days left the mode shown is Demo.
        if (forced == LicenseMode.LicenseExpired && left > 0)   // süresi dolmuş lisans + deneme bitmemiş → deneme gösterilsin
            mode = LicenseMode.Demo;
        return new LicenseState(mode, left, p, msg);
    }

    public static bool Activate(string product, string key, out LicenseState state, out string error)
    {
        // state is assigned first so it holds the current status on every early return.
        state = Evaluate(product);
        if (!TryVerify(key, product, out var pl, out error) || pl is null) return false;
        if (pl.ExpiresAt is { } exp && exp.ToUniversalTime() < DateTime.UtcNow)
        { error = $"Bu lisansın süresi {exp.ToLocalTime():dd.MM.yyyy} tarihinde dolmuş."; return false; }
        // SaveKey swallows its errors, so success is confirmed by re-evaluating from storage; if
        // the re-read state is not licensed, activation fails.
        SaveKey(product, key.Trim());
        state = Evaluate(product);
        if (!state.IsLicensed) { error = "Lisans kaydedilemedi (yetki sorunu olabilir)."; return false; }
        return true;
    }

    /// <summary>Lisansı tamamen kaldır (dosya + kayıt defteri).</summary>
    public static void RemoveLicense(string product)
    {
        // Each store is cleared independently and failures are ignored, so one inaccessible store
        // does not stop the others.
        try { File.Delete(KeyFile(product)); } catch { }
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try
            {
                using var k = OpenKey(hive, product, write: true);
                k?.DeleteValue("LicenseKey", false);
            }
            catch { }
    }

    public static int DemoDaysLeft(string product)
    {
        // DemoStart runs first so FirstRun exists before the count.
        var start = DemoStart(product);
        var today = DateTime.Now.Date;
        var last = ReadDate(product, "LastSeen");
        // LastSeen only moves forward: a stored date later than today replaces today and is not
        // rewritten, otherwise today is stored.
        if (last is { } L && L.Date > today) today = L.Date;   // saat geri alınırsa sayaç geri gitmez
        else WriteDate(product, "LastSeen", today, overwrite: true);
        // Example: FirstRun ten days before today gives used = 10 and 30 days left; on day 40 or
        // later the clamp returns 0, and a negative count cannot exceed DemoDays.
        var used = (int)Math.Floor((today - start.Date).TotalDays);
        return Math.Clamp(DemoDays - used, 0, DemoDays);
    }

    public static DateTime DemoStart(string product)
    {
        var existing = ReadDate(product, "FirstRun");
        if (existing is { } ex)
        {
            // With overwrite off, only copies that are missing or do not decode are filled in, so
            // the merged oldest date spreads without replacing valid copies.
            WriteDate(product, "FirstRun", ex, overwrite: false); // conflict merge, tarihi geri ALMAZ
            return ex;
        }
        var today = DateTime.Now.Date;
        WriteDate(product, "FirstRun", today, overwrite: false);
        return today;
    }

    // ---------------------------------------------------------------- paylaşılan veri klasörü
    /// <summary>Ortak `C:\ProgramData\LordeVio\(Ürün)` klasörü.</summary>
    public static string DataDir(string product)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LordeVio", product);
        try
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                // Permissions are granted only when the folder is first created, on both the
                // LordeVio parent and the product folder, so every local user can write the key
                // and state files.
                GrantUsers(Path.GetDirectoryName(dir)!);
                GrantUsers(dir);
            }
        }
        catch { /* oluşturulamazsa LoadKey/SaveKey kayıt defterine düşer */ }
        return dir;
    }

    private static void GrantUsers(string dir)
    {
        try
        {
            var di = new DirectoryInfo(dir);
            var acl = di.GetAccessControl();
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null); // Users (yerelleştirilmiş ad sürüme takılmaz)
            // Container and object inheritance give files and folders created later inside the
            // same Modify access.
            acl.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(acl);
        }
        catch { }
    }

    // ---------------------------------------------------------------- kalıcı depolama (paylaşılan klasör + HKLM + HKCU)
    private static string KeyFile(string product) => Path.Combine(DataDir(product), "license.key");
    private static string StateFile(string product) => Path.Combine(DataDir(product), "state.dat");

    private static RegistryKey? OpenKey(RegistryHive hive, string product, bool write)
    {
        var path = @"SOFTWARE\LordeVio\" + product;
        var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // Registry64 makes 32-bit and 64-bit processes use the same key; writing creates the
        // subkey if needed, reading returns null when it does not exist.
        return write ? baseKey.CreateSubKey(path, true) : baseKey.OpenSubKey(path);
    }

    public static string? LoadKey(string product)
    {
        try
        {
            // Lookup order is file, then HKLM, then HKCU, and the first non-empty value wins.
            var f = KeyFile(product);
            if (File.Exists(f))
            {
                var txt = File.ReadAllText(f).Trim();
                if (txt.Length > 0) return txt;
            }
        }
        catch { }
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try
            {
                using var k = OpenKey(hive, product, false);
                if (k?.GetValue("LicenseKey") is string s && s.Length > 0) return s;
            }
            catch { }
        return null;
    }

    private static void SaveKey(string product, string key)
    {
        // Every store is attempted and each failure is ignored, so the key may land in only some
        // of them.
        try { File.WriteAllText(KeyFile(product), key); } catch { }
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try
            {
                using var k = OpenKey(hive, product, true);
                k?.SetValue("LicenseKey", key);
            }
            catch { }
    }

    private static string Encode(DateTime d)
    {
        var ds = d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The tag is the first 8 hex characters of a SHA-256 over a fixed prefix, the yyyyMMdd
        // date and MachineId, and "date:tag" is then base64-encoded, so a value edited by hand or
        // copied from another machine does not decode.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lordevio|" + ds + "|" + MachineId)))[..8];
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(ds + ":" + tag));
    }

    private static DateTime? Decode(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        try
        {
            // Any malformed, mistagged or unparsable value yields null instead of an exception.
            var parts = Encoding.ASCII.GetString(Convert.FromBase64String(v.Trim())).Split(':');
            if (parts.Length != 2) return null;
            var expect = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lordevio|" + parts[0] + "|" + MachineId)))[..8];
            if (expect != parts[1]) return null;
            return DateTime.ParseExact(parts[0], "yyyyMMdd", CultureInfo.InvariantCulture);
        }
        catch { return null; }
    }

    // conflict merge: FirstRun için en eski, diğerleri için en yeni tarih
    private static DateTime? ReadDate(string product, string name)
    {
        var found = new List<DateTime>();
        try
        {
            var f = StateFile(product);
            if (File.Exists(f))
                foreach (var line in File.ReadAllLines(f))
                {
                    var idx = line.IndexOf('=');
                    // Lines with no '=', or with '=' first, are skipped, and only exact name
                    // matches count.
                    if (idx <= 0 || line[..idx] != name) continue;
                    if (Decode(line[(idx + 1)..]) is { } d) found.Add(d);
                }
        }
        catch { }
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try
            {
                using var k = OpenKey(hive, product, false);
                if (Decode(k?.GetValue(name) as string) is { } d) found.Add(d);
            }
            catch { }
        if (found.Count == 0) return null;
        // Example: if the file's FirstRun is ten days later than the HKCU copy, the HKCU date
        // wins; for LastSeen the later copy wins.
        return name == "FirstRun" ? found.Min() : found.Max();
    }

    private static void WriteDate(string product, string name, DateTime value, bool overwrite)
    {
        var enc = Encode(value);
        try
        {
            var f = StateFile(product);
            var lines = File.Exists(f) ? File.ReadAllLines(f).ToList() : new List<string>();
            // Only the first line for the name is used: it is appended if absent and replaced only
            // when overwrite is set or its value does not decode.
            var i = lines.FindIndex(l => l.StartsWith(name + "="));
            if (i < 0) lines.Add(name + "=" + enc);
            else if (overwrite || Decode(lines[i][(name.Length + 1)..]) is null) lines[i] = name + "=" + enc;
            File.WriteAllLines(f, lines);
        }
        catch { }
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            try
            {
                using var k = OpenKey(hive, product, true);
                if (k is null) continue;
                if (overwrite || Decode(k.GetValue(name) as string) is null) k.SetValue(name, enc);
            }
            catch { }
    }
}

public static class IniFile
{
    // ---------------- OKUMA ----------------
    public static string Read(string path, string section, string key)
    {
        // Returns null when the file, section or key is missing; keys before the first header
        // match only when section is null.
        if (!File.Exists(path)) return null;

        string currentSection = null;
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            // Blank lines and lines beginning with '#' or ';' are ignored.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

            // Bölüm [Section]
            if (line[0] == '[' && line[^1] == ']')
            {
                currentSection = line[1..^1].Trim();
                continue;
            }

            // Anahtar=Değer
            int idx = line.IndexOf('=');
            // Skips lines with no '=' or an empty key; the first matching key in the section wins.
            if (idx <= 0) continue;

            var k = line[..idx].Trim();
            var v = line[(idx + 1)..].Trim();

            if (string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return v;
        }
        return null;
    }

    // ---------------- YAZMA ----------------
    public static void Write(string path, string section, string key, string value)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();

        // sectionEnd defaults to the line count so a final section runs to end of file; if the
        // section name repeats, only its first occurrence is used.
        int sectionStart = -1, sectionEnd = lines.Count;

        // Hedef bölümün satır aralığını bul
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                if (sectionStart >= 0) { sectionEnd = i; break; } // başka bölüm başladı
                var name = line[1..^1].Trim();
                if (string.Equals(name, section, StringComparison.OrdinalIgnoreCase))
                    sectionStart = i;
            }
        }

        // Bölüm yoksa sona ekle
        if (sectionStart < 0)
        {
            // A blank separator line precedes the new section unless the file is empty or already
            // ends with a blank line.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
            File.WriteAllLines(path, lines);
            return;
        }

        // Bölüm içinde anahtarı bul
        bool replaced = false;
        for (int i = sectionStart + 1; i < sectionEnd; i++)
        {
            var line = lines[i].Trim();
            int idx = line.IndexOf('=');
            if (idx <= 0) continue;

            var k = line[..idx].Trim();
            // The check sits after the '=' test, so commented-out entries such as ";key=value" are
            // never matched.
            if (line[0] == ';' || line[0] == '#') continue; // yorum

            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            {
                // The replacement uses the caller's key spelling and drops any original spacing
                // around '='.
                lines[i] = key + "=" + value;
                replaced = true;
                break;
            }
        }

        // Yoksa yeni satır olarak bölümün sonuna ekle
        if (!replaced)
        {
            // Steps back over trailing blank lines, so the entry follows the last non-blank line
            // of the section and the gap before the next header stays.
            int insertAt = sectionEnd;
            while (insertAt > sectionStart + 1 && lines[insertAt - 1].Trim().Length == 0) insertAt--;
            lines.Insert(insertAt, key + "=" + value);
        }

        File.WriteAllLines(path, lines);
    }
}
