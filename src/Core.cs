/*
 * Manages a game client installation from the launcher side. Settings, cached file hashes, an
 * error log and remembered logins are stored DPAPI-encrypted for the current Windows user under
 * the local application data folder. Requests go to a JSON API over HTTPS that is pinned to one
 * certificate hash, and client files are verified or downloaded against a plain-text update list.
 * The constructor must run first, because it migrates legacy files, loads settings and resets the
 * server addresses before any other member reads them. Update and SelfUpdate both fetch the update
 * list, which also fills LauncherSha and LauncherSize as a side effect.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Meltalor
{
    /// <summary>
    /// One instance holds both the session state (Token, User, GamePassword) and the settings. Its
    /// fields are public and mutable.
    /// </summary>
    public sealed class Core
    {
        /// <summary>
        /// Raises the serializer's length limit to 16 × 1024 × 1024 = 16,777,216 characters, so
        /// larger API responses and saved settings still deserialize.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        public const string LauncherUrl = "https://launcher.example/LauncherMeltalor.exe";
        /// <summary>
        /// Extra entropy for DPAPI protection of settings, cache and log. Unprotect must receive
        /// the same bytes, otherwise decryption fails and ReadSecret returns null. The login file
        /// uses a different entropy array.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MELTALOR-launcher-data");
        public SettingsData Settings;
        public System.Security.SecureString GamePassword;
        public long LauncherSize;
        /// <summary>
        /// Volatile so that a value set on another thread is seen by the download loop, which polls
        /// it every 200 ms.
        /// </summary>
        public volatile bool Paused;
        /// <summary>
        /// Accumulates across every Update call and is never reset here.
        /// </summary>
        public long DownloadedBytes;
        public readonly string BasePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Per-user storage separate from the install folder; MoveOldData migrates older files from
        /// BasePath into it.
        /// </summary>
        public readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTALOR", "Launcher");
        public string Token = "";
        public string User = "";
        public string ClientVersion = "";
        public string LauncherSha = "";
        public string DataFile(string name)
        {
            return Path.Combine(DataPath, name);
        }
        /// <summary>
        /// Encrypts UTF-8 text for the current user and writes it through a ".tmp" file followed by
        /// File.Replace or File.Move, so an interrupted write leaves the previous target intact.
        /// The plaintext byte array is wiped in finally even if encryption or I/O throws, but the
        /// text string itself remains in memory.
        /// </summary>
        public static void WriteSecret(string path, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, encrypted);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
        /// <summary>
        /// Returns null both when the file is absent and when it cannot be read or decrypted, for
        /// example when it was protected by another Windows user. Callers therefore treat a damaged
        /// file like a first run.
        /// </summary>
        public static string ReadSecret(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(path);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Because the log is stored encrypted, each append decrypts the whole log. Once it exceeds
        /// 60,000 characters, only the last 40,000 are kept before the new line is added; a
        /// 60,001-character log, for example, shrinks to its final 40,000. Any line break must be
        /// part of line.
        /// </summary>
        public void AppendErrorLog(string line)
        {
            var path = DataFile("launcher.log");
            var text = ReadSecret(path) ?? "";
            if (text.Length > 60000) text = text.Substring(text.Length - 40000);
            WriteSecret(path, text + line);
        }
        /// <summary>
        /// Looks for each legacy file both next to the executable and in DataPath. A JSON file is
        /// encrypted into its .dat name only if that .dat does not exist yet, and the legacy file
        /// is then deleted either way, so existing encrypted data wins. The old login file is moved
        /// unchanged, and the old error log is deleted. A failure on one file is swallowed without
        /// stopping the others.
        /// </summary>
        private void MoveOldData()
        {
            Directory.CreateDirectory(DataPath);
            foreach (var map in new[]
            {
                new[] { "launcher.json", "settings.dat" },
                new[] { "launcher-cache.json", "cache.dat" }
            })
            {
                foreach (var path in new[] { Path.Combine(BasePath, map[0]), DataFile(map[0]) })
                {
                    try
                    {
                        if (!File.Exists(path)) continue;
                        if (!File.Exists(DataFile(map[1]))) WriteSecret(DataFile(map[1]), File.ReadAllText(path));
                        File.Delete(path);
                    }
                    catch
                    {
                        // An unreadable legacy file should not prevent launching the game.
                    }
                }
            }
            foreach (var path in new[] { Path.Combine(BasePath, "launcher-login.dat"), DataFile("launcher-login.dat") })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        if (!File.Exists(DataFile("login.dat"))) File.Move(path, DataFile("login.dat"));
                        else File.Delete(path);
                    }
                }
                catch
                {
                }
            }
            foreach (var name in new[] { "launcher-error.log" })
            {
                foreach (var path in new[] { Path.Combine(BasePath, name), DataFile(name) })
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }
        }
        /// <summary>
        /// Migration runs before settings.dat is read, so settings migrated from a legacy
        /// launcher.json are picked up on the same start. A missing, undecryptable or invalid file
        /// yields default settings.
        /// </summary>
        public Core()
        {
            MoveOldData();
            var raw = ReadSecret(DataFile("settings.dat"));
            try { Settings = raw != null ? Json.Deserialize<SettingsData>(raw) : new SettingsData(); }
            catch { Settings = new SettingsData(); }
            // Sets TLS 1.2 process-wide for every later WebRequest.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (String.IsNullOrWhiteSpace(Settings.ClientPath)) Settings.ClientPath = Path.Combine(BasePath, "client");
            // Channel must be 1 to 4; any other saved value falls back to 1.
            if (Settings.Channel < 1 || Settings.Channel > 4) Settings.Channel = 1;
            // The API address, certificate pin, server IP, download and update URLs and auth port
            // are always taken from a fresh SettingsData, so saved values for them are ignored on
            // load.
            var defaults = new SettingsData();
            Settings.ApiUrl = defaults.ApiUrl;
            Settings.CertificateSha256 = defaults.CertificateSha256;
            Settings.ServerIp = defaults.ServerIp;
            Settings.DownloadUrl = defaults.DownloadUrl;
            Settings.UpdateUrl = defaults.UpdateUrl;
            Settings.AuthPort = defaults.AuthPort;
            // A saved website is kept only if it uses https; otherwise the default is used.
            if (String.IsNullOrWhiteSpace(Settings.WebsitePath) || !Settings.WebsitePath.StartsWith("https://"))
                Settings.WebsitePath = defaults.WebsitePath;
        }
        /// <summary>
        /// Channel 1 gives 11001 + 10 = 11011, and channel 4 gives 11041.
        /// </summary>
        public int GamePort { get { return 11001 + Settings.Channel * 10; } }
        /// <summary>
        /// Streams the file into SHA-256 and returns 64 lowercase hex characters, allowing other
        /// readers to keep the file open. It throws if the file is missing.
        /// </summary>
        public static string Hash(string p)
        {
            using (var sha = SHA256.Create())
            using (var f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The GUID in the temp name keeps two writers of the same target from sharing a temp file.
        /// Text is written as UTF-8 without a byte-order mark.
        /// </summary>
        public static void AtomicText(string p, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            var temp = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(p)) File.Replace(temp, p, null);
            else File.Move(temp, p);
        }
        public void Save() { WriteSecret(DataFile("settings.dat"), Json.Serialize(Settings)); }
        /// <summary>
        /// Maps a relative path (forward slashes allowed) to an absolute path inside the client
        /// folder. Empty, rooted or colon-containing paths are rejected. After normalisation, the
        /// prefix check against root, which ends in a separator, catches ".." escapes and also
        /// sibling folders such as "client2". The loop then walks from the file's folder up to and
        /// including root and throws if any existing directory is a reparse point. For example,
        /// with root "C:\g\client\" and "data/a.bin", it checks "C:\g\client\data", then
        /// "C:\g\client", and stops before "C:\g".
        /// </summary>
        public string ClientFile(string relative)
        {
            var root = Path.GetFullPath(Settings.ClientPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new IOException("invalid_path");
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("invalid_path");
            var current = Path.GetDirectoryName(full);
            while (current != null && current.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length)
            {
                if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("reparse_path");
                current = Path.GetDirectoryName(current);
            }
            return full;
        }
        /// <summary>
        /// True if any process on the machine has the client executable's name.
        /// </summary>
        public bool GameRunning() { return System.Diagnostics.Process.GetProcessesByName("Metin2").Length > 0; }
        /// <summary>
        /// Parses each line as whitespace-separated tokens and keeps the first two as key and
        /// value. Keys are compared case-insensitively, and a later duplicate overwrites an earlier
        /// one. A missing file yields an empty dictionary.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> ReadGameSettings()
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var path = ClientFile("config/metin2.cfg");
            if (File.Exists(path)) foreach (var line in File.ReadAllLines(path))
            {
                var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 2) values[p[0]] = p[1];
            }
            return values;
        }
        /// <summary>
        /// Every update is validated inside the loop, and the file is written only after the loop,
        /// so one invalid key or value throws before anything changes on disk. Keys match
        /// case-sensitively here, and every line whose first token matches is rewritten; a key with
        /// no matching line is appended. The previous file is copied to ".launcher-backup",
        /// overwriting the last backup, and the lines are joined with CRLF.
        /// </summary>
        public void WriteGameSettings(System.Collections.Generic.Dictionary<string, string> updates)
        {
            if (GameRunning()) throw new ApiException("close_game");
            var path = ClientFile("config/metin2.cfg");
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new System.Collections.Generic.List<string>();
            foreach (var setting in updates)
            {
                if (!Regex.IsMatch(setting.Key, "^[A-Z_]+$") || !Regex.IsMatch(setting.Value, "^[0-9.]+$")) throw new IOException("invalid_setting");
                var replaced = false;
                for (var i = 0; i < lines.Count; i++)
                {
                    var p = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length > 0 && p[0] == setting.Key) { lines[i] = setting.Key + "\t" + setting.Value; replaced = true; }
                }
                if (!replaced) lines.Add(setting.Key + "\t" + setting.Value);
            }
            if (File.Exists(path)) File.Copy(path, path + ".launcher-backup", true);
            AtomicText(path, String.Join("\r\n", lines) + "\r\n");
        }
        /// <summary>
        /// The language is checked against the fixed code list before the running-game check, and
        /// nothing is written unless both pass.
        /// </summary>
        public void WriteLocale()
        {
            if (!Regex.IsMatch(Settings.Language, "^(cz|en|de|pl|ae|br|dk|es|fr|gr|hu|it|nl|pt|ro|ru|tr)$")) throw new IOException("invalid_locale");
            if (GameRunning()) throw new ApiException("close_game");
            AtomicText(ClientFile("config/locale.cfg"), Settings.Language);
        }
        /// <summary>
        /// Sends a POST with a JSON body when data is given and a GET otherwise, adding the bearer
        /// token if one is set. It requires a certificate pin and an https URL, and it disables
        /// redirects so the answer comes from the pinned host. A success body is returned as a
        /// dictionary. For an HTTP error, the body's "error" value becomes an ApiException. If that
        /// body is not JSON or lacks "error", the empty catch swallows the failure and
        /// "service_unavailable" is thrown, as it also is when no response arrives at all.
        /// Exceptions other than WebException, such as invalid JSON on success, propagate
        /// unchanged.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> Api(string route, object data = null)
        {
            if (String.IsNullOrEmpty(Settings.CertificateSha256)) throw new ApiException("api_not_configured");
            var uri = new Uri(Settings.ApiUrl.TrimEnd('/') + route);
            if (uri.Scheme != "https") throw new ApiException("https_required");
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.AllowAutoRedirect = false;
            req.ServerCertificateValidationCallback = ValidateCertificate;
            req.Accept = "application/json";
            if (Token.Length > 0) req.Headers["Authorization"] = "Bearer " + Token;
            if (data != null)
            {
                req.Method = "POST"; req.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes(Json.Serialize(data));
                req.ContentLength = body.Length;
                using (var s = await req.GetRequestStreamAsync()) await s.WriteAsync(body, 0, body.Length);
                // Wipes the serialized request bytes after sending; the serialized string is not
                // wiped.
                Array.Clear(body, 0, body.Length);
            }
            try
            {
                using (var resp = await req.GetResponseAsync())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                    return Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(await reader.ReadToEndAsync());
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    using (var resp = e.Response)
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        try
                        {
                            var values = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd());
                            throw new ApiException(Convert.ToString(values["error"]));
                        }
                        catch (ApiException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }
                throw new ApiException("service_unavailable");
            }
        }
        /// <summary>
        /// Copies the SecureString into an unmanaged BSTR, builds a managed string from it, then
        /// zeroes and frees the BSTR. The returned string is ordinary managed memory.
        /// </summary>
        public static string Plain(System.Security.SecureString secret)
        {
            var ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secret);
            try { return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr); }
            finally { System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr); }
        }
        /// <summary>
        /// Accepts the server only if the SHA-256 of its certificate's raw data equals the
        /// configured fingerprint, ignoring colons and letter case. SslPolicyErrors and the chain
        /// are not consulted, so the hash alone decides and a certificate with another hash fails.
        /// </summary>
        bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            using (var sha = SHA256.Create())
                return certificate != null && String.Equals(BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""),
                    Settings.CertificateSha256.Replace(":", ""), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Clears only the in-memory session; the remembered login file stays until
        /// ForgetRememberedLogin.
        /// </summary>
        public void Forget()
        {
            Token = ""; User = "";
            if (GamePassword != null) { GamePassword.Dispose(); GamePassword = null; }
        }
        /// <summary>
        /// Has three paths. If the client is already running, another instance is started without
        /// writing the locale or logging in. If there is no token or password, the locale is
        /// written and the client starts plainly. Otherwise the session is confirmed through
        /// "/api/me" first, which throws if the API rejects it, and the login is handed over
        /// through a pipe. The running check must come before WriteLocale, which would throw
        /// "close_game".
        /// </summary>
        public async Task Launch()
        {
            if (!File.Exists(ClientFile("Metin2.exe"))) throw new ApiException("client_missing");
            if (GameRunning()) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ClientFile("Metin2.exe")) { WorkingDirectory = Settings.ClientPath, UseShellExecute = true }); return; }
            WriteLocale();
            if (Token.Length == 0 || GamePassword == null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ClientFile("Metin2.exe")) { WorkingDirectory = Settings.ClientPath, UseShellExecute = true });
                return;
            }
            await Api("/api/me");
            // A random pipe name per launch reaches the client through an environment variable,
            // which requires UseShellExecute false. The ACL drops inherited rules and allows only
            // the current Windows user, and the one-instance limit admits a single client
            // connection.
            var pipeName = "MELTALOR-" + Guid.NewGuid().ToString("N");
            var security = new System.IO.Pipes.PipeSecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.IO.Pipes.PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            var pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.Out, 1,
                System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 4096, 4096, security);
            var info = new System.Diagnostics.ProcessStartInfo(ClientFile("Metin2.exe"))
            {
                WorkingDirectory = Settings.ClientPath,
                UseShellExecute = false,
            };
            info.EnvironmentVariables["MELTALOR_LOGIN_PIPE"] = pipeName;
            // Copies of the password and user let Forget dispose GamePassword during the wait
            // without affecting the handoff.
            var launchPassword = GamePassword.Copy();
            var launchUser = User;
            // Waits up to 90,000 ms for the client to connect and then writes five
            // newline-terminated lines: user, password, server IP, game port and auth port. On
            // timeout the task throws, and the using blocks dispose the pipe and the password
            // copy.
            var send = Task.Run(async () =>
            {
                using (pipe)
                using (launchPassword)
                {
                    var connected = Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);
                    if (await Task.WhenAny(connected, Task.Delay(90000)) != connected) throw new TimeoutException();
                    await connected;
                    using (var writer = new System.IO.StreamWriter(pipe, new UTF8Encoding(false)))
                    {
                        await writer.WriteAsync(launchUser + "\n" + Plain(launchPassword) + "\n" + Settings.ServerIp + "\n" + GamePort + "\n" + Settings.AuthPort + "\n");
                        await writer.FlushAsync();
                    }
                }
            });
            try
            {
                System.Diagnostics.Process.Start(info);
            }
            catch
            {
                // Disposing the pipe ends the waiting task with an exception instead of leaving it
                // waiting for the full 90 seconds.
                pipe.Dispose();
                throw;
            }
            // Reading the exception marks a failed handoff as observed. Launch does not await
            // send, so such failures never reach the caller.
            send.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// True only when the marker file exists and its trimmed content is exactly "1".
        /// </summary>
        public static bool HasGameHook(string client)
        {
            var marker = Path.Combine(client, "config", "launcher-bridge.version");
            return File.Exists(marker) && File.ReadAllText(marker).Trim() == "1";
        }

        /// <summary>
        /// Uses the local client-manifest.json rather than the remote update list. Each file counts
        /// as missing, or as changed when its size differs or, with a matching size, its full hash
        /// differs; the || skips hashing on a size mismatch. Work runs on a pool thread with a
        /// progress report per file. A path rejected by ClientFile aborts the whole check.
        /// </summary>
        public async Task<CheckResult> Check(IProgress<string> progress)
        {
            var manifestPath = Path.Combine(BasePath, "client-manifest.json");
            if (!File.Exists(manifestPath)) throw new ApiException("manifest_missing");
            var manifest = Json.Deserialize<FileManifest>(File.ReadAllText(manifestPath));
            if (manifest.files.Count == 0) throw new ApiException("manifest_missing");
            var result = new CheckResult();
            await Task.Run(() =>
            {
                foreach (var file in manifest.files)
                {
                    var path = ClientFile(file.path);
                    if (!File.Exists(path)) result.Missing.Add(file.path);
                    else if (new FileInfo(path).Length != file.size || !String.Equals(Hash(path), file.sha256, StringComparison.OrdinalIgnoreCase)) result.Changed.Add(file.path);
                    result.Checked++;
                    progress.Report(result.Checked + " / " + manifest.files.Count + "  " + file.path);
                }
            });
            return result;
        }
        /// <summary>
        /// Scanning reports 0–30 percent and downloading 30–100. When full is true the saved hash
        /// cache is not loaded, so every existing file is rehashed. Files marked keep are
        /// downloaded only when missing, and reinstall re-downloads every other file. The cache key
        /// is path, length and write ticks, so any change in size or timestamp misses the cache and
        /// forces a fresh hash.
        /// </summary>
        public async Task<CheckResult> Update(IProgress<string> status, IProgress<double> percent, bool full, bool reinstall = false)
        {
            if (GameRunning()) throw new ApiException("close_game");
            var manifest = await ReadUpdateList();
            if (manifest.files.Count == 0) throw new ApiException("manifest_missing");
            Directory.CreateDirectory(Settings.ClientPath);
            var cacheFile = DataFile("cache.dat");
            var cache = new System.Collections.Generic.Dictionary<string, string>();
            if (!full)
            {
                try
                {
                    var saved = ReadSecret(cacheFile);
                    if (saved != null) cache = Json.Deserialize<System.Collections.Generic.Dictionary<string, string>>(saved);
                }
                catch { cache = new System.Collections.Generic.Dictionary<string, string>(); }
            }

            var result = new CheckResult();
            var todo = new System.Collections.Generic.List<ManifestEntry>();
            await Task.Run(() =>
            {
                foreach (var file in manifest.files)
                {
                    var path = ClientFile(file.path);
                    result.Checked++; status.Report(result.Checked + " / " + manifest.files.Count + "  " + file.path); percent.Report(30.0 * result.Checked / manifest.files.Count);
                    if (!File.Exists(path)) { result.Missing.Add(file.path); todo.Add(file); continue; }
                    if (file.keep) continue;
                    if (reinstall) { result.Changed.Add(file.path); todo.Add(file); continue; }
                    var info = new FileInfo(path);
                    var key = file.path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                    string hash;
                    if (!cache.TryGetValue(key, out hash)) hash = Hash(path);
                    // Keys for unchanged files are carried over, while keys from earlier sizes or
                    // times also remain in the saved cache.
                    cache[key] = hash;
                    if (info.Length != file.size || !String.Equals(hash, file.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Changed.Add(file.path); todo.Add(file);
                    }
                }
            });
            // Uses manifest sizes, not response lengths; Math.Max(1, ...) avoids dividing by zero
            // when the sizes add up to 0.
            var downloadBytes = todo.Sum(x => x.size);
            long downloaded = 0;
            foreach (var file in todo)
            {
                var path = ClientFile(file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temp = path + ".download";
                // Escapes each path segment separately, so slashes stay separators while spaces
                // and other characters are encoded.
                var uri = new Uri(Settings.DownloadUrl.TrimEnd('/') + "/" + string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString)));
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = false;
                using (var resp = await req.GetResponseAsync())
                using (var stream = resp.GetResponseStream())
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536]; long filePart = 0; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        filePart += read; DownloadedBytes += read;
                        while (Paused) await Task.Delay(200);
                        // Shifting by 20 gives whole MiB; 5,500,000 bytes shows as 5.
                        status.Report(file.path + "  " + (filePart >> 20) + " / " + (file.size >> 20) + " MB");
                        percent.Report(30.0 + 70.0 * (downloaded + filePart) / Math.Max(1, downloadBytes));
                    }
                }
                // A hash mismatch aborts the entire update. Files already replaced stay in place,
                // and the cache is not saved.
                if (!String.Equals(Hash(temp), file.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(temp); throw new ApiException("download_corrupt"); }
                // Clears a read-only attribute so the delete does not fail before the move.
                if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                File.Move(temp, path);
                downloaded += file.size;
                var final = new FileInfo(path);
                // Records the manifest hash under the new file's key, so the next update skips
                // rehashing it.
                cache[file.path + "|" + final.Length + "|" + final.LastWriteTimeUtc.Ticks] = file.sha256;
            }
            // The cache is written only after every download succeeds.
            WriteSecret(cacheFile, Json.Serialize(cache));
            percent.Report(100);
            ClientVersion = manifest.version;
            return result;
        }
        public static string ExePath { get { return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName; } }
        /// <summary>
        /// Removes an ".old" executable left by an earlier self-update, ignoring failures such as
        /// the file still being locked.
        /// </summary>
        public static void CleanOldLauncher()
        {
            try
            {
                var old = ExePath + ".old";
                if (File.Exists(old)) { File.SetAttributes(old, FileAttributes.Normal); File.Delete(old); }
            }
            catch { }
        }
        /// <summary>
        /// Skipped when a "source" folder exists beside the executable, when the update list gives
        /// no 64-character launcher hash, or when the current executable already matches it.
        /// Otherwise the new build downloads to ".new" and must match both the listed size and
        /// hash. The running executable is renamed to ".old", the new one is moved into its place,
        /// and on failure the old one is moved back. Returns true after starting the new instance.
        /// </summary>
        public async Task<bool> SelfUpdate(IProgress<string> status)
        {
            if (Directory.Exists(Path.Combine(BasePath, "source"))) return false;
            await ReadUpdateList();
            if (LauncherSha.Length != 64) return false;
            var exe = ExePath;
            if (string.Equals(Hash(exe), LauncherSha, StringComparison.OrdinalIgnoreCase)) return false;
            status.Report("launcher");
            var replacement = exe + ".new";
            // The first 12 hash characters make the URL differ for each launcher build.
            var req = (HttpWebRequest)WebRequest.Create(LauncherUrl + "?v=" + LauncherSha.Substring(0, 12));
            req.Timeout = 30000; req.ReadWriteTimeout = 60000;
            req.UserAgent = "MELTALOR-Launcher";
            using (var resp = await req.GetResponseAsync())
            using (var stream = resp.GetResponseStream())
            using (var output = new FileStream(replacement, FileMode.Create, FileAccess.Write, FileShare.None))
                await stream.CopyToAsync(output);
            if (new FileInfo(replacement).Length != LauncherSize || !string.Equals(Hash(replacement), LauncherSha, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(replacement);
                throw new ApiException("download_corrupt");
            }
            var old = exe + ".old";
            CleanOldLauncher();
            File.Move(exe, old);
            try { File.Move(replacement, exe); }
            catch { File.Move(old, exe); throw; }
            try { File.SetAttributes(old, FileAttributes.Hidden); } catch { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = BasePath, UseShellExecute = true });
            return true;
        }
        /// <summary>
        /// Blank lines and lines starting with "#" are skipped. "version X" sets the version, and
        /// "launcher &lt;sha&gt; &lt;size&gt;" must have exactly three space-separated parts. File
        /// lines split into at most four parts, so the path may contain spaces; for example "&lt;64
        /// hex&gt; 2048 - data/my file.bin" gives size 2048, keep false and path "data/my
        /// file.bin". Only a third token of "keep" sets keep, and malformed lines are dropped
        /// silently.
        /// </summary>
        private async Task<FileManifest> ReadUpdateList()
        {
            // The tick-based query makes each request URL unique.
            var req = (HttpWebRequest)WebRequest.Create(Settings.UpdateUrl + "?t=" + DateTime.UtcNow.Ticks);
            req.Timeout = 20000; req.ReadWriteTimeout = 30000;
            req.Headers["Cache-Control"] = "no-cache";
            req.UserAgent = "MELTALOR-Launcher";
            string raw;
            try
            {
                using (var resp = await req.GetResponseAsync())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) raw = await reader.ReadToEndAsync();
            }
            catch (WebException)
            {
                // Only network errors map to "update_unavailable"; parsing below never throws for
                // bad lines.
                throw new ApiException("update_unavailable");
            }
            var manifest = new FileManifest();
            foreach (var rawLine in raw.Split('\n'))
            {
                // Trim removes the CR of CRLF line endings, and a leading byte-order mark is
                // stripped.
                var line = rawLine.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("version ")) { manifest.version = line.Substring(8).Trim(); continue; }
                if (line.StartsWith("launcher "))
                {
                    var launcherParts = line.Split(' ');
                    long launcherSize;
                    if (launcherParts.Length == 3 && launcherParts[1].Length == 64 && long.TryParse(launcherParts[2], out launcherSize))
                    {
                        LauncherSha = launcherParts[1];
                        LauncherSize = launcherSize;
                    }
                    continue;
                }
                var parts = line.Split(new[] { ' ' }, 4);
                long size;
                if (parts.Length == 4 && parts[0].Length == 64 && long.TryParse(parts[1], out size))
                    manifest.files.Add(new ManifestEntry { sha256 = parts[0], size = size, keep = parts[2] == "keep", path = parts[3] });
            }
            return manifest;
        }
        string LoginFile { get { return DataFile("login.dat"); } }
        /// <summary>
        /// Stores user and password separated by a newline, protected with its own entropy rather
        /// than Entropy and written directly without a temp file. The byte array is wiped, but the
        /// string returned by Plain is not.
        /// </summary>
        public void RememberLogin(string user, System.Security.SecureString password)
        {
            var bytes = Encoding.UTF8.GetBytes(user + "\n" + Plain(password));
            try { File.WriteAllBytes(LoginFile, ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes("MELTALOR-launcher"), DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// Splits at the first newline, so the password keeps any later newlines; cut &lt; 1
        /// rejects both a missing newline and an empty user. The password becomes a read-only
        /// SecureString. Any failure returns false with user "" and password null.
        /// </summary>
        public bool LoadRememberedLogin(out string user, out System.Security.SecureString password)
        {
            user = ""; password = null;
            try
            {
                if (!File.Exists(LoginFile)) return false;
                var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(LoginFile), Encoding.UTF8.GetBytes("MELTALOR-launcher"), DataProtectionScope.CurrentUser);
                var text = Encoding.UTF8.GetString(decrypted);
                Array.Clear(decrypted, 0, decrypted.Length);
                var cut = text.IndexOf('\n');
                if (cut < 1) return false;
                user = text.Substring(0, cut);
                password = new System.Security.SecureString();
                foreach (var c in text.Substring(cut + 1)) password.AppendChar(c);
                password.MakeReadOnly();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes the remembered login file, ignoring errors.
        /// </summary>
        public void ForgetRememberedLogin()
        {
            try { if (File.Exists(LoginFile)) File.Delete(LoginFile); } catch { }
        }
    }
}
