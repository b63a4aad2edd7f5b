/*
 * Runs a Windows companion window that lets a phone on the local network download an APK and then
 * send batches of files to this computer. At startup the form loads or creates a lasting identity,
 * which is a self-signed certificate plus a 32-byte secret. It then starts an HTTP listener that
 * serves the APK and a TLS listener that receives files. Two QR codes carry the download URL and
 * the pairing details: address, port, secret and certificate hash. Each listener runs on its own
 * background thread, and closing the form disposes the inbox, the download server and then the
 * identity.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ZXing;

/// <summary>
/// Pairs the TLS certificate that FileInbox presents with the secret a client must send first; the
/// pairing QR code carries both the secret and the certificate's hash.
/// </summary>
sealed class Identity : IDisposable
{
    internal readonly X509Certificate2 Certificate;
    internal readonly byte[] Secret;
    /// <summary>
    /// Set only for a freshly generated identity; a loaded one relies on the private key imported
    /// with the certificate from the file.
    /// </summary>
    private readonly RSACryptoServiceProvider key;
    private Identity(X509Certificate2 certificate, byte[] secret, RSACryptoServiceProvider key = null)
    {
        Certificate = certificate;
        Secret = secret;
        this.key = key;
    }

    /// <summary>
    /// The stored file is encrypted for the current Windows user and holds the 32-byte secret
    /// followed by the certificate as PFX with an empty password. A stored identity is reused only
    /// if it has a private key and stays valid for more than one more day. Otherwise a new one is
    /// generated and overwrites the file, so the phone must pair again.
    /// </summary>
    internal static Identity Load()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanMirror");
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "companion.identity");
        if (File.Exists(file))
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            // A payload of 32 bytes or fewer holds no certificate; Main catches this exception and
            // shows its message.
            if (bytes.Length <= 32) throw new InvalidDataException("电脑配对信息无效");
            var certificate = new X509Certificate2(bytes.Skip(32).ToArray(), "", X509KeyStorageFlags.UserKeySet);
            if (certificate.NotAfter > DateTime.Now.AddDays(1) && certificate.HasPrivateKey)
                return new Identity(certificate, bytes.Take(32).ToArray());
            certificate.Dispose();
        }
        var identity = Generate();
        try
        {
            var bytes = Join(identity.Secret, identity.Certificate.Export(X509ContentType.Pfx, ""));
            File.WriteAllBytes(file, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            return identity;
        }
        catch
        {
            // A save failure releases the new certificate and key before rethrowing, so no
            // half-stored identity is returned.
            identity.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the certificate by hand as DER: issuer and subject are the same name, the serial is
    /// 16 random bytes, and the encoded body is signed with SHA-256 by a new 2048-bit key. The key
    /// container gets a random unique name and is not persisted, so the key exists only while this
    /// process holds it.
    /// </summary>
    private static Identity Generate()
    {
        var key = new RSACryptoServiceProvider(2048,
            new CspParameters(24, null, Guid.NewGuid().ToString()));
        key.PersistKeyInCsp = false;
        try
        {
            var rsa = key.ExportParameters(false);
            var algorithm = Algorithm(0x0b);
            var issuer = Der(0x30, Der(0x31, Der(0x30, Der(0x06, new byte[] { 0x55, 0x04, 0x03 }),
                Der(0x0c, Encoding.UTF8.GetBytes("LanMirror Companion")))));
            var now = DateTime.UtcNow;
            // Starting a day in the past keeps the certificate valid for a peer whose clock runs
            // behind; Load replaces it once less than a day of the five years remains.
            var validity = Der(0x30, Time(now.AddDays(-1)), Time(now.AddYears(5)));
            var publicKey = Der(0x30, Algorithm(0x01), Bits(Der(0x30, Integer(rsa.Modulus), Integer(rsa.Exponent))));
            var info = Der(0x30, Integer(Random(16)), algorithm, issuer, validity, issuer, publicKey);
            byte[] signature;
            using (var hash = SHA256.Create())
                signature = key.SignData(info, hash);
            var bytes = Der(0x30, info, algorithm, Bits(signature));
            return new Identity(new X509Certificate2(bytes).CopyWithPrivateKey(key), Random(32), key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds an algorithm identifier whose object identifier varies only in its last byte,
    /// followed by an empty element; Generate uses one value for the signature and another for the
    /// public key.
    /// </summary>
    private static byte[] Algorithm(byte last)
    {
        return Der(0x30, Der(0x06, new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, last }),
            Der(0x05));
    }

    /// <summary>
    /// The literal Z suffix is correct only for UTC values, which is what Generate passes.
    /// </summary>
    private static byte[] Time(DateTime value)
    {
        return Der(0x18, Encoding.ASCII.GetBytes(value.ToString("yyyyMMddHHmmss'Z'",
            CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Encodes bytes as a positive big-endian integer. Leading zeros are stripped, keeping at least
    /// one byte, and a zero is prepended when the top bit is set, since that bit would mark the
    /// value negative. For example, {00, 00, 85} becomes {85} and then {00, 85}.
    /// </summary>
    private static byte[] Integer(byte[] data)
    {
        var offset = 0;
        while (offset < data.Length - 1 && data[offset] == 0) offset++;
        var value = data.Skip(offset).ToArray();
        return Der(0x02, (value[0] & 0x80) == 0 ? value : Join(new byte[] { 0 }, value));
    }

    /// <summary>
    /// The leading zero byte says no trailing bits of the content are unused.
    /// </summary>
    private static byte[] Bits(byte[] data)
    {
        return Der(0x03, new byte[] { 0 }, data);
    }

    /// <summary>
    /// Prefixes the joined parts with the tag and a length: one byte below 128, 0x81 plus one byte
    /// up to 255, otherwise 0x82 plus two big-endian bytes. For example, 300 content bytes give 82
    /// 01 2C.
    /// </summary>
    private static byte[] Der(byte tag, params byte[][] parts)
    {
        var data = Join(parts);
        byte[] length;
        if (data.Length < 128) length = new[] { (byte)data.Length };
        else if (data.Length <= 255) length = new[] { (byte)0x81, (byte)data.Length };
        else length = new[] { (byte)0x82, (byte)(data.Length >> 8), (byte)data.Length };
        return Join(new[] { tag }, length, data);
    }

    private static byte[] Join(params byte[][] parts)
    {
        return parts.SelectMany(p => p).ToArray();
    }

    private static byte[] Random(int length)
    {
        var data = new byte[length];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
        return data;
    }

    public void Dispose()
    {
        Certificate.Dispose();
        if (key != null) key.Dispose();
    }
}

/// <summary>
/// Receives file batches over TLS, one connection at a time, and stores each batch in its own
/// folder under the user's Downloads.
/// </summary>
sealed class FileInbox : IDisposable
{
    internal const int Port = 38169;
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "局域镜像");
    private readonly TcpListener listener = new TcpListener(IPAddress.Any, Port);
    private readonly Identity identity;
    private readonly Action<string> status;
    /// <summary>
    /// Guards active and closed so Dispose and the accept thread agree on whether a client may
    /// start and which one to close.
    /// </summary>
    private readonly object gate = new object();
    private TcpClient active;
    private bool closed;

    internal FileInbox(Identity identity, Action<string> status)
    {
        this.identity = identity;
        this.status = status;
        listener.Start(1);
        new Thread(Listen) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Serves clients strictly one after another. A client completes a TLS 1.2 handshake without a
    /// client certificate and then sends the 32-byte secret. The server answers with byte 1, the
    /// client sends the batch, and the server answers 1 again once it is stored. Protocol, network
    /// and TLS errors silently drop the client; only a folder permission error is reported.
    /// </summary>
    private void Listen()
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener in Dispose makes this call throw, which ends the thread.
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { return; }
            catch (InvalidOperationException) { return; }
            using (client)
            {
                try
                {
                    lock (gate)
                    {
                        // Checked under the lock so a client accepted while Dispose runs is closed
                        // unserved.
                        if (closed) return;
                        active = client;
                    }
                    // Without these timeouts a silent client could hold the single slot
                    // indefinitely.
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        ssl.AuthenticateAsServer(identity.Certificate, false, SslProtocols.Tls12, false);
                        var hello = new byte[32];
                        Read(ssl, hello, hello.Length);
                        var difference = 0;
                        // All bytes are combined before the test, so timing does not reveal where
                        // the first mismatch lies.
                        for (int i = 0; i < hello.Length; i++) difference |= hello[i] ^ identity.Secret[i];
                        // A wrong secret gets no reply: continue leaves both using blocks, which
                        // closes the stream and socket, and the finally block still clears active.
                        if (difference != 0) continue;
                        ssl.WriteByte(1);
                        ssl.Flush();
                        var count = Receive(ssl);
                        status("已接收 " + count + " 个文件");
                        ssl.WriteByte(1);
                        ssl.Flush();
                    }
                }
                catch (IOException) { }
                catch (InvalidDataException) { }
                catch (SocketException) { }
                catch (AuthenticationException) { }
                catch (ObjectDisposedException) { }
                catch (UnauthorizedAccessException) { status("无法写入接收文件夹"); }
                finally
                {
                    lock (gate) active = null;
                }
            }
        }
    }

    /// <summary>
    /// The batch starts with a big-endian file count from 1 to 32. Each file then sends a name
    /// length from 1 to 1024, the UTF-8 name, and length-prefixed content chunks ended by a zero
    /// length. Files go into a dot-prefixed .partial folder, which is renamed to its final name
    /// only after every file has arrived.
    /// </summary>
    private static int Receive(Stream stream)
    {
        var fourBytes = new byte[4];
        int count = ReadInt(stream, fourBytes);
        if (count < 1 || count > 32) throw new InvalidDataException();
        Directory.CreateDirectory(Folder);
        // Eight GUID hex digits keep batches received in the same second apart.
        var name = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                   Guid.NewGuid().ToString("N").Substring(0, 8);
        var temporary = Path.Combine(Folder, "." + name + ".partial");
        Directory.CreateDirectory(temporary);
        long total = 0;
        var buffer = new byte[65536];
        try
        {
            for (int index = 1; index <= count; index++)
            {
                int length = ReadInt(stream, fourBytes);
                if (length < 1 || length > 1024) throw new InvalidDataException();
                Read(stream, buffer, length);
                var raw = Encoding.UTF8.GetString(buffer, 0, length);
                // Path separators count as invalid characters here, so each name stays a single
                // entry inside the temporary folder.
                foreach (var invalid in Path.GetInvalidFileNameChars()) raw = raw.Replace(invalid, '_');
                // Long names are cut to 120 characters, keeping an extension of up to 16: a
                // 130-character name ending in .jpeg keeps its first 115 characters plus .jpeg.
                if (raw.Length > 120)
                {
                    var extension = Path.GetExtension(raw);
                    raw = extension.Length <= 16 ? raw.Substring(0, 120 - extension.Length) + extension : raw.Substring(0, 120);
                }
                raw = raw.Trim().TrimEnd('.', ' ');
                if (raw.Length == 0) raw = "文件";
                // The two-digit index keeps duplicate names apart and preserves send order.
                using (var file = new FileStream(Path.Combine(temporary, index.ToString("D2") + "_" + raw),
                    FileMode.CreateNew))
                {
                    while ((length = ReadInt(stream, fourBytes)) != 0)
                    {
                        // A negative length means the top bit was set. The running total is
                        // updated before the comparison, so any chunk that pushes the batch past 8
                        // GiB rejects the whole batch.
                        if (length < 0 || length > buffer.Length || (total += length) > 8L * 1024 * 1024 * 1024)
                            throw new InvalidDataException();
                        Read(stream, buffer, length);
                        file.Write(buffer, 0, length);
                    }
                }
            }
            // After the move, temporary no longer exists, so the finally block deletes it only
            // when the batch failed.
            Directory.Move(temporary, Path.Combine(Folder, name));
            return count;
        }
        finally
        {
            if (Directory.Exists(temporary))
            {
                try { Directory.Delete(temporary, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Reads a big-endian signed value: 00 00 01 00 gives 256.
    /// </summary>
    private static int ReadInt(Stream stream, byte[] bytes)
    {
        Read(stream, bytes, 4);
        return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
    }

    /// <summary>
    /// Loops because a read may return fewer bytes than asked. A zero return means the peer closed
    /// early; EndOfStreamException is an IOException, which Listen treats as a dropped client.
    /// </summary>
    private static void Read(Stream stream, byte[] buffer, int length)
    {
        int offset = 0;
        while (offset < length)
        {
            int count = stream.Read(buffer, offset, length - offset);
            if (count == 0) throw new EndOfStreamException();
            offset += count;
        }
    }

    /// <summary>
    /// Stops the listener to end the accept loop and closes the current client so that a blocked
    /// read fails; the lock stops Listen from registering a new client in between.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            closed = true;
            listener.Stop();
            if (active != null) active.Close();
        }
    }
}

/// <summary>
/// Serves the APK bytes, read once at construction, over plain HTTP, with one request per
/// connection.
/// </summary>
sealed class ApkDownload : IDisposable
{
    internal const int Port = 38168;
    internal const string Name = "LanMirrorCompanion-0.6.apk";
    private readonly byte[] apk;
    private readonly TcpListener listener = new TcpListener(IPAddress.Any, Port);
    /// <summary>
    /// Volatile because Dispose writes it on the UI thread while Accept reads it on its own thread.
    /// </summary>
    private volatile bool closing;

    internal ApkDownload(string apkPath)
    {
        apk = File.ReadAllBytes(apkPath);
        listener.Start(4);
        new Thread(Accept) { IsBackground = true }.Start();
    }

    internal static string Url(object address)
    {
        return "http://" + address + ":" + Port + "/" + Name;
    }

    /// <summary>
    /// A SocketException from one client moves on to the next accept, but after Dispose it ends the
    /// loop; IOException covers timeouts and resets while serving.
    /// </summary>
    private void Accept()
    {
        while (!closing)
        {
            try
            {
                using (var client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 3500;
                    client.SendTimeout = 5000;
                    Serve(client.GetStream());
                }
            }
            catch (SocketException) { if (closing) return; }
            catch (IOException) { }
            catch (ObjectDisposedException) { return; }
            // Dispose may stop the listener between the closing check and the accept call.
            catch (InvalidOperationException) { return; }
        }
    }

    /// <summary>
    /// Reads until the blank line ending the headers, within 8192 bytes. Each pass rescans from
    /// three bytes before the old end, so a terminator split across reads is still found: after a
    /// first read of 100 bytes, scanning resumes at 97. A client that closes early gets no reply.
    /// </summary>
    private void Serve(NetworkStream stream)
    {
        var request = new byte[8192];
        int length = 0;
        while (length < request.Length)
        {
            int count = stream.Read(request, length, request.Length - length);
            if (count == 0) return;
            int scan = Math.Max(0, length - 3);
            length += count;
            for (int index = scan; index + 3 < length; index++)
                if (request[index] == 13 && request[index + 1] == 10 &&
                    request[index + 2] == 13 && request[index + 3] == 10)
                {
                    Respond(stream, Encoding.ASCII.GetString(request, 0, index));
                    return;
                }
        }
        WriteHeader(stream, "431 Request Header Fields Too Large", 0, false);
    }

    /// <summary>
    /// Only the request line matters: it needs exactly three space-separated parts with the APK
    /// path, else 404. GET and HEAD get identical headers with the full length, but only GET gets
    /// the body.
    /// </summary>
    private void Respond(NetworkStream stream, string headers)
    {
        int end = headers.IndexOf("\r\n", StringComparison.Ordinal);
        var first = (end < 0 ? headers : headers.Substring(0, end)).Split(' ');
        if (first.Length != 3 || first[1] != "/" + Name)
        {
            WriteHeader(stream, "404 Not Found", 0, false);
            return;
        }
        bool get = first[0] == "GET";
        if (!get && first[0] != "HEAD")
        {
            WriteHeader(stream, "405 Method Not Allowed", 0, false);
            return;
        }
        WriteHeader(stream, "200 OK", apk.Length, true);
        if (get) stream.Write(apk, 0, apk.Length);
    }

    /// <summary>
    /// Every response gives its length and Connection: close, matching Accept, which closes after
    /// one request.
    /// </summary>
    private static void WriteHeader(NetworkStream stream, string status, int length, bool isApk)
    {
        var apkHeaders = isApk
            ? "Content-Type: application/vnd.android.package-archive\r\n" +
              "Content-Disposition: attachment; filename=\"" + Name + "\"\r\n"
            : "";
        var header = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + status + "\r\n" + apkHeaders +
            "Content-Length: " + length.ToString(CultureInfo.InvariantCulture) + "\r\n" +
            "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        stream.Write(header, 0, header.Length);
    }

    public void Dispose()
    {
        closing = true;
        listener.Stop();
    }
}

/// <summary>
/// Field initializers run before the constructor body, so the identity is loaded and the download
/// server is listening before any control is created.
/// </summary>
sealed class MainForm : Form
{
    internal readonly Label Download, Pairing, Status;
    private readonly Identity identity = Identity.Load();
    private readonly ApkDownload apk = new ApkDownload(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApkDownload.Name));
    private readonly FileInbox inbox;

    [STAThread]
    static void Main()
    {
        MainForm form;
        // An invalid stored identity shows its message and exits without opening the window.
        try { form = new MainForm(); }
        catch (InvalidDataException e)
        {
            MessageBox.Show(e.Message, "局域镜像");
            return;
        }
        Application.Run(form);
    }

    internal MainForm()
    {
        var address = Address();
        var url = ApkDownload.Url(address);
        Text = "局域镜像";
        ClientSize = new Size(660, 400);
        Download = Code(url, url, 10);
        Pairing = Code(PairingText(address, identity), "用手机端扫码配对", 330);
        Status = new Label { Text = "等待手机发送文件", Location = new Point(10, 360), Size = new Size(640, 30) };
        Controls.AddRange(new Control[] { Download, Pairing, Status });
        // FileInbox reports from its own thread, so the text is handed to the UI thread.
        inbox = new FileInbox(identity, text => BeginInvoke((Action)(() => Status.Text = text)));
    }

    // The phone reaches the computer at the IPv4 address of the first interface that is up and
    // not loopback.
    internal static IPAddress Address()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
    }

    // One line: the address, the inbox port, the secret in Base64 and the SHA-256 of the
    // certificate in hex, separated by spaces. The phone pins the certificate by that hash.
    internal static string PairingText(IPAddress address, Identity identity)
    {
        using (var hash = SHA256.Create())
            return address + " " + FileInbox.Port + " " + Convert.ToBase64String(identity.Secret) + " " +
                   BitConverter.ToString(hash.ComputeHash(identity.Certificate.RawData)).Replace("-", "");
    }

    /// <summary>
    /// Draws a 300-pixel QR image at the top of a 320 by 340 label, with the caption underneath.
    /// </summary>
    private static Label Code(string text, string caption, int left)
    {
        var writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE };
        writer.Options.Width = writer.Options.Height = 300;
        return new Label
        {
            Image = writer.Write(text), Text = caption, Location = new Point(left, 10), Size = new Size(320, 340),
            ImageAlign = ContentAlignment.TopCenter, TextAlign = ContentAlignment.BottomCenter
        };
    }

    /// <summary>
    /// Both listeners stop before the identity is disposed, because the inbox thread uses its
    /// certificate and secret.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        inbox.Dispose();
        apk.Dispose();
        identity.Dispose();
        base.OnFormClosed(e);
    }
}
