// The README's test command points HOME at a temporary folder, so the identity and the Downloads
// folder used here are not a user's. The servers' ports are fixed, so all tests stand in one class
// and run one at a time.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;
using ZXing;

public class ServerTests
{
    /// <summary>
    /// Holds the last text FileInbox reported through its callback; xUnit makes a new instance for
    /// each test, so it stays null unless the inbox reported something during that test.
    /// </summary>
    private string status;

    [Fact]
    public void IdentityIsKeptAndAShortPayloadStopsTheStart()
    {
        using (var first = Identity.Load())
        using (var second = Identity.Load())
        {
            // Two loads in a row must give the same secret and certificate, so the first load's
            // result is stored and read back, not made again.
            Assert.Equal(first.Secret, second.Secret);
            Assert.Equal(first.Certificate.RawData, second.Certificate.RawData);
            Assert.True(second.Certificate.HasPrivateKey);
        }
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanMirror", "companion.identity");
        var kept = File.ReadAllBytes(file);
        try
        {
            // Overwrites the stored identity with a protected 32-byte payload, which the test name
            // treats as too short, so Load must refuse it with the given message.
            File.WriteAllBytes(file, ProtectedData.Protect(new byte[32], null, DataProtectionScope.CurrentUser));
            Assert.Equal("电脑配对信息无效", Assert.Throws<InvalidDataException>(() => Identity.Load()).Message);
        }
        finally
        {
            // Restores the saved bytes even if the assertion fails, so later tests load the same
            // identity.
            File.WriteAllBytes(file, kept);
        }
    }

