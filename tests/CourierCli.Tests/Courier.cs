using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ServiceStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CourierCli.Tests;

public record Run(int Code, string Out, string Err)
{
    public JsonElement Json => JsonDocument.Parse(Out).RootElement;
}

/// <summary>
/// Runs courier through Program.Main, in this process, against the stand-in of stubs/ServiceStub,
/// with the accounts 'personal' (Google, ann@example.com) and 'work' (Microsoft, max@example.org)
/// signed in. Tests run one at a time: they share the console, the config folder and the
/// stand-in's state.
/// </summary>
public static class Courier
{
    public static readonly string Root = Directory.CreateTempSubdirectory("courier-tests-").FullName;
    private static readonly string CaFile = Path.Combine(Root, "ca.pem");
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static StandIn? _standIn;

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// AccountManager reads the config folder once, and TLS reads the trusted roots once, so
    /// both are set before any test runs; the roots also natively, where OpenSSL reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void SetUpEnvironment()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("DISPLAY", null);
        Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", null);
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", CaFile);
        setenv("SSL_CERT_FILE", CaFile, 1);
    }

    public static string ConfigDir => Path.Combine(Root, "config", "courier");

    public static Store Store => _standIn!.Store;

    public static async Task<Run> RunAsync(params string[] args) => await RunWithInputAsync("", args);

    public static async Task<Run> RunWithInputAsync(string input, params string[] args)
    {
        await Gate.WaitAsync();
        try
        {
            if (_standIn == null)
            {
                var seed = Path.Combine(Root, "seed.json");
                File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "test-seed.json"))
                    .Replace("TODAY", DateTime.Today.ToString("yyyy-MM-dd"))
                    .Replace("TOMORROW", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"))
                    .Replace("NEXTWEEK", DateTime.Today.AddDays(8).ToString("yyyy-MM-dd")));
                _standIn = await StandIn.StartAsync(seed, 0, CaFile);
                Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{_standIn.ProxyPort}");
                await SignInAsync("ann@example.com\n", "auth", "login", "--as", "personal");
                await SignInAsync("", "auth", "login", "--as", "work", "--provider", "microsoft");
            }
            return await MainAsync(input, args);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task SignInAsync(string input, params string[] args)
    {
        var run = await MainAsync(input, args);
        if (run.Code != 0)
            throw new InvalidOperationException($"Sign-in failed: {run.Err}");
    }

    private static Task<Run> MainAsync(string input, string[] args) => CaptureAsync(input, () => Program.Main(args));

    /// <summary>Runs the body with the given standard input, and returns what it printed.</summary>
    public static async Task<Run> CaptureAsync(string input, Func<Task<int>> body)
    {
        var (stdout, stderr, stdin) = (Console.Out, Console.Error, Console.In);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        Console.SetIn(new StringReader(input));
        try
        {
            var code = await body();
            return new Run(code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }
    }

    /// <summary>The id of the first item that a jsonl listing prints.</summary>
    public static async Task<string> FirstIdAsync(params string[] args)
    {
        var run = await RunAsync(["-o", "jsonl", .. args]);
        Assert.True(run.Code == 0, run.Err);
        return JsonDocument.Parse(run.Out.Split('\n')[0]).RootElement.GetProperty("id").GetString()!;
    }
}
