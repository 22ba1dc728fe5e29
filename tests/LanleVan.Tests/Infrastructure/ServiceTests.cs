/*
 * Exercises infrastructure services resolved from TestApp: password hashing and policy, the email
 * outbox and its dispatcher, the SMS sender, file storage path checks, and the XLSX exporter. The
 * default app has no SMTP host or SMS gateway. Those tests start a local SMTP server or a Python
 * gateway script on a port from FreePort, then build a second TestApp pointing at it.
 */
using System.Net;
using System.Net.Sockets;
using ClosedXML.Excel;
using LanleVan.Application.Abstractions;
using LanleVan.Application.Services;
using LanleVan.Domain.Common;
using LanleVan.Infrastructure.Email;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using netDumbster.smtp;

namespace LanleVan.Tests.Infrastructure;

public class ServiceTests : IDisposable
{
    private readonly TestApp _app = new();
    public void Dispose() => _app.Dispose();

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, and stopping the listener releases it
        // for the server started next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void Password_hash_verify_validate()
    {
        var passwords = Get<IPasswordService>();
        var hash = passwords.Hash("Secret-pass-1");
        // The same password hashed twice gives different strings, yet Verify accepts the first.
        // Malformed or empty stored hashes return false rather than throwing.
        Assert.NotEqual(hash, passwords.Hash("Secret-pass-1"));
        Assert.True(passwords.Verify(hash, "Secret-pass-1"));
        Assert.False(passwords.Verify(hash, "Secret-pass-2"));
        Assert.False(passwords.Verify("not-a-hash", "Secret-pass-1"));
        Assert.False(passwords.Verify("", "Secret-pass-1"));
        // Validate returns a message when it rejects and null when it accepts. A six-character
        // password, one without a digit and one of 129 characters all fail, while a generated
        // temporary password passes.
        Assert.NotNull(passwords.Validate("short1"));
        Assert.NotNull(passwords.Validate("lettersonly"));
        Assert.NotNull(passwords.Validate(new string('a', 128) + "1"));
        Assert.Null(passwords.Validate("letters-and-1"));
        Assert.Null(passwords.Validate(passwords.GenerateTemporary()));
    }

    [Fact]
    public async Task Email_is_queued_then_delivered_over_smtp()
    {
        // Queue stores an outbound email through a scoped IEmailSender. Nothing is sent until the
        // dispatcher runs.
        async Task Queue(TestApp app, string to)
        {
            await using var scope = app.Scope();
            await scope.ServiceProvider.GetRequiredService<IEmailSender>().QueueAsync(new(to, "Hello", "<p>Hi</p>", "Hi"));
        }
        EmailDispatcher Dispatcher(TestApp app) => app.Services.GetServices<IHostedService>().OfType<EmailDispatcher>().Single();

        // With no SMTP host nothing is sent.
        await Queue(_app, "a@acme.test");
        // RunOnceAsync returns how many emails were sent. With no host it sends none, and SentAt
        // stays null, so the email stays queued.
        Assert.Equal(0, await Dispatcher(_app).RunOnceAsync(default));
        Assert.Null((await _app.Db(db => db.OutboundEmails.SingleAsync())).SentAt);

        var port = FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        using var app = new TestApp(new() { ["Smtp:Host"] = "127.0.0.1", ["Smtp:Port"] = port.ToString() });
        await Queue(app, "a@acme.test");
        await Queue(app, "not an address");
        // Only one of the two is sent. The bad address gets an Error and no SentAt without
        // blocking the valid one, and the server received exactly one message.
        Assert.Equal(1, await Dispatcher(app).RunOnceAsync(default));

        var mails = await app.Db(db => db.OutboundEmails.ToDictionaryAsync(e => e.To));
        Assert.NotNull(mails["a@acme.test"].SentAt);
        Assert.Null(mails["not an address"].SentAt);
        Assert.NotNull(mails["not an address"].Error);
        Assert.Equal("a@acme.test", Assert.Single(smtp.ReceivedEmail).ToAddresses.Single().Address);
    }

    [Fact]
    public async Task Sms_goes_through_the_gateway()
    {
        // Without a gateway URL the sender reports itself unconfigured, and SendAsync returns
        // false rather than throwing.
        Assert.False(Get<ISmsSender>().IsConfigured);
        Assert.False(await Get<ISmsSender>().SendAsync("+962790000000", "Hi"));

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "LanleVan.sln"))) root = root.Parent!;
        var port = FreePort();
        using var gateway = System.Diagnostics.Process.Start("python3", [Path.Combine(root.FullName, "stubs", "sms_gateway.py"), port.ToString()]);
        try
        {
            using var http = new HttpClient();
            var url = $"http://127.0.0.1:{port}/";
            // Polls up to 50 times, 100 ms apart, about 5 seconds in all, until the gateway
            // accepts connections.
            for (var i = 0; i < 50; i++)
                try { await http.GetAsync(url); break; } catch (HttpRequestException) { await Task.Delay(100); }
            using var app = new TestApp(new() { ["Sms:GatewayUrl"] = url });
            var sms = app.Services.GetRequiredService<ISmsSender>();
            Assert.True(sms.IsConfigured);
            Assert.True(await sms.SendAsync("+962790000000", "Your code is 1234"));
            // A GET on the gateway lists what it received, so the sent text must appear in it.
            Assert.Contains("Your code is 1234", await http.GetStringAsync(url));
        }
        finally { gateway.Kill(); }
    }

    [Fact]
    public async Task Storage_round_trip_and_escaping_paths()
    {
        var files = Get<IFileStorage>();
        // SaveAsync returns the relative path it was given and writes the file under the storage
        // folder in the app root.
        var path = await files.SaveAsync("docs/a.txt", new MemoryStream("hello"u8.ToArray()));
        Assert.Equal("docs/a.txt", path);
        Assert.True(File.Exists(Path.Combine(_app.Root, "storage", "docs", "a.txt")));
        Assert.True(files.Exists(path));
        using (var read = new StreamReader(await files.OpenReadAsync(path)))
            Assert.Equal("hello", await read.ReadToEndAsync());
        await files.DeleteAsync(path);
        Assert.False(files.Exists(path));

        foreach (var bad in new[] { "../x", "docs/../../x", Path.Combine(_app.Root, "x") })
            Assert.Equal("validation", (await Assert.ThrowsAsync<DomainException>(() => files.SaveAsync(bad, new MemoryStream()))).Code);
        Assert.False(File.Exists(Path.Combine(_app.Root, "x")));
    }

    [Fact]
    public void Xlsx_opens_with_its_rows()
    {
        var table = new ReportTable(ReportKind.Attendance, "Daily", new(2026, 3, 1), new(2026, 3, 31),
            ["Name", "Minutes"], [["Ali", 480]], [("Total", "480")]);
        // The sheet name loses its slash, because Excel does not allow "/" in sheet names.
        using var book = new XLWorkbook(new MemoryStream(Get<IXlsxExporter>().Export(table, "March/2026")));
        var sheet = book.Worksheet("March2026");
        // The layout puts the title in row 1, the headers in row 4 and the data from row 5. The
        // summary pair is in row 7, after one blank row.
        Assert.Equal("Daily", sheet.Cell(1, 1).GetString());
        Assert.Equal("Minutes", sheet.Cell(4, 2).GetString());
        Assert.Equal("Ali", sheet.Cell(5, 1).GetString());
        Assert.Equal(480, sheet.Cell(5, 2).GetDouble());
        Assert.Equal(("Total", "480"), (sheet.Cell(7, 1).GetString(), sheet.Cell(7, 2).GetString()));
    }
}
