// Stand-in for the servers the game calls, as one HTTPS server on localhost (127.0.0.1 and ::1) with a
// self-signed certificate made at start. Each outside service is an endpoint group (SyraNo/ is the game API,
// NorbeRia/ the apparel store under /norberia, BelvoZo/ the marketplace under /belvozo);
// state is kept in memory. One log line per request goes to the log (standard output by default). Tests start
// it in-process on a free port and set what only a test may set (ownership, bans) through the groups' plain C#
// methods, which no HTTP request reaches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Eltedor.Server
{
    public sealed class StandInServer : IAsyncDisposable, IDisposable
    {
        public const int DefaultPort = 5443;
        const int KeptRequests = 2000;

        readonly WebApplication app;
        readonly TextWriter log;
        readonly List<RecordedRequest> requests = new List<RecordedRequest>();

        StandInServer(WebApplication app, X509Certificate2 certificate, int port, ServerClock clock, List<IEndpointGroup> groups, TextWriter log)
        {
            this.app = app;
            Certificate = certificate;
            Port = port;
            Clock = clock;
            SyraNo = groups.OfType<SyraNo.SyraNoApi>().Single();
            NorbeRia = groups.OfType<NorbeRia.NorbeRiaApi>().Single();
            this.log = log;
        }

        /// <summary>https://localhost:PORT, what the game's settings point at.</summary>
        public string BaseUrl => "https://localhost:" + Port;

        public int Port { get; }

        /// <summary>The self-signed certificate the server made at start (CN=localhost).</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>The server's clock; tests move it on with AdvanceClock.</summary>
        public ServerClock Clock { get; }

        /// <summary>The SyraNo game API: sign-in by device pairing, handles, owned boxers.</summary>
        public SyraNo.SyraNoApi SyraNo { get; }

        /// <summary>The NorbeRia apparel store's commerce API (under /norberia): pairing, checkout attempts, the locker.</summary>
        public NorbeRia.NorbeRiaApi NorbeRia { get; }

        /// <summary>Every request answered so far, oldest first (the last 2000).</summary>
        public IReadOnlyList<RecordedRequest> Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        /// <summary>Moves the server's clock on (expiries, cooldowns), for tests.</summary>
        public void AdvanceClock(TimeSpan by) => Clock.Advance(by);

        /// <summary>An HttpClient that trusts this server's certificate only: a person's browser, for tests.</summary>
        public HttpClient CreateBrowserClient()
        {
            string thumbprint = Certificate.Thumbprint;
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                    errors == SslPolicyErrors.None || string.Equals(cert?.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase),
            };
            return new HttpClient(handler) { BaseAddress = new Uri(BaseUrl + "/") };
        }

        /// <summary>Starts the server on localhost. Port 0 picks a free port. Runs on the thread pool, so it may
        /// be awaited or blocked on from any thread, the game's main thread included.</summary>
        public static Task<StandInServer> StartAsync(int port = 0, TextWriter log = null) => Task.Run(() => StartOnPool(port, log));

        /// <summary>StartAsync, waited for: for tests that drive the frame loop on their own thread (whose
        /// SynchronizationContext becomes the engine's, which only frames pump, so an `await` there would stall).</summary>
        public static StandInServer Start(int port = 0, TextWriter log = null) => StartAsync(port, log).GetAwaiter().GetResult();

        static async Task<StandInServer> StartOnPool(int port, TextWriter log)
        {
            log ??= Console.Out;
            var certificate = MakeCertificate();
            var clock = new ServerClock();
            for (int attempt = 0; ; attempt++)
            {
                int chosen = port != 0 ? port : FreePort();
                var groups = new List<IEndpointGroup>
                {
                    new SyraNo.SyraNoApi(clock),
                    new NorbeRia.NorbeRiaApi(clock),
                    new BelvoZo.BelvoZoApi(),
                    new Beldenix.BeldenixAds(),
                };
                StandInServer server = null;
                var app = Build(chosen, certificate, groups, () => server);
                server = new StandInServer(app, certificate, chosen, clock, groups, log);
                try
                {
                    await app.StartAsync().ConfigureAwait(false);
                    return server;
                }
                catch (IOException) when (port == 0 && attempt < 5)
                {
                    await app.DisposeAsync().ConfigureAwait(false); // the free port was taken meanwhile: try another
                }
            }
        }

        static WebApplication Build(int port, X509Certificate2 certificate, List<IEndpointGroup> groups, Func<StandInServer> server)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = Array.Empty<string>(),
                ApplicationName = typeof(StandInServer).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate));
                kestrel.AddServerHeader = false;
            });
            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                var started = DateTimeOffset.UtcNow;
                var record = await server().Record(ctx).ConfigureAwait(false);
                try { await next(ctx).ConfigureAwait(false); }
                finally
                {
                    record.Status = ctx.Response.StatusCode;
                    server().LogLine(record, DateTimeOffset.UtcNow - started);
                }
            });
            foreach (var group in groups) group.Map(app);
            app.MapFallback(ctx => Http.Error(ctx, 404, "not_found", ctx.Request.Method + " " + ctx.Request.Path));
            return app;
        }

        async Task<RecordedRequest> Record(HttpContext ctx)
        {
            ctx.Request.EnableBuffering();
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8, false, 4096, leaveOpen: true))
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            ctx.Request.Body.Position = 0;
            var record = new RecordedRequest
            {
                Method = ctx.Request.Method,
                Path = ctx.Request.Path.Value ?? "",
                Query = ctx.Request.QueryString.Value ?? "",
                Headers = ctx.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
                Body = body,
                At = Clock.Now,
            };
            lock (requests)
            {
                requests.Add(record);
                if (requests.Count > KeptRequests) requests.RemoveRange(0, requests.Count - KeptRequests);
            }
            return record;
        }

        void LogLine(RecordedRequest r, TimeSpan took)
        {
            string line = $"[server] {DateTime.UtcNow:HH:mm:ss.fff} {r.Method} {r.Path}{r.Query} {r.Status} {took.TotalMilliseconds:F0}ms";
            lock (log)
            {
                try { log.WriteLine(line); log.Flush(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>DisposeAsync, waited for.</summary>
        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

        /// <summary>Stops the server. Runs on the thread pool, so a caller that blocks on it from the game's main
        /// thread (whose context only the frame loop pumps) does not wait for itself.</summary>
        public ValueTask DisposeAsync() => new ValueTask(Task.Run(async () =>
        {
            try { await app.StopAsync().ConfigureAwait(false); }
            finally { await app.DisposeAsync().ConfigureAwait(false); }
        }));

        /// <summary>A port of this machine that nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        /// <summary>A self-signed server certificate for localhost, 127.0.0.1 and ::1, valid from yesterday for a year.</summary>
        static X509Certificate2 MakeCertificate()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication") }, false));
            var now = DateTimeOffset.UtcNow;
            using var made = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        /// <summary>No console lifetime: the program or the test that started the server stops it.</summary>
        sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
