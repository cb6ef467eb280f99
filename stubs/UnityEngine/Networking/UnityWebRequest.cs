// Stand-in for UnityEngine.Networking.UnityWebRequest and UnityWebRequestAsyncOperation, over HttpClient.
// The request runs on the thread pool; its completion (isDone, result, responseCode, the downloaded data and
// the operation's `completed` event) is posted to the main-thread context the frame loop pumps, so game code
// sees it in a frame, as in Unity. Result as Unity sets it: a response of 400 or more is ProtocolError, no
// response (refused, DNS, TLS, timeout, abort) is ConnectionError, a body its download handler cannot decode
// is DataProcessingError. HTTPS: a certificate that validates normally is accepted; any certificate is
// accepted only when the request's host is localhost or 127.0.0.1 (the stand-in servers); others are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string url;
        readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> responseHeaders;
        string methodValue;
        DownloadHandler download;
        UploadHandler upload;
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource cancel;
        bool finished, disposed;
        long downloaded;

        public UnityWebRequest(string url, string method)
            : this(url, method, null, null) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            methodValue = string.IsNullOrEmpty(method) ? kHttpVerbGET : method.ToUpperInvariant();
            download = downloadHandler;
            upload = uploadHandler;
        }

        /// <summary>A GET with a DownloadHandlerBuffer.</summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        /// <summary>Unity's URL escaping (WWWTranscoder.URLEncode over UTF-8): space as '+', lowercase hex.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            const string hex = "0123456789abcdef";
            var sb = new StringBuilder(s.Length * 3);
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b == (byte)' ') sb.Append('+');
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0)
                    sb.Append('%').Append(hex[b >> 4]).Append(hex[b & 15]);
                else sb.Append((char)b);
            }
            return sb.ToString();
        }

        public string method
        {
            get => methodValue;
            set { ThrowIfSent(); methodValue = string.IsNullOrEmpty(value) ? kHttpVerbGET : value.ToUpperInvariant(); }
        }

        /// <summary>Seconds before the request is given up as a ConnectionError; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler
        {
            get => download;
            set { ThrowIfSent(); download = value; }
        }

        public UploadHandler uploadHandler
        {
            get => upload;
            set { ThrowIfSent(); upload = value; }
        }

        public bool isDone => finished;

        public Result result { get; private set; } = Result.InProgress;

        /// <summary>The HTTP status, or 0 while there is none (not sent, in flight, or no response).</summary>
        public long responseCode { get; private set; }

        /// <summary>Null on success; "HTTP/1.1 404 Not Found" on a protocol error; the failure otherwise.</summary>
        public string error { get; private set; }

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref downloaded);

        [Obsolete("UnityWebRequest.isHttpError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ProtocolError) instead.")]
        public bool isHttpError => result == Result.ProtocolError;

        [Obsolete("UnityWebRequest.isNetworkError is deprecated. Use (UnityWebRequest.result == UnityWebRequest.Result.ConnectionError) instead.")]
        public bool isNetworkError => result == Result.ConnectionError || result == Result.DataProcessingError;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a request header with a null value");
            ThrowIfSent();
            requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>A response header by name (any case), or null before a response or when absent.</summary>
        public string GetResponseHeader(string name)
        {
            if (responseHeaders == null || name == null) return null;
            return responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            operation = new UnityWebRequestAsyncOperation();
            cancel = new CancellationTokenSource();
            var ct = cancel.Token;
            int seconds = timeout;
            WebRequests.Sent();
            Task.Run(async () =>
            {
                try { await RunAsync(seconds, ct).ConfigureAwait(false); }
                finally { WebRequests.HandedOver(); }
            });
            return operation;
        }

        /// <summary>Halts the request: done at once as a ConnectionError "Request aborted".</summary>
        public void Abort()
        {
            if (operation == null || finished) return;
            try { cancel?.Cancel(); } catch (ObjectDisposedException) { }
            download?.Aborted();
            Finish(Result.ConnectionError, 0, "Request aborted", null);
        }

        public void Dispose()
        {
            if (disposed) return;
            Abort();
            disposed = true;
            download?.Dispose();
            upload?.Dispose();
        }

        void ThrowIfSent()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request cannot be altered");
        }

        // ---- the transfer, on the thread pool ----

        /// <summary>What the worker hands back to the main thread.</summary>
        sealed class Outcome
        {
            public Result result = Result.Success;
            public long code;
            public string error;
            public Dictionary<string, string> headers;
            public byte[] body;
            public Encoding charset;
        }

        async Task RunAsync(int timeoutSeconds, CancellationToken abort)
        {
            var outcome = new Outcome();
            using var timer = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(abort, timer.Token);
            var ct = linked.Token;
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    outcome.result = Result.ConnectionError;
                    outcome.error = "Malformed URL";
                }
                else
                {
                    using var message = BuildMessage(uri);
                    using var response = await Transport.Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    outcome.code = (long)response.StatusCode;
                    outcome.headers = Transport.Headers(response);
                    outcome.charset = Transport.Charset(response);
                    using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    using (var sink = download != null ? download.OpenSink() : Stream.Null)
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await body.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await sink.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                            Interlocked.Add(ref downloaded, n);
                        }
                        if (sink is MemoryStream memory) outcome.body = memory.ToArray();
                    }
                    if (outcome.code >= 400)
                    {
                        outcome.result = Result.ProtocolError;
                        outcome.error = $"HTTP/1.1 {outcome.code} {Transport.ReasonPhrase(response)}".TrimEnd();
                    }
                }
            }
            catch (OperationCanceledException) when (abort.IsCancellationRequested)
            {
                download?.Aborted(); // again, now that the sink is closed
                return; // Abort() already finished the request on the main thread
            }
            catch (OperationCanceledException)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = "Request timeout", headers = outcome.headers, code = outcome.headers != null ? outcome.code : 0 };
            }
            catch (HttpRequestException e)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = Transport.Describe(e) };
            }
            catch (HttpIOException e)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = "Receiving data failed: " + e.Message, headers = outcome.headers, code = outcome.code };
            }
            catch (IOException e) when (outcome.headers != null)
            {
                // the download handler's sink (a file) could not take the data
                outcome = new Outcome { result = Result.DataProcessingError, error = e.Message, headers = outcome.headers, code = outcome.code };
            }
            catch (Exception e)
            {
                outcome = new Outcome { result = Result.ConnectionError, error = e.Message };
            }
            Engine.Context.Post(_ => Complete(outcome), null);
        }

        HttpRequestMessage BuildMessage(Uri uri)
        {
            var message = new HttpRequestMessage(new HttpMethod(methodValue), uri);
            byte[] payload = upload?.Payload;
            if (payload != null)
            {
                message.Content = new ByteArrayContent(payload);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            }
            foreach (var h in requestHeaders)
            {
                if (Transport.IsContentHeader(h.Key))
                {
                    if (message.Content == null) continue;
                    message.Content.Headers.Remove(h.Key);
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else
                {
                    message.Headers.Remove(h.Key);
                    message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            if (!message.Headers.Contains("User-Agent"))
                message.Headers.TryAddWithoutValidation("User-Agent", $"UnityPlayer/{Application.unityVersion} (UnityWebRequest/1.0)");
            message.Headers.TryAddWithoutValidation("X-Unity-Version", Application.unityVersion);
            return message;
        }

        // ---- completion, on the main thread ----

        void Complete(Outcome outcome)
        {
            if (finished) return;
            if (outcome.result == Result.Success || outcome.result == Result.ProtocolError)
            {
                string failure = download?.Receive(outcome.body, outcome.charset, outcome.result == Result.Success);
                if (failure != null && outcome.result == Result.Success)
                {
                    outcome.result = Result.DataProcessingError;
                    outcome.error = failure;
                }
            }
            Finish(outcome.result, outcome.code, outcome.error, outcome.headers);
        }

        void Finish(Result r, long code, string failure, Dictionary<string, string> headers)
        {
            if (finished) return;
            finished = true;
            result = r;
            responseCode = code;
            error = failure;
            responseHeaders = headers;
            try { cancel?.Dispose(); } catch (ObjectDisposedException) { }
            cancel = null;
            operation.Complete();
        }

        /// <summary>The one HttpClient all requests share, and its certificate rule.</summary>
        static class Transport
        {
            static HttpClient client;
            static readonly object gate = new object();

            internal static HttpClient Client
            {
                get
                {
                    lock (gate)
                    {
                        if (client != null) return client;
                        // A request has no certificateHandler in this stub, so the host alone
                        // decides whether a certificate that fails validation is accepted. In
                        // Unity, such a certificate is refused unless a CertificateHandler set on
                        // the request accepts it, whatever the host.
                        var handler = new HttpClientHandler
                        {
                            AllowAutoRedirect = true,
                            MaxAutomaticRedirections = 32,
                            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                            UseCookies = true,
                            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                                errors == SslPolicyErrors.None || IsStandInHost(request.RequestUri?.Host),
                        };
                        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                        return client;
                    }
                }
            }

            /// <summary>The hosts the stand-in servers run on: their self-made certificates are accepted there only.</summary>
            static bool IsStandInHost(string host) =>
                string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1";

            static readonly HashSet<string> contentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Content-Type", "Content-Encoding", "Content-Language", "Content-Length", "Content-Location",
                "Content-MD5", "Content-Range", "Content-Disposition", "Expires", "Last-Modified", "Allow",
            };

            internal static bool IsContentHeader(string name) => contentHeaders.Contains(name);

            internal static Dictionary<string, string> Headers(HttpResponseMessage response)
            {
                var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers.NonValidated) all[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers.NonValidated) all[h.Key] = string.Join(", ", h.Value);
                return all;
            }

            internal static Encoding Charset(HttpResponseMessage response)
            {
                string charset = response.Content.Headers.ContentType?.CharSet?.Trim('"');
                if (string.IsNullOrEmpty(charset)) return null;
                try { return Encoding.GetEncoding(charset); }
                catch (ArgumentException) { return null; }
            }

            internal static string ReasonPhrase(HttpResponseMessage response) =>
                !string.IsNullOrEmpty(response.ReasonPhrase) ? response.ReasonPhrase : response.StatusCode.ToString();

            internal static string Describe(HttpRequestException e) => e.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                HttpRequestError.ConnectionError => "Cannot connect to destination host",
                HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                HttpRequestError.ResponseEnded => "Received no data in response",
                _ => e.InnerException is System.Security.Authentication.AuthenticationException
                    ? "Unable to complete SSL connection"
                    : e.Message,
            };
        }
    }

    /// <summary>What SendWebRequest returns: done, and `completed` raised, on the main thread.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        /// <summary>
        /// There is no webRequest property here, unlike Unity's UnityWebRequestAsyncOperation,
        /// which exposes the request that created it.
        /// </summary>
        internal UnityWebRequestAsyncOperation() { }
    }
}
