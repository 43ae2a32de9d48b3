// Stand-in for Google's and Microsoft's servers: one HTTPS server on loopback for all five hosts,
// with a throwaway CA, and an HTTP CONNECT proxy that tunnels to it.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ServiceStub;

public sealed class StandIn : IAsyncDisposable
{
    public static readonly string[] Hosts =
    [
        "oauth2.googleapis.com", "gmail.googleapis.com", "www.googleapis.com",
        "login.microsoftonline.com", "graph.microsoft.com",
    ];

    private readonly WebApplication _app;
    private readonly TcpListener _proxy;
    private readonly CancellationTokenSource _stop = new();

    private StandIn(WebApplication app, TcpListener proxy, Store store)
    {
        _app = app;
        _proxy = proxy;
        Store = store;
    }

    /// <summary>What the stand-in holds now; lock it while reading.</summary>
    public Store Store { get; }

    public int ProxyPort => ((IPEndPoint)_proxy.LocalEndpoint).Port;

    /// <summary>
    /// Loads the seed, writes the CA that signs the server certificate to caPath as PEM, and
    /// starts the HTTPS server and the proxy (port 0 picks a free one).
    /// </summary>
    public static async Task<StandIn> StartAsync(string seedPath, int proxyPort, string caPath)
    {
        var store = Store.Load(seedPath);
        var (ca, certificate) = CreateCertificates();
        await File.WriteAllTextAsync(caPath, ca.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        // Google's client library sends its request bodies gzipped.
        builder.Services.AddRequestDecompression();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.UseRequestDecompression();
        app.Use(async (c, next) =>
        {
            try
            {
                await next();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"stand-in: {c.Request.Method} {c.Request.Host}{c.Request.Path} failed: {e}");
                throw;
            }
        });
        GoogleApi.Map(app, store);
        MicrosoftApi.Map(app, store);
        app.MapFallback((HttpContext c) =>
        {
            Console.Error.WriteLine($"stand-in: nothing at {c.Request.Method} {c.Request.Host}{c.Request.Path}");
            return Results.NotFound();
        });
        await app.StartAsync();
        var httpsPort = new Uri(app.Urls.First()).Port;

        var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
        proxy.Start();
        var standIn = new StandIn(app, proxy, store);
        _ = standIn.AcceptAsync(httpsPort);
        return standIn;
    }

    private async Task AcceptAsync(int httpsPort)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _ = TunnelAsync(await _proxy.AcceptTcpClientAsync(_stop.Token), httpsPort);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Answers CONNECT with 200 and then copies bytes both ways between the client and the HTTPS
    /// server, whatever host was asked for: the server routes by Host.
    /// </summary>
    private static async Task TunnelAsync(TcpClient client, int httpsPort)
    {
        using (client)
        {
            var stream = client.GetStream();
            // The request head is read a byte at a time, so no byte of the TLS stream behind it is
            // taken.
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                    return;
                head.Append((char)one[0]);
            }
            if (!head.ToString().StartsWith("CONNECT ", StringComparison.Ordinal))
            {
                await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }

            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var server = upstream.GetStream();
            await Task.WhenAny(stream.CopyToAsync(server), server.CopyToAsync(stream));
        }
    }

    private static (X509Certificate2 Ca, X509Certificate2 Server) CreateCertificates()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Courier stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Courier stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts)
            names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(90), RandomNumberGenerator.GetBytes(16));
        // Exported and loaded again so that the server's key is one that TLS can use on any platform.
        var server = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
        return (ca, server);
    }

    /// <summary>Returns once Ctrl+C or SIGTERM has asked the server to stop.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _proxy.Stop();
        await _app.DisposeAsync();
    }
}