    [Fact]
    public void ApkDownloadAnswersByPathAndMethod()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "apk bytes");
        using (new ApkDownload(path))
        {
            var get = Http("GET /" + ApkDownload.Name + " HTTP/1.1\r\nHost: x\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", get);
            Assert.Contains("\r\nContent-Type: application/vnd.android.package-archive\r\n", get);
            Assert.Contains("\r\nContent-Disposition: attachment; filename=\"" + ApkDownload.Name + "\"\r\n", get);
            Assert.EndsWith("\r\n\r\napk bytes", get);
            // A HEAD reply must match the GET reply without its 9-byte body "apk bytes": same
            // status line and headers, no content.
            Assert.Equal(get.Substring(0, get.Length - 9), Http("HEAD /" + ApkDownload.Name + " HTTP/1.1\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 404 ", Http("GET /other.apk HTTP/1.1\r\n\r\n"));
            // A query string gives 404, so the path has to match exactly.
            Assert.StartsWith("HTTP/1.1 404 ", Http("GET /" + ApkDownload.Name + "?v=1 HTTP/1.1\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 405 ", Http("POST /" + ApkDownload.Name + " HTTP/1.1\r\n\r\n"));
            // 8192 bytes with no line break is expected to get 431 rather than a wait for more
            // input.
            Assert.StartsWith("HTTP/1.1 431 ", Http(new string('a', 8192)));
        }
    }

    [Fact]
    public void WindowShowsBothCodesAndTheReceivedFilesAndFreesThePortsWhenClosed()
    {
        var apk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApkDownload.Name);
        File.WriteAllText(apk, "apk");
        var form = new MainForm();
        form.Show();
        var reader = new BarcodeReader();
        // The download QR code must decode to the URL built from the address the window reports.
        Assert.Equal(ApkDownload.Url(MainForm.Address()), reader.Decode((Bitmap)form.Download.Image).Text);
        var pairing = reader.Decode((Bitmap)form.Pairing.Image).Text;
        // The secret must appear as its own space-separated field of the pairing text.
        using (var identity = Identity.Load())
            Assert.Contains(" " + Convert.ToBase64String(identity.Secret) + " ", pairing);
        // The phone pins the certificate by the hash in the pairing text.
        Assert.Equal(1, Phone.Send("127.0.0.1", pairing, new[] { apk }));
        // Runs pending window messages so any status update queued to the form happens before the
        // label is read.
        Application.DoEvents();
        Assert.Equal("已接收 1 个文件", form.Status.Text);
        form.Close();
        // Starting a listener throws if a port is still bound, so getting through this loop shows
        // that closing the form released both ports.
        foreach (var port in new[] { ApkDownload.Port, FileInbox.Port })
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
        }
    }

    [Fact]
    public void InboxSavesTheFilesOfThePairedPhone()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        // The bytes repeat 0 to 255 and add up to 100000, more than the 65537-byte chunk rejected
        // in the theory below.
        var large = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
        File.WriteAllText(Path.Combine(folder, "one.txt"), "first");
        File.WriteAllBytes(Path.Combine(folder, "two.bin"), large);
        var added = Assert.Single(Inbox(pairing => Assert.Equal(2, Phone.Send("127.0.0.1", pairing,
            new[] { Path.Combine(folder, "one.txt"), Path.Combine(folder, "two.bin") }))));
        // Each file is saved in one new folder with a two-digit order prefix.
        Assert.Equal(new[] { "01_one.txt", "02_two.bin" }, Directory.GetFiles(added).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("first", File.ReadAllText(Path.Combine(added, "01_one.txt")));
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(added, "02_two.bin")));
        Assert.Equal("已接收 2 个文件", status);
    }

    [Fact]
    public void InboxCleansTheNames()
    {
        var names = new[] { "a/b.txt", new string('x', 130) + ".pdf", new string('x', 110) + "." + new string('y', 20), ". . ." };
        var added = Assert.Single(Inbox(pairing =>
        {
            using (var ssl = Phone.Connect("127.0.0.1", pairing))
            {
                Phone.Int(ssl, names.Length);
                foreach (var name in names) Phone.Content(ssl, name, new MemoryStream());
                Phone.Acknowledged(ssl);
            }
        }));
        // Worked names: the slash becomes an underscore; 130 x's plus ".pdf" keeps 116 x's, 120
        // characters in all; the long extension is cut to 9 y's, again 120 characters; a name of
        // only dots and spaces is replaced by a fixed name.
        Assert.Equal(new[] { "01_a_b.txt", "02_" + new string('x', 116) + ".pdf",
            "03_" + new string('x', 110) + "." + new string('y', 9), "04_文件" },
            Directory.GetFiles(added).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void InboxDropsAWrongSecret()
    {
        Assert.Empty(Inbox(pairing =>
        {
            // Field 2 of the pairing text is the secret; replacing it must make the connection
            // fail.
            var parts = pairing.Split(' ');
            parts[2] = Convert.ToBase64String(new byte[32]);
            Assert.Throws<IOException>(() => Phone.Connect("127.0.0.1", string.Join(" ", parts)));
        }));
        // A refused phone produces no status report.
        Assert.Null(status);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(33, 0)]
    [InlineData(1, 65537)]
    public void InboxDropsABadTransferAndLeavesNoPartialFolder(int count, int chunk)
    {
        // Cases: zero files, a count of 33 followed by nothing, and one file named "a" that
        // announces a 65537-byte chunk; each must fail the acknowledgement and add nothing.
        Assert.Empty(Inbox(pairing =>
        {
            using (var ssl = Phone.Connect("127.0.0.1", pairing))
            {
                Phone.Int(ssl, count);
                if (chunk > 0)
                {
                    Phone.Int(ssl, 1);
                    ssl.WriteByte((byte)'a');
                    Phone.Int(ssl, chunk);
                }
                Assert.Throws<IOException>(() => Phone.Acknowledged(ssl));
            }
        }));
        Assert.Null(status);
    }

    // Runs a FileInbox with the stored identity for one phone and returns what the phone added
    // to the receiving folder.
    private string[] Inbox(Action<string> phone)
    {
        Directory.CreateDirectory(FileInbox.Folder);
        var before = Directory.GetFileSystemEntries(FileInbox.Folder);
        // The inbox is disposed before the folder is listed again, so the listing happens after
        // the server has stopped.
        using (var identity = Identity.Load())
        using (new FileInbox(identity, text => status = text))
            phone(MainForm.PairingText(IPAddress.Loopback, identity));
        // Only entries that did not exist before are returned.
        return Directory.GetFileSystemEntries(FileInbox.Folder).Except(before).ToArray();
    }

    private static string Http(string request)
    {
        using (var client = new TcpClient("127.0.0.1", ApkDownload.Port))
        {
            var bytes = Encoding.ASCII.GetBytes(request);
            client.GetStream().Write(bytes, 0, bytes.Length);
            // ReadToEnd returns only once the server closes the connection.
            return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
        }
    }
}
