/*
 * Gets an OAuth authorization code for the Google auth library by racing two sources: a loopback
 * TCP listener on a port chosen when the receiver is built, and one line typed on stdin.
 * ReceiveCodeAsync prints the authorization URL to stderr and tries to open a browser. It then
 * starts both waits under one linked cancellation source and returns whichever finishes first,
 * after cancelling the other. The port is shared by RedirectUri and the listener, so the redirect
 * URI sent to Google points at the socket that will be opened. Both sources extract the code
 * through ParseQueryString.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using CourierCli.Helpers;

namespace CourierCli.Providers.Google;

/// <summary>
/// Custom OAuth code receiver for headless environments.
/// 1. Starts a loopback HTTP listener to capture the authorization code automatically
/// 2. Simultaneously listens for manual code/URL input on stdin as a fallback
/// </summary>
public sealed class ConsoleCodeReceiver : ICodeReceiver
{
    private readonly int _port;

    public ConsoleCodeReceiver()
    {
        // The port is picked now and released straight away; ListenForRedirectAsync binds it again
        // only once ReceiveCodeAsync runs.
        _port = GetFreePort();
    }

    /// <summary>
    /// The listener never checks this path; it takes the query from the first request it accepts,
    /// whatever path that request names.
    /// </summary>
    public string RedirectUri => $"http://127.0.0.1:{_port}/authorize/";

    public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(
        AuthorizationCodeRequestUrl url, CancellationToken ct)
    {
        // Build produces the full consent URL, including this receiver's RedirectUri, which Google
        // redirects back to.
        var authUrl = url.Build().AbsoluteUri;

        // Print auth URL to stderr (so stdout stays clean for data output)
        Console.Error.WriteLine();
        Console.Error.WriteLine("Visit this URL to authenticate:");
        Console.Error.WriteLine(authUrl);
        Console.Error.WriteLine();

        // The browser launch is only attempted outside headless environments, and a failed launch
        // also switches the prompt to the paste instructions.
        var hasBrowser = !EnvironmentHelper.IsHeadless() && TryOpenBrowser(authUrl);
        if (hasBrowser)
        {
            Console.Error.WriteLine("Waiting for authentication...");
        }
        else
        {
            Console.Error.WriteLine("Open the URL above in a browser, then paste the redirect URL or auth code below.");
        }
        Console.Error.Write("> ");

        // A linked source lets the losing task be cancelled without cancelling the caller's token,
        // while caller cancellation still stops both tasks.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var listenerTask = ListenForRedirectAsync(cts.Token);
        var stdinTask = ReadFromStdinAsync(cts.Token);

        // WhenAny returns the first task to finish even if it faulted or was cancelled, so a blank
        // stdin line ends the whole wait before any redirect arrives.
        var completed = await Task.WhenAny(listenerTask, stdinTask);
        await cts.CancelAsync();

        // Suppress exceptions from the cancelled task
        _ = (completed == listenerTask ? stdinTask : listenerTask)
            .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        // Awaiting the winner rethrows its exception or cancellation to the caller.
        return await completed;
    }

    /// <summary>
    /// Only one connection is accepted, so the first request to reach the port decides the result,
    /// whether or not it carries a code.
    /// </summary>
    private async Task<AuthorizationCodeResponseUrl> ListenForRedirectAsync(CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        try
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            using var stream = client.GetStream();

            var buffer = new byte[4096];
            // A single read of up to 4096 bytes is taken; only the request line is used, and it
            // comes at the very start of the request.
            var bytesRead = await stream.ReadAsync(buffer, ct);
            var requestText = Encoding.UTF8.GetString(buffer, 0, bytesRead);

            // For "GET /authorize/?code=abc&scope=x HTTP/1.1" the second space-separated token is
            // "/authorize/?code=abc&scope=x"; a line with no space falls back to "/", which has an
            // empty query.
            var firstLine = requestText.Split('\n')[0];
            var parts = firstLine.Split(' ');
            var path = parts.Length > 1 ? parts[1] : "/";

            // Prefixing a host turns the request path into an absolute Uri so Query can be read;
            // Query keeps its leading '?'.
            var query = new Uri("http://127.0.0.1" + path).Query;
            var parsed = ParseQueryString(query);

            parsed.TryGetValue("error", out var errorVal);
            parsed.TryGetValue("code", out var codeVal);

            // The success page is sent whenever there is no error parameter, even if no code was
            // present either.
            var responseBody = string.IsNullOrEmpty(errorVal)
                ? "<html><body><h2>Authentication successful!</h2><p>You can close this window and return to the terminal.</p></body></html>"
                : "<html><body><h2>Authentication failed</h2><p>Error: " + errorVal + "</p></body></html>";

            // Content-Length counts UTF-8 bytes, not characters, so non-ASCII error text still
            // gives a correct length.
            var response = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(responseBody)}\r\nConnection: close\r\n\r\n{responseBody}";
            await stream.WriteAsync(Encoding.UTF8.GetBytes(response), ct);

            if (!string.IsNullOrEmpty(errorVal))
                return new AuthorizationCodeResponseUrl { Error = errorVal };

            // codeVal stays null when the redirect had neither error nor code.
            return new AuthorizationCodeResponseUrl { Code = codeVal };
        }
        finally
        {
            // Stopping in finally frees the port on success, on an exception and on cancellation.
            listener.Stop();
        }
    }

    private static async Task<AuthorizationCodeResponseUrl> ReadFromStdinAsync(CancellationToken ct)
    {
        // The token only stops the task from starting; once ReadLine is blocking it keeps waiting
        // after cancellation.
        var line = await Task.Run(Console.ReadLine, ct);
        // ReadLine yields null when stdin is closed, so closed input and a blank line both end
        // this source as cancelled.
        if (string.IsNullOrWhiteSpace(line))
            throw new OperationCanceledException("No input received.");

        line = line.Trim();

        if (line.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(line);
                var parsed = ParseQueryString(uri.Query);
                if (parsed.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
                    return new AuthorizationCodeResponseUrl { Code = code };
            }
            catch (UriFormatException)
            {
                // Not a valid URL, treat as raw code
            }
        }

        return new AuthorizationCodeResponseUrl { Code = line };
    }

    /// <summary>
    /// Reports whether a browser launch looks successful: Windows returns true as soon as the shell
    /// starts the URL, while macOS and Linux need the helper to exit with code 0. Any exception
    /// counts as no browser.
    /// </summary>
    private static bool TryOpenBrowser(string url)
    {
        try
        {
            Process? proc;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                proc = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true; // Windows always has a browser
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                proc = Process.Start(new ProcessStartInfo("open", url)
                {
                    RedirectStandardError = true
                });
            }
            else
            {
                proc = Process.Start(new ProcessStartInfo("xdg-open", url)
                {
                    RedirectStandardError = true
                });
            }
            // If the helper is still running after five seconds, reading ExitCode throws and the
            // catch returns false; a null process from Start is also caught there.
            proc!.WaitForExit(5000);
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused loopback port, which is read back and then
    /// released.
    /// </summary>
    private static int GetFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Keys are case-insensitive, a later duplicate overwrites an earlier one, and a key with no
    /// '=' maps to "". Splitting at the first '=' only keeps any later '=' in the value, so
    /// "?code=a%2Fb&amp;x" gives code "a/b" and x "".
    /// </summary>
    private static Dictionary<string, string> ParseQueryString(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
            return result;

        if (query.StartsWith('?'))
            query = query[1..];

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            result[key] = value;
        }

        return result;
    }
}
