/*
 * Checks a JSON manifest for a newer version, downloads the installer or portable zip while
 * hashing it against the manifest's SHA-256, and then starts the installer or copies the portable
 * files over the running copy. UpdateInfo carries the manifest fields, and Updater holds one
 * shared HttpClient and every step. Callers go CheckAsync, then DownloadAsync with the returned
 * info, then RunInstaller or ApplyPortable with the returned path; CleanUp removes leftovers on a
 * later run. Settings.Portable picks between the installer and portable paths.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EmailDesk;

/// <summary>What the website says about the newest version.</summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("released")] public string Released { get; set; } = "";
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();

    // The portable copy has its own download, with its own checksum.
    [JsonPropertyName("portableUrl")] public string PortableUrl { get; set; } = "";
    [JsonPropertyName("portableSha256")] public string PortableSha256 { get; set; } = "";
    [JsonPropertyName("portableSize")] public long PortableSize { get; set; }

    /// <summary>
    /// An unreadable version displays as 0.0, since Parse gives 0.0.0.0.
    /// </summary>
    [JsonIgnore] public string DisplayVersion => Updater.Display(Updater.Parse(Version));
}

public static class Updater
{
    public const string ManifestUrl = "https://nordatia.net/downloads/emaildesk-update.json";
    public static Version Current { get; } = Normalize(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0));
    public static string CurrentDisplay => Display(Current);

    /// <summary>
    /// Static fields initialize in text order, so Current is already set when CreateClient builds
    /// the User-Agent from it.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("EmailDesk/" + Display(Current));
        return c;
    }

    public static Version Parse(string s)
    {
        s = s.Trim().TrimStart('v', 'V');
        return Version.TryParse(s, out var v) ? Normalize(v) : new Version(0, 0, 0, 0);
    }

    // Missing parts count as 0, so 7.4.1 and 7.4.1.0 compare as equal.
    static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // 7.4.1.0 is shown as 7.4.1; a non-zero revision stays visible.
    public static string Display(Version v) => v.Revision > 0 ? v.ToString(4) : v.Build > 0 ? v.ToString(3) : v.ToString(2);

    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // no-cache asks caches on the way to revalidate, so a newly published manifest is seen at
        // once.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var info = await resp.Content.ReadFromJsonAsync<UpdateInfo>(ct)
            ?? throw new InvalidDataException("The update information on the website is empty.");
        // Only the installer's URL and checksum are checked here; the portable ones are checked
        // when downloading.
        if (!IsTrustedUrl(info.Url))
            throw new InvalidDataException("The update information points somewhere other than nordatia.net, so Email Desk won't use it.");
        // SHA-256 in hex is exactly 64 characters, in either case.
        if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The update information has no valid checksum.");
        return Parse(info.Version) > Current ? info : null;
    }

    static bool IsTrustedUrl(string url)
    {
        // The URL must be absolute https on one of three fixed hosts; relative URLs, other schemes
        // and other hosts fail.
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && u.Host.ToLowerInvariant() is "nordatia.net" or "www.nordatia.net" or "files.nordatia.net";
    }

    static string DownloadDir => Path.Combine(Path.GetTempPath(), "EmailDesk-update");

    public static bool CanUpdatePortable(UpdateInfo info)
        => IsTrustedUrl(info.PortableUrl) && info.PortableSha256.Length == 64 && info.PortableSha256.All(Uri.IsHexDigit);

    /// <summary>Downloads the file, computes its SHA-256 as it goes, and
    /// deletes it if that doesn't match what the website published.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken ct)
    {
        // A previous download is removed first; if that fails with IOException, the folder is
        // reused.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); } catch (IOException) { }
        Directory.CreateDirectory(DownloadDir);
        bool portable = Settings.Portable;
        if (portable && !CanUpdatePortable(info))
            throw new InvalidDataException("There's no portable download for this version yet.");
        var fileName = portable ? "EmailDesk-Portable-" + info.DisplayVersion + ".zip" : "EmailDesk-Setup-" + info.DisplayVersion + ".exe";
        var path = Path.Combine(DownloadDir, fileName);
        var expected = portable ? info.PortableSha256 : info.Sha256;
        // ResponseHeadersRead returns at the headers, so the body streams to disk with progress
        // instead of being buffered whole.
        using var resp = await Http.GetAsync(portable ? info.PortableUrl : info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // With no Content-Length the manifest size is used; if the total is 0, no progress is
        // reported.
        long total = resp.Content.Headers.ContentLength ?? (portable ? info.PortableSize : info.Size), done = 0;
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = File.Create(path);
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 80];
        int last = -1, n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            // The hash takes the same bytes as the file, so no second read is needed.
            sha.AppendData(buffer, 0, n);
            done += n;
            if (total > 0)
            {
                // Example: 30000000 of 60000000 bytes gives 50; Math.Min caps it at 100 if more
                // arrives than expected, and only changes are reported.
                var pct = (int)Math.Min(100, done * 100 / total);
                if (pct != last) { last = pct; progress.Report(pct); }
            }
        }
        // ToHexString gives uppercase, hence the case-insensitive compare.
        var got = Convert.ToHexString(sha.GetHashAndReset());
        if (!got.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            // The file is closed first so the delete isn't blocked by its own open handle.
            dst.Close();
            File.Delete(path);
            throw new InvalidDataException("The download didn't match the checksum on the website, so it has been deleted. Try again later.");
        }
        return path;
    }

    /// <summary>Starts the installer silently. Inno Setup closes the running
    /// copy, replaces the files and opens the new version again.</summary>
    public static void RunInstaller(string path)
    {
        // UseShellExecute lets the shell start it, so an elevation prompt can appear; the call
        // doesn't wait for the installer.
        Process.Start(new ProcessStartInfo(path)
        {
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1",
            UseShellExecute = true,
        });
    }

    /// <summary>Deletes the download left behind by a previous run.</summary>
    public static void CleanUp()
    {
        // Errors are ignored so cleanup never stops the caller.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); }
        catch (Exception) { }
        if (Settings.Portable)
        {
            // Files replaced by a portable update were kept as *.old; remove
            // them, but never inside the user's data folder.
            try
            {
                // Each delete is tried alone so one failure doesn't stop the rest; the data folder
                // is recognised by its name as a path segment, in any case.
                foreach (var f in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories))
                {
                    if (f.Contains(@"\Email Desk Data\", StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(f); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Puts a portable zip over this copy for the next start to run.
    /// The files the new build replaced are kept beside them as *.old.
    /// The data folder is never touched.</summary>
    public static void ApplyPortable(string zipPath)
    {
        // Unpacking into the download folder first means nothing in the program folder changes
        // until EmailDesk.exe is found.
        var here = AppContext.BaseDirectory;
        var extracted = Path.Combine(DownloadDir, "portable");
        if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        ZipFile.ExtractToDirectory(zipPath, extracted);

        // The zip may hold a single folder in front of the files.
        var src = Directory.GetFiles(extracted).Length == 0 && Directory.GetDirectories(extracted) is { Length: 1 } d
            ? d[0] : extracted;
        // Example: a zip holding one top folder and no top-level files uses that folder as the
        // source.
        if (!File.Exists(Path.Combine(src, "EmailDesk.exe")))
            throw new InvalidDataException("The download doesn't contain EmailDesk.exe.");

        // The copy is made of many files rather than one rename, so roll back
        // if it stops partway: a folder holding half of two builds is not a
        // program that runs.
        var moved = new List<(string New, string? Old)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(src, file);
                // Relative paths starting with the data folder's name are skipped, so its files in
                // the zip never overwrite the user's.
                if (rel.StartsWith("Email Desk Data", StringComparison.OrdinalIgnoreCase)) continue; // the user's settings
                var dest = Path.Combine(here, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                string? old = null;
                // A stale .old is deleted first because File.Move fails when the target exists;
                // the pair is recorded before the copy, so a failed copy is undone too.
                if (File.Exists(dest)) { old = dest + ".old"; if (File.Exists(old)) File.Delete(old); File.Move(dest, old); }
                moved.Add((dest, old));
                File.Copy(file, dest);
            }
        }
        catch (Exception)
        {
            // Undo runs newest first, deleting each copied file and moving its .old back; undo
            // errors are ignored so the rest still runs, and the original error is rethrown.
            foreach (var (n, o) in moved.AsEnumerable().Reverse())
            {
                try { if (File.Exists(n)) File.Delete(n); if (o is not null) File.Move(o, n); }
                catch (Exception) { }
            }
            throw;
        }
    }

    /// <summary>
    /// Cases are tried in order, so a 404 is caught before the general HttpRequestException;
    /// anything unlisted shows its own message.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException h when h.Message.Contains("404") => "The update isn't on the website yet. Try again later.",
        HttpRequestException => "Email Desk couldn't reach nordatia.net. Check your internet connection and try again.",
        TaskCanceledException => "The website took too long to answer. Try again later.",
        JsonException => "The update information on the website couldn't be read.",
        _ => ex.Message,
    };
}
