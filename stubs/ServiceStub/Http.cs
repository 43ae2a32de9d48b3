// Stand-in for Google's and Microsoft's servers: helpers shared by the routes of both sides.
using System.Buffers.Text;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceStub;

public static class Http
{
    public static IResult Json(JsonNode node, int status = 200) =>
        Results.Content(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    /// <summary>Property names are matched ignoring case, as the real services do.</summary>
    public static async Task<JsonNode> BodyAsync(HttpContext context) =>
        await JsonNode.ParseAsync(context.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true })
        ?? new JsonObject();

    /// <summary>
    /// Runs the handler for the user that the bearer token names, one request at a time; a
    /// missing or unknown token gets 401 in the form the given side answers with.
    /// </summary>
    public static IResult AsUser(HttpContext context, Store store, Func<User, IResult> handler, Func<int, string, IResult> error)
    {
        var header = context.Request.Headers.Authorization.ToString();
        lock (store)
        {
            if (!header.StartsWith("Bearer ") || !store.AccessTokens.TryGetValue(header[7..], out var user))
                return error(401, "Request had invalid authentication credentials.");
            return handler(user);
        }
    }

    public static string Base64UrlOf(byte[] bytes) => Base64Url.EncodeToString(bytes);

    public static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    public static JsonArray Strings(IEnumerable<string> items) => new(items.Select(i => (JsonNode?)i).ToArray());

    /// <summary>Unsigned JWT, which is all that the stand-in's clients read of an id token.</summary>
    public static string UnsignedJwt(JsonObject claims) =>
        Base64UrlOf("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray()) + "." +
        Base64UrlOf(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";

    public static string? Str(JsonNode? node) => node?.GetValue<string>();
}
