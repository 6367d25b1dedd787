using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
// Kept out: no Misavex.Localization namespace exists; UiText stands in Misavex.
#if FIRST_COMMIT_COPY
using Misavex.Localization;
#endif

namespace Misavex.Cloud
{
    internal sealed class GoogleOAuth : IDisposable
    {
        private readonly TcpListener listener;
        private string verifier;
        private int consumed, disposed;
        internal readonly Uri Callback, Authorization;

        internal GoogleOAuth(string baseUrl)
        {
            verifier = RandomValue();
            // Port 0 lets the system choose a free loopback port, which the callback URI then
            // carries.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(4);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The random path segment means only a request that knows this exact URI is accepted.
            Callback = new Uri("http://127.0.0.1:" + port + "/flowyspace/google/" + RandomValue());
            Authorization = new Uri(baseUrl + "/auth/v1/authorize?provider=google&redirect_to=" +
                Uri.EscapeDataString(Callback.AbsoluteUri) + "&code_challenge=" + Challenge(verifier) +
                "&code_challenge_method=s256&prompt=select_account");
        }

        /// <summary>
        /// This is the S256 proof: the base64url SHA-256 of the verifier. The 32-byte hash encodes
        /// to 43 characters once the single '=' is trimmed.
        /// </summary>
        internal static string Challenge(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(value)));
        }
        private static string RandomValue()
        {
            // 32 random bytes become a 43-character verifier.
            byte[] bytes = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Base64Url(bytes);
        }
        private static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        internal async Task<string> Wait(System.Threading.CancellationToken cancellation, TimeSpan? timeout = null)
        {
            using (CancellationTokenSource tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                tokenSource.CancelAfter(timeout ?? TimeSpan.FromMinutes(4));
                // Stopping the listener makes a pending AcceptTcpClientAsync fault. The catch
                // below then tells caller cancellation apart from the timeout through the token
                // states.
                using (tokenSource.Token.Register(listener.Stop))
                {
                    try
                    {
                        while (true)
                        {
                            tokenSource.Token.ThrowIfCancellationRequested();
                            TcpClient connection = await listener.AcceptTcpClientAsync();
                            using (connection)
                            {
                                // Closing the socket on cancellation unblocks the blocking reads
                                // and writes inside Task.Run.
                                using (tokenSource.Token.Register(connection.Close))
                                {
                                    string code = null, error = null;
                                    bool accepted = false;
                                    await Task.Run(() =>
                                    {
                                        connection.ReceiveTimeout = 5000;
                                        connection.SendTimeout = 2000;
                                        try
                                        {
                                            NetworkStream networkStream = connection.GetStream();
                                            List<byte> requestBytes = new List<byte>();
                                            int byteValue;
                                            // Reads one byte at a time until the blank line that
                                            // ends the headers, capped at 16384 bytes. Nothing
                                            // past the headers is read, since only a body-less GET
                                            // is accepted.
                                            while (requestBytes.Count < 16384 && (byteValue = networkStream.ReadByte()) >= 0)
                                            {
                                                requestBytes.Add((byte)byteValue);
                                                int count = requestBytes.Count;
                                                if (count >= 4 && requestBytes[count - 4] == 13 && requestBytes[count - 3] == 10 &&
                                                    requestBytes[count - 2] == 13 && requestBytes[count - 1] == 10) break;
                                            }
                                            int status = Parse(Encoding.ASCII.GetString(requestBytes.ToArray()), Callback,
                                                out code, out error);
                                            accepted = status == 200;
                                            Respond(networkStream, status);
                                        }
                                        catch (IOException) { }
                                        catch (SocketException) { }
                                        catch (ObjectDisposedException) { }
                                    });
                                    // Anything other than a 200 gets its reply page and the loop
                                    // keeps waiting. A stray request, such as a favicon fetch or a
                                    // wrong path, never ends the sign-in.
                                    if (accepted)
                                    {
                                        if (error != null)
                                            throw new CloudFailure(error == "access_denied"
                                                ? UiText.T("已取消 Google 授权，可以重新登录。")
                                                : UiText.T("Google 授权未完成，请重新登录。"), false, false, false);
                                        return code;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Caller cancellation surfaces as OperationCanceledException. The internal
                        // timeout becomes a user-facing failure instead.
                        if (tokenSource.IsCancellationRequested)
                        {
                            if (cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
                            throw new CloudFailure(UiText.T("Google 登录等待已超时，请重新点击登录。"), false, false, false);
                        }
                        if (exception is CloudFailure) throw;
                        throw new CloudFailure(UiText.T("本机登录回传未完成，请重新点击 Google 登录。"), false, false, false);
                    }
                    finally { listener.Stop(); }
                }
            }
        }
        internal static int Parse(string request, Uri callback, out string code, out string error)
        {
            code = error = null;
            if (request == null || request.Length > 16384 || !request.EndsWith("\r\n\r\n", StringComparison.Ordinal)) return 400;
            string[] lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None), parts = lines[0].Split(' ');
            if (parts.Length != 3 || parts[0] != "GET" || parts[2] != "HTTP/1.1" || !parts[1].StartsWith("/", StringComparison.Ordinal) ||
                parts[1].StartsWith("//", StringComparison.Ordinal) || parts[1].Contains("#")) return 400;
            string[] host = lines.Skip(1).Where(x => x.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (host.Length != 1 || !string.Equals(host[0].Substring(5).Trim(), callback.Authority, StringComparison.OrdinalIgnoreCase)) return 400;
            int split = parts[1].IndexOf('?');
            string path = split < 0 ? parts[1] : parts[1].Substring(0, split);
            if (path != callback.AbsolutePath) return 404;
            if (split < 0) return 400;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (string pair in parts[1].Substring(split + 1).Split('&'))
                {
                    string[] item = pair.Split(new[] { '=' }, 2);
                    string key = Uri.UnescapeDataString(item[0]), value = item.Length == 2 ? Uri.UnescapeDataString(item[1]) : "";
                    // Duplicate keys and control characters in values are refused, so each
                    // parameter has a single meaning.
                    if (values.ContainsKey(key) || value.Any(char.IsControl)) return 400;
                    values.Add(key, value);
                }
            }
            catch (UriFormatException) { return 400; }
            values.TryGetValue("code", out code); values.TryGetValue("error", out error);
            // Exactly one of code or error must be present. Code is 1 to 4096 non-whitespace
            // characters, and error is 1 to 100 characters.
            if ((code == null) == (error == null) || (code != null && (code.Length < 1 || code.Length > 4096 || code.Any(char.IsWhiteSpace))) ||
                (error != null && (error.Length < 1 || error.Length > 100))) return 400;
            return 200;
        }
        private static void Respond(NetworkStream stream, int status)
        {
            string message = status == 200 ? UiText.T("授权已接收，请返回 FlowySpace 继续登录。") : UiText.T("此地址无法用于本次登录，请返回 FlowySpace。");
            byte[] body = Encoding.UTF8.GetBytes("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>FlowySpace</title><body><h2>FlowySpace</h2><p>" + message + "</p></body></html>");
            // Content-Length counts UTF-8 bytes, not characters, because the message contains
            // non-ASCII text.
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : status == 404 ? " Not Found" : " Bad Request") +
                "\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
            stream.Write(header, 0, header.Length); stream.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Waits for work up to timeout. The caller's cancellation surfaces as
        /// OperationCanceledException and the timeout as a failure; work itself is not stopped.
        /// </summary>
        internal static async Task WithTimeout(Task work, TimeSpan timeout, CancellationToken cancellation)
        {
            Task finished = await Task.WhenAny(work, Task.Delay(timeout, cancellation));
            if (finished != work)
            {
                cancellation.ThrowIfCancellationRequested();
                throw new CloudFailure(UiText.T("Google 登录等待已超时，请重新点击登录。"), true, false, false);
            }
            await work;
        }
        internal string ConsumeVerifier()
        {
            // Interlocked.Exchange hands the verifier to one caller only. A second call, or any
            // call after Dispose, fails.
            if (Interlocked.Exchange(ref consumed, 1) != 0 || disposed != 0)
                throw new CloudFailure(UiText.T("本次 Google 登录已使用，请重新登录。"), false, false, false);
            string value = verifier; verifier = null; return value;
        }
        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            verifier = null; listener.Stop();
        }
    }
    internal sealed class GoogleUser
    {
        public string id, email, email_confirmed_at;
        public GoogleIdentity[] identities;
    }
    internal sealed class GoogleIdentity
    {
        public string provider;
    }
}
namespace Misavex
{
    internal static class ProductBrand
    {
        internal const string Name = "FlowySpace";
        internal const string DefaultAssistant = "Milo";
        private static readonly Dictionary<string, BitmapSource> images =
            new Dictionary<string, BitmapSource>();
        internal static BitmapSource Source(string kind, bool dark)
        {
            string key = kind + (dark ? "-dark" : "-light");
            // The cache holds one image per kind and theme, such as "logo-dark".
            BitmapSource source; if (images.TryGetValue(key, out source)) return source;
            using (var stream = typeof(ProductBrand).Assembly.GetManifestResourceStream("FlowySpace." + key + ".png"))
            {
                if (stream == null) throw new InvalidDataException("Missing brand resource: " + key);
                // OnLoad decodes the whole image before the stream is disposed. Freezing makes the
                // bitmap shareable and read-only.
                source = new PngBitmapDecoder(stream, BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad).Frames[0];
                source.Freeze(); images.Add(key, source); return source;
            }
        }
        internal static Image Image(string kind, double width, double height)
        {
            var image = new Image { Width = width, Height = height, Stretch = Stretch.Uniform,
                Source = Source(kind, UiTheme.IsDark) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            AutomationProperties.SetName(image, Name + " " + kind);
            Action refresh = () => image.Source = Source(kind, UiTheme.IsDark);
            // Unsubscribing before subscribing keeps repeated Loaded events from adding duplicate
            // handlers. Calling refresh picks up a theme change made while unloaded.
            image.Loaded += delegate { UiTheme.Changed -= refresh; UiTheme.Changed += refresh; refresh(); };
            // Removing the handler lets an unloaded image be collected instead of being held by
            // the static event.
            image.Unloaded += delegate { UiTheme.Changed -= refresh; }; return image;
        }
    }
}
