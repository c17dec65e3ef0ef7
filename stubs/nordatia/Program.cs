// Stands in for the maker's website, nordatia.net, for what Email Desk asks of it: the update
// manifest (Updater.ManifestUrl), the downloads it names, and the reports ErrorReports posts.
// ./start sets up the certificate, the trust and the hosts line, and gives this its arguments:
//   --cert FILE --key FILE --reports FOLDER VERSION [FILE...] [--note TEXT]...
// A FILE ending in .zip is the portable download, any other the installer.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string cert = "", key = "", reports = "", version = "";
var files = new List<string>();
var notes = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--cert": cert = args[++i]; break;
        case "--key": key = args[++i]; break;
        case "--reports": reports = args[++i]; break;
        case "--note": notes.Add(args[++i]); break;
        default:
            if (version.Length == 0) version = args[i];
            else files.Add(Path.GetFullPath(args[i]));
            break;
    }
}
Directory.CreateDirectory(reports);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile(cert, key))));
var app = builder.Build();

// Worked out from the files at each request, as a site would publish it with each release, so a
// file changed after the manifest was read no longer matches its checksum.
app.MapGet("/downloads/emaildesk-update.json", () =>
{
    var manifest = new Dictionary<string, object>
    {
        ["version"] = version,
        ["released"] = files.Count > 0 ? File.GetLastWriteTime(files[0]).ToString("yyyy-MM-dd") : "",
        ["notes"] = notes,
    };
    foreach (var f in files)
    {
        string Name(string n) => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "portable" + char.ToUpper(n[0]) + n[1..] : n;
        using var s = File.OpenRead(f);
        manifest[Name("url")] = "https://files.nordatia.net/downloads/" + Uri.EscapeDataString(Path.GetFileName(f));
        manifest[Name("sha256")] = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
        manifest[Name("size")] = s.Length;
    }
    return Results.Json(manifest);
});

app.MapGet("/downloads/{name}", (string name) =>
    files.FirstOrDefault(f => Path.GetFileName(f) == name) is { } f
        ? Results.File(f, "application/octet-stream", name)
        : Results.NotFound());

// Each report is kept as a text file: its fields, then its text.
app.MapPost("/emaildesk/report", async (HttpRequest req) =>
{
    var r = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(req.Body);
    if (r is null || !r.TryGetValue("kind", out var kind) || !r.TryGetValue("text", out var text) || text.Trim().Length == 0)
        return Results.BadRequest("A report needs a kind and a text.");
    var head = string.Join("\n", r.Where(p => p.Key != "text").Select(p => p.Key + ": " + p.Value));
    var file = Path.Combine(reports, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{new string(kind.Where(char.IsLetter).ToArray())}.txt");
    await File.WriteAllTextAsync(file, head + "\n\n" + text + "\n");
    return Results.Ok();
});

app.Run();
