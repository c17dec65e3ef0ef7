/*
 * Tests ErrorReports and Updater against an HttpListener on a free localhost port. Report reads
 * one posted JSON body as a string dictionary and answers it with a chosen status. The update test
 * first checks version parsing, then downloads a known body and checks it against its SHA-256
 * checksum.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace EmailDesk.Tests;

/// <summary>Reports and updates. A listener of the test's own stands in for the maker's website:
/// reports are pointed at it, and an update is downloaded from it.</summary>
public class ReportsTests
{
    static HttpListener Listen(out string url)
    {
        // Port 0 makes the system choose a free port; the TCP listener is stopped so the
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        url = $"http://localhost:{port}/";
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        return l;
    }

    /// <summary>Takes the next post and answers it with the given status.</summary>
    static async Task<Dictionary<string, string>> Report(HttpListener l, int status = 200)
    {
        var c = await l.GetContextAsync();
        // The post must be a flat JSON object of strings, or deserializing it throws.
        var r = JsonSerializer.Deserialize<Dictionary<string, string>>(c.Request.InputStream)!;
        c.Response.StatusCode = status;
        c.Response.Close();
        return r;
    }

    [Fact]
    public async Task AReportReachesTheWebsiteWithItsTextAndAddressAndARefusalIsAnError()
    {
        // The out argument writes the listener's URL straight into the static
        // ErrorReports.Address, so every send in this test goes to it.
        using var l = Listen(out ErrorReports.Address);
        // Report is started before the send so that the listener is already waiting; it is awaited
        // only afterwards.
        var got = Report(l);
        await ErrorReports.SendAsync("suggestion", "Read the subject first", "me@example.test");
        var r = await got;
        Assert.Equal(("suggestion", "Read the subject first", "me@example.test"), (r["kind"], r["text"], r["from"]));

        // The dialog says it couldn't be sent only if the website's refusal comes back as an error.
        got = Report(l, 500);
        // The 500 answer must come back from SendAsync as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => ErrorReports.SendAsync("problem", "It stopped", ""));
    }

    [Fact]
    public async Task ACrashIsSentOnItsOwnOnlyWhenTheOptionIsOn()
    {
        using var l = Listen(out ErrorReports.Address);
        // Automatically is called without await, so Report runs on the thread pool and is already
        // waiting when the crash report is posted.
        var got = Task.Run(() => Report(l));
        // Throwing and catching gives the exception a real stack trace, as a crash would have.
        Exception Thrown(string message) { try { throw new InvalidOperationException(message); } catch (Exception ex) { return ex; } }
        try
        {
            ErrorReports.Automatic = false;
            ErrorReports.Automatically(Thrown("off"), "UI");
            ErrorReports.Automatic = true;
            // The message looks like mail content. The checks below show that the report carries
            // where the error came from and the exception type, but not this message.
            ErrorReports.Automatically(Thrown("Subject: salary"), "background");
        }
        finally { ErrorReports.Automatic = false; }
        // The first report to arrive is the one sent with the option on.
        var r = await got;
        Assert.Equal(("error", ""), (r["kind"], r["from"]));
        Assert.Contains("background", r["text"]);
        Assert.Contains(nameof(InvalidOperationException), r["text"]);
        Assert.DoesNotContain("salary", r["text"]);
    }

    [Fact]
    public async Task ANewerVersionIsOfferedAndItsDownloadMustMatchItsChecksum()
    {
        Assert.True(Updater.Parse("v1.0.1") > Updater.Current);
        Assert.Equal(Updater.Current, Updater.Parse("1.0"));
        Assert.Equal(Updater.Parse("1.0.0.0"), Updater.Parse(Updater.CurrentDisplay));
        Assert.Equal("1.2", new UpdateInfo { Version = "1.2.0" }.DisplayVersion);

        var body = new byte[200_000];
        // A fixed seed gives the same 200,000 bytes on every run.
        new Random(1).NextBytes(body);
        using var l = Listen(out var url);
        async Task Serve()
        {
            var c = await l.GetContextAsync();
            c.Response.ContentLength64 = body.Length;
            await c.Response.OutputStream.WriteAsync(body, 0, body.Length);
            c.Response.Close();
        }
        // The checksum is uppercase hex with no dashes, the form BitConverter gives once its
        // dashes are removed.
        var info = new UpdateInfo { Version = "1.1", Url = url + "setup.exe", Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "") };
        var served = Serve();
        var path = await Updater.DownloadAsync(info, new Progress<int>(), default);
        await served;
        Assert.Equal(body, File.ReadAllBytes(path));

        // With a checksum that differs from the body's, the download must throw
        // InvalidDataException naming the checksum, and the file at the path returned earlier must
        // be gone.
        info.Sha256 = new string('0', 64);
        served = Serve();
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, new Progress<int>(), default));
        await served;
        Assert.Contains("checksum", ex.Message);
        Assert.False(File.Exists(path));
    }
}
