// Stand-in for the Google.Apis.Gmail.v1 package (not served here): only the members that courier
// calls, each a real call to the Gmail REST API v1 through the served Google.Apis package.
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : BaseClientService
    {
        public GmailService(Initializer initializer) : base(initializer) => Users = new UsersResource(this);

        public UsersResource Users { get; }

        public override string Name => "gmail";
        public override string BaseUri => "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => [];

        public static class Scope
        {
            public const string MailGoogleCom = "https://mail.google.com/";
        }
    }

    public class UsersResource(IClientService service)
    {
        public MessagesResource Messages { get; } = new(service);
        public LabelsResource Labels { get; } = new(service);
        public DraftsResource Drafts { get; } = new(service);

        public RestRequest<Profile> GetProfile(string userId) =>
            new(service, "GET", $"{UserPath(userId)}/profile");

        private static string UserPath(string userId) => $"gmail/v1/users/{Uri.EscapeDataString(userId)}";

        public class MessagesResource(IClientService service)
        {
            public AttachmentsResource Attachments { get; } = new(service);

            public ListRequest List(string userId) => new(service, $"{UserPath(userId)}/messages");

            public GetRequest Get(string userId, string id) => new(service, MessagePath(userId, id));

            public RestRequest<Message> Send(Message body, string userId) =>
                new(service, "POST", $"{UserPath(userId)}/messages/send", body);

            public RestRequest<Message> Trash(string userId, string id) =>
                new(service, "POST", $"{MessagePath(userId, id)}/trash");

            public RestRequest<string> Delete(string userId, string id) =>
                new(service, "DELETE", MessagePath(userId, id));

            private static string MessagePath(string userId, string id) =>
                $"{UserPath(userId)}/messages/{Uri.EscapeDataString(id)}";

            public class ListRequest(IClientService service, string path)
                : RestRequest<ListMessagesResponse>(service, "GET", path)
            {
                [RequestParameter("q", RequestParameterType.Query)]
                public string? Q { get; set; }

                [RequestParameter("maxResults", RequestParameterType.Query)]
                public long? MaxResults { get; set; }
            }

            public class GetRequest(IClientService service, string path) : RestRequest<Message>(service, "GET", path)
            {
                [RequestParameter("format", RequestParameterType.Query)]
                public FormatEnum? Format { get; set; }

                /// <summary>
                /// Only Full is offered; the library's enum also has Minimal, Raw and Metadata.
                /// </summary>
                public enum FormatEnum
                {
                    [StringValue("full")] Full,
                }
            }

            public class AttachmentsResource(IClientService service)
            {
                public RestRequest<MessagePartBody> Get(string userId, string messageId, string id) =>
                    new(service, "GET", $"{MessagePath(userId, messageId)}/attachments/{Uri.EscapeDataString(id)}");
            }
        }

        public class LabelsResource(IClientService service)
        {
            public RestRequest<ListLabelsResponse> List(string userId) => new(service, "GET", $"{UserPath(userId)}/labels");
        }

        public class DraftsResource(IClientService service)
        {
            public RestRequest<ListDraftsResponse> List(string userId) => new(service, "GET", $"{UserPath(userId)}/drafts");

            public RestRequest<Draft> Get(string userId, string id) =>
                new(service, "GET", $"{UserPath(userId)}/drafts/{Uri.EscapeDataString(id)}");
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Profile
    {
        public string? EmailAddress { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ListMessagesResponse
    {
        public IList<Message>? Messages { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Message
    {
        public string? Id { get; set; }
        public string? ThreadId { get; set; }
        public IList<string>? LabelIds { get; set; }
        public string? Snippet { get; set; }
        public long? InternalDate { get; set; }
        public MessagePart? Payload { get; set; }
        public string? Raw { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MessagePart
    {
        public string? MimeType { get; set; }
        public string? Filename { get; set; }
        public IList<MessagePartHeader>? Headers { get; set; }
        public MessagePartBody? Body { get; set; }
        public IList<MessagePart>? Parts { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MessagePartHeader
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MessagePartBody
    {
        public string? AttachmentId { get; set; }
        public int? Size { get; set; }
        public string? Data { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ListLabelsResponse
    {
        public IList<Label>? Labels { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Label
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ListDraftsResponse
    {
        public IList<Draft>? Drafts { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Draft
    {
        public string? Id { get; set; }
        public Message? Message { get; set; }
    }
}
