// Stand-in for the game's web services, for the tests: the HTTPS API on a loopback port with the
// self-signed certificate stand-in.pfx (POST /api/login, GET /api/me), and a plain HTTP server of
// one folder for the update list and the client files. It is not the real service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Meltalor.Stubs
{
    public sealed class GameServices : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly TcpListener api = new TcpListener(IPAddress.Loopback, 0), files = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 certificate;
        private readonly Dictionary<string, string> accounts;
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        private readonly string folder;

        /// <summary>Serves the given folder over HTTP and accepts the given user/password pairs on the API.</summary>
        public GameServices(string folder, Dictionary<string, string> accounts)
        {
            this.folder = Path.GetFullPath(folder);
            this.accounts = accounts;
            using (var pfx = typeof(GameServices).Assembly.GetManifestResourceStream("stand-in.pfx"))
            using (var copy = new MemoryStream())
            {
                pfx.CopyTo(copy);
                certificate = new X509Certificate2(copy.ToArray(), "stand-in");
            }
            api.Start(); files.Start();
            Task.Run(() => Accept(api, true));
            Task.Run(() => Accept(files, false));
        }

        public string ApiUrl { get { return "https://127.0.0.1:" + ((IPEndPoint)api.LocalEndpoint).Port; } }
        public string FilesUrl { get { return "http://127.0.0.1:" + ((IPEndPoint)files.LocalEndpoint).Port; } }
        public string CertificateSha256
        {
            get { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""); }
        }

        private async Task Accept(TcpListener listener, bool tls)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                var ignored = Task.Run(() => Handle(client, tls));
            }
        }

        private void Handle(TcpClient client, bool tls)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (tls)
                    {
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    // The request head is read byte by byte up to the blank line, so the body that
                    // follows is read exactly by its Content-Length.
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        var b = stream.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var first = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines)
                    {
                        var colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    string length;
                    var body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                    for (int read = 0, n; read < body.Length; read += n)
                        if ((n = stream.Read(body, read, body.Length - read)) == 0) return;
                    var path = first[1].Split('?')[0];
                    if (tls) Answer(stream, Route(first[0], path, headers, Encoding.UTF8.GetString(body)));
                    else Serve(stream, path);
                }
                catch
                {
                    // A refused handshake or a dropped connection ends only this request.
                }
            }
        }

        private object[] Route(string method, string path, Dictionary<string, string> headers, string body)
        {
            if (method == "POST" && path == "/api/login")
            {
                var login = Json.Deserialize<Dictionary<string, string>>(body);
                string user, password, expected;
                if (login.TryGetValue("user", out user) && login.TryGetValue("password", out password)
                    && accounts.TryGetValue(user, out expected) && expected == password)
                {
                    var bytes = new byte[32];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                    var token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    tokens[token] = user;
                    return new object[] { 200, new Dictionary<string, string> { { "token", token }, { "user", user } } };
                }
                return new object[] { 401, new Dictionary<string, string> { { "error", "invalid_login" } } };
            }
            if (method == "GET" && path == "/api/me")
            {
                string authorization, owner;
                if (headers.TryGetValue("Authorization", out authorization) && authorization.StartsWith("Bearer ")
                    && tokens.TryGetValue(authorization.Substring(7), out owner))
                    return new object[] { 200, new Dictionary<string, string> { { "user", owner } } };
                return new object[] { 401, new Dictionary<string, string> { { "error", "invalid_token" } } };
            }
            return new object[] { 404, new Dictionary<string, string> { { "error", "not_found" } } };
        }

        private static void Answer(Stream stream, object[] reply)
        {
            Write(stream, (int)reply[0], "application/json", Encoding.UTF8.GetBytes(Json.Serialize(reply[1])));
        }

        private void Serve(Stream stream, string path)
        {
            var full = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
            if (full.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(full)) Write(stream, 200, "application/octet-stream", File.ReadAllBytes(full));
            else Write(stream, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        private static void Write(Stream stream, int status, string type, byte[] body)
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type
                + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            api.Stop(); files.Stop();
        }
    }
}
