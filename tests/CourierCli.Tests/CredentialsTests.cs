/*
 * Checks that the Google OAuth client is taken from COURIER_GOOGLE_CLIENT_ID ahead of
 * credentials.json in the config folder. This holds both in Resolve and in a real sign-in, whose
 * token request the stub service reports on stderr.
 */
using CourierCli.Providers.Google;
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

public class CredentialsTests
{
    [Fact]
    public async Task GoogleClientFromTheEnvironmentBeforeTheFileReachesTheTokenEndpoint()
    {
        var file = Path.Combine(ConfigDir, "credentials.json");
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(file, """{"client_id": "file-client", "client_secret": "file-secret"}""");
        try
        {
            Assert.Equal(new OAuthClientCredentials("file-client", "file-secret"), OAuthClientCredentials.Resolve());

            Environment.SetEnvironmentVariable("COURIER_GOOGLE_CLIENT_ID", "env-client");
            Assert.Equal("env-client", OAuthClientCredentials.Resolve().ClientId);
            var login = await RunWithInputAsync("bob@example.com\n", "auth", "login", "--as", "credentials");
            Assert.Contains("stand-in: Google token for bob@example.com, client_id env-client", login.Err);
        }
        finally
        {
            // Clears the variable, removes the file and signs the extra account out, so later
            // sign-ins use the default client and status lists no extra account.
            Environment.SetEnvironmentVariable("COURIER_GOOGLE_CLIENT_ID", null);
            File.Delete(file);
            await RunAsync("auth", "logout", "credentials");
        }
    }
}
