// Stand-in: request plumbing for the Gmail v1 and Calendar v3 stand-ins of this folder, which
// replace the Google.Apis.Gmail.v1 and Google.Apis.Calendar.v3 packages (not served here). The work
// is handed on to the served Google.Apis package: the service's HttpClient carries the user's
// credential, and its serializer reads and writes the REST API's JSON.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.StandIn;

/// <summary>
/// One REST call: a method, a path below the service's base URI with its ids already escaped, an
/// optional JSON body, and the query parameters that a subclass declares as properties marked with
/// <see cref="RequestParameterAttribute"/>.
/// </summary>
public class RestRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string _httpMethod;
    private readonly string _restPath;
    private readonly object? _body;

    public RestRequest(IClientService service, string httpMethod, string restPath, object? body = null)
        : base(service)
    {
        _httpMethod = httpMethod;
        _restPath = restPath;
        _body = body;
        InitParameters();
    }

    public override string MethodName => _restPath;
    public override string HttpMethod => _httpMethod;
    public override string RestPath => _restPath;

    protected override object? GetBody() => _body;

    protected override void InitParameters()
    {
        base.InitParameters();
        foreach (var property in GetType().GetProperties())
        {
            if (property.GetCustomAttribute<RequestParameterAttribute>() is { } parameter)
                RequestParameters.Add(parameter.Name, new Parameter { Name = parameter.Name, ParameterType = "query" });
        }
    }
}
