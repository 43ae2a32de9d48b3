// Stand-in for Google's and Microsoft's servers (sign-in, Gmail v1, Calendar v3, Graph v1.0), so
// that courier runs with no network. It is not those services: it serves only the calls that
// courier makes, over data from a seed file, kept in memory while it runs.
//
// Usage: ServiceStub [--seed FILE] [--proxy-port PORT] [--ca-file PATH]
// Then run courier with HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=PATH.
using ServiceStub;

string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var seed = Option("--seed") ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var proxyPort = int.Parse(Option("--proxy-port") ?? "8888");
var caFile = Path.GetFullPath(Option("--ca-file") ?? "stand-in-ca.pem");

await using var standIn = await StandIn.StartAsync(seed, proxyPort, caFile);
Console.WriteLine($"Stand-in ready. Run courier with:");
Console.WriteLine($"  export HTTPS_PROXY=http://127.0.0.1:{standIn.ProxyPort} SSL_CERT_FILE={caFile}");

await standIn.WaitForShutdownAsync();
