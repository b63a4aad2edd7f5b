// Stand-in for the companion app's sending side, which is another program and not here. It
// speaks FileInbox's protocol to a running computer side: Phone HOST "PAIRING TEXT" FILE...
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

static class Phone
{
    static int Main(string[] args)
    {
        try
        {
            Console.WriteLine("已发送 " + Send(args[0], args[1], args.Skip(2).ToArray()) + " 个文件");
            return 0;
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is AuthenticationException)
        {
            Console.WriteLine("发送失败：" + e.Message);
            return 1;
        }
    }

    internal static int Send(string host, string pairing, string[] paths)
    {
        using (var ssl = Connect(host, pairing))
        {
            Int(ssl, paths.Length);
            foreach (var path in paths)
                using (var file = File.OpenRead(path))
                    Content(ssl, Path.GetFileName(path), file);
            Acknowledged(ssl);
            return paths.Length;
        }
    }

    // The pairing text is "address port secret hash"; the host is given apart, since the phone
    // may reach the computer under another address. Only the certificate with that hash is taken.
    internal static SslStream Connect(string host, string pairing)
    {
        var parts = pairing.Split(' ');
        var client = new TcpClient(host, int.Parse(parts[1])) { ReceiveTimeout = 15000 };
        var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) =>
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(certificate.GetRawCertData())).Replace("-", "") == parts[3];
        });
        ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
        ssl.Write(Convert.FromBase64String(parts[2]), 0, 32);
        Acknowledged(ssl);
        return ssl;
    }

    internal static void Content(Stream stream, string name, Stream file)
    {
        var bytes = Encoding.UTF8.GetBytes(name);
        Int(stream, bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
        var buffer = new byte[65536];
        int count;
        while ((count = file.Read(buffer, 0, buffer.Length)) > 0)
        {
            Int(stream, count);
            stream.Write(buffer, 0, count);
        }
        Int(stream, 0);
    }

    internal static void Int(Stream stream, int value)
    {
        stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
    }

    // The computer answers 1; a dropped connection reads as the end of the stream.
    internal static void Acknowledged(Stream stream)
    {
        stream.Flush();
        if (stream.ReadByte() != 1) throw new IOException("电脑断开了连接");
    }
}
