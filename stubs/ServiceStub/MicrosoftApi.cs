// Stand-in for Microsoft's servers: sign-in (login.microsoftonline.com) and Graph v1.0
// (graph.microsoft.com), for the parts that courier calls.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;
using static ServiceStub.Http;

namespace ServiceStub;

public static class MicrosoftApi
{
    private const string TenantId = "5f1c3e0a-2b4d-4c6e-8f90-a1b2c3d4e5f6";

    /// <summary>Graph's well-known mail folders and the labels that stand for them.</summary>
    private static readonly (string Id, string Name, string Label)[] Folders =
    [
        ("inbox", "Inbox", "INBOX"),
        ("sentitems", "Sent Items", "SENT"),
        ("deleteditems", "Deleted Items", "TRASH"),
        ("drafts", "Drafts", "DRAFT"),
    ];

    public static void Map(WebApplication app, Store store)
    {
        MapSignIn(app, store);
        MapGraph(app, store);
    }

    private static IResult Error(int status, string message) => Json(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = status switch { 401 => "InvalidAuthenticationToken", 404 => "ErrorItemNotFound", _ => "BadRequest" },
            ["message"] = message,
        },
    }, status);

    private static IResult NotFound() => Error(404, "The specified object was not found in the store.");

    private static void MapSignIn(WebApplication app, Store store)
    {
        var login = app.MapGroup("/{tenant}/oauth2/v2.0").RequireHost("login.microsoftonline.com");
        var deviceCodes = new Dictionary<string, User>();

        // No one is asked to enter the code: the seed's Microsoft user is signed in at once.
        login.MapPost("/devicecode", () =>
        {
            lock (store)
            {
                if (store.Users.FirstOrDefault(u => u.Provider == "microsoft") is not { } user)
                    return Json(new JsonObject { ["error"] = "invalid_request", ["error_description"] = "No Microsoft user is seeded." }, 400);
                // Entries stay in this map after they are redeemed, so one device code keeps
                // yielding tokens. The real endpoint lets a device code be exchanged only once,
                // and until the user signs in it answers with authorization_pending.
                var deviceCode = Store.NewId();
                var userCode = deviceCode[..8].ToUpperInvariant();
                deviceCodes[deviceCode] = user;
                return Json(new JsonObject
                {
                    ["user_code"] = userCode,
                    ["device_code"] = deviceCode,
                    ["verification_uri"] = "https://microsoft.com/devicelogin",
                    ["expires_in"] = 900,
                    ["interval"] = 1,
                    ["message"] = $"To sign in, use a web browser to open the page https://microsoft.com/devicelogin and enter the code {userCode} to authenticate.",
                });
            }
        });

        login.MapPost("/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            lock (store)
            {
                // Neither the client_id nor the {tenant} path segment is checked here, and no
                // client secret is asked for, whereas the real service rejects unknown
                // applications. The issued id token always carries the fixed TenantId, whatever
                // tenant the path names.
                var user = (string?)form["grant_type"] switch
                {
                    "device_code" or "urn:ietf:params:oauth:grant-type:device_code" => deviceCodes.GetValueOrDefault(form["device_code"].ToString()),
                    "refresh_token" => store.RefreshTokens.GetValueOrDefault(form["refresh_token"].ToString()),
                    _ => null,
                };
                if (user == null)
                    return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The grant is not valid." }, 400);

                var (access, refresh) = store.IssueTokens(user);
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The id token is built with alg none and no signature, whereas the real service
                // signs its id tokens with the tenant's keys. The scope field echoes the requested
                // scope string rather than the set actually granted.
                return Json(new JsonObject
                {
                    ["token_type"] = "Bearer",
                    ["scope"] = form["scope"].ToString(),
                    ["expires_in"] = 3600,
                    ["ext_expires_in"] = 3600,
                    ["access_token"] = access,
                    ["refresh_token"] = refresh,
                    ["id_token"] = UnsignedJwt(new JsonObject
                    {
                        ["aud"] = form["client_id"].ToString(),
                        ["iss"] = $"https://login.microsoftonline.com/{TenantId}/v2.0",
                        ["iat"] = now,
                        ["nbf"] = now,
                        ["exp"] = now + 3600,
                        ["name"] = user.Name,
                        ["oid"] = user.Id,
                        ["preferred_username"] = user.Address,
                        ["sub"] = user.Id,
                        ["tid"] = TenantId,
                        ["ver"] = "2.0",
                    }),
                    ["client_info"] = Base64UrlOf(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = user.Id, ["utid"] = TenantId }.ToJsonString())),
                });
            }
        });
    }

    private static void MapGraph(WebApplication app, Store store)
    {
        var graph = app.MapGroup("/v1.0").RequireHost("graph.microsoft.com");
        IResult As(HttpContext c, Func<User, IResult> handler) => AsUser(c, store, handler, Error);
        IResult WithBody(HttpContext c, JsonNode body, Func<User, JsonNode, IResult> handler) => As(c, u => handler(u, body));
        int Top(HttpContext c, int fallback) => int.TryParse(c.Request.Query["$top"], out var top) ? top : fallback;

        graph.MapGet("/me", (HttpContext c) => As(c, u => Json(UserJson(u))));

        // --- Mail ---

        graph.MapGet("/me/messages", (HttpContext c) => As(c, u =>
        {
            var filter = c.Request.Query["$filter"].ToString();
            var search = c.Request.Query["$search"].ToString();
            if (!TryParseFilter(filter, out var filtered) || !GoogleApi.TryParseQuery(search, out var searched))
                return Error(400, $"Invalid filter or search clause: {filter}{search}");
            // As the service does, a sorted filter must name the sort's property first.
            var orderBy = c.Request.Query["$orderby"].ToString().Split(' ')[0];
            if (orderBy.Length > 0 && filter.Length > 0 && !filter.StartsWith(orderBy, StringComparison.OrdinalIgnoreCase))
                return Error(400, "The restriction or sort order is too complex for this operation.");
            // Results are always sorted newest first by Date, whatever property or direction
            // $orderby names; the real Graph sorts by the requested property. Only the first $top
            // items are ever returned.
            return Json(Page(u.Mail.Where(m => filtered(m) && searched(m))
                .OrderByDescending(m => m.Date).Take(Top(c, 10)).Select(m => MessageJson(m, u))));
        }));

        graph.MapPost("/me/messages", async Task<IResult> (HttpContext c) => WithBody(c, await BodyAsync(c), (u, body) =>
        {
            var draft = new Mail { Mime = BuildMime(store, u, body), Labels = ["DRAFT"], DraftId = "r" + Store.NewId() };
            u.Mail.Add(draft);
            return Json(MessageJson(draft, u), 201);
        }));

        graph.MapGet("/me/messages/{id}", (HttpContext c, string id) => As(c, u =>
            Find(u, id) is { } m ? Json(MessageJson(m, u)) : NotFound()));

        graph.MapDelete("/me/messages/{id}", (HttpContext c, string id) => As(c, u =>
            u.Mail.Remove(Find(u, id)!) ? Results.NoContent() : NotFound()));

        graph.MapPost("/me/messages/{id}/send", (HttpContext c, string id) => As(c, u =>
        {
            if (Find(u, id) is not { DraftId: not null } draft)
                return NotFound();
            store.Deliver(u, draft.Mime, null, draft);
            return Results.Accepted();
        }));

        graph.MapPost("/me/messages/{id}/reply", async (HttpContext c, string id) => WithBody(c, await BodyAsync(c), (u, body) =>
        {
            if (Find(u, id) is not { } original)
                return NotFound();
            var reply = new MimeMessage();
            reply.From.Add(store.Mailbox(u.Address));
            reply.To.AddRange(original.Mime.ReplyTo.Count > 0 ? original.Mime.ReplyTo : original.Mime.From);
            reply.Subject = "RE: " + original.Mime.Subject;
            reply.InReplyTo = original.Mime.MessageId;
            reply.References.AddRange(original.Mime.References);
            reply.References.Add(original.Mime.MessageId!);
            reply.Body = new TextPart("plain") { Text = Str(body["comment"]) ?? "" };
            store.Deliver(u, reply, original.ThreadId);
            return Results.Accepted();
        }));

        graph.MapPost("/me/messages/{id}/move", async (HttpContext c, string id) => WithBody(c, await BodyAsync(c), (u, body) =>
        {
            if (Find(u, id) is not { } m || FolderLabel(u, Str(body["destinationId"])) is not { } label)
                return NotFound();
            m.Labels.RemoveWhere(l => Folders.Any(f => f.Label == l) || u.Labels.ContainsKey(l));
            m.Labels.Add(label);
            // The moved message keeps its id here. In Graph a message moved to another folder
            // normally gets a new id, unless the client asked for immutable ids.
            return Json(MessageJson(m, u), 201);
        }));

        graph.MapGet("/me/messages/{id}/attachments", (HttpContext c, string id) => As(c, u =>
            Find(u, id) is { } m ? Json(Page(m.Attachments.Select((a, i) => AttachmentJson(a, i)))) : NotFound()));

        graph.MapGet("/me/messages/{id}/attachments/{attachmentId}", (HttpContext c, string id, string attachmentId) => As(c, u =>
        {
            var index = GoogleApi.AttachmentIndex(attachmentId);
            return Find(u, id)?.Attachments.ElementAtOrDefault(index) is { } part ? Json(AttachmentJson(part, index)) : NotFound();
        }));

        // Only the four well-known folders in Folders are listed, plus the user's own labels. The
        // real Graph also lists folders such as Junk Email, Outbox and Archive.
        graph.MapGet("/me/mailFolders", (HttpContext c) => As(c, u => Json(Page(
            Folders.Select(f => (f.Id, f.Name, f.Label)).Concat(u.Labels.Select(l => (Id: l.Key, Name: l.Value, Label: l.Key)))
                .Select(f => new JsonObject
                {
                    ["id"] = f.Id,
                    ["displayName"] = f.Name,
                    ["isHidden"] = false,
                    ["totalItemCount"] = u.Mail.Count(m => m.Labels.Contains(f.Label)),
                    ["unreadItemCount"] = u.Mail.Count(m => m.Labels.Contains(f.Label) && m.Labels.Contains("UNREAD")),
                })))));

        graph.MapGet("/me/mailFolders/{folderId}/messages", (HttpContext c, string folderId) => As(c, u =>
            FolderLabel(u, folderId) is { } label
                ? Json(Page(u.Mail.Where(m => m.Labels.Contains(label)).OrderByDescending(m => m.Date)
                    .Take(Top(c, 10)).Select(m => MessageJson(m, u))))
                : NotFound()));

        // --- Calendar ---

        graph.MapGet("/me/calendars", (HttpContext c) => As(c, u => Json(Page(u.Calendars.Select(cal => new JsonObject
        {
            ["id"] = cal.Id,
            ["name"] = cal.Summary,
            ["isDefaultCalendar"] = cal.Primary,
        })))));

        IResult CalendarView(HttpContext c, Calendar? cal)
        {
            if (cal == null)
                return NotFound();
            if (!DateTime.TryParse(c.Request.Query["startDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start) ||
                !DateTime.TryParse(c.Request.Query["endDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var end))
                return Error(400, "startDateTime and endDateTime are required.");
            return Json(Page(cal.Events.Where(e => e.Start < end && e.End > start)
                .OrderBy(e => e.Start).Take(Top(c, 10)).Select(EventJson)));
        }

        graph.MapGet("/me/calendarView", (HttpContext c) => As(c, u => CalendarView(c, u.Calendars.FirstOrDefault(cal => cal.Primary))));
        graph.MapGet("/me/calendars/{calendarId}/calendarView", (HttpContext c, string calendarId) =>
            As(c, u => CalendarView(c, u.Calendars.FirstOrDefault(cal => cal.Id == calendarId))));

        IResult CreateEvent(Calendar? cal, JsonNode body)
        {
            if (cal == null)
                return NotFound();
            var evt = new Event();
            ReadEvent(evt, body);
            cal.Events.Add(evt);
            return Json(EventJson(evt), 201);
        }

        graph.MapPost("/me/events", async Task<IResult> (HttpContext c) => WithBody(c, await BodyAsync(c), (u, body) =>
            CreateEvent(u.Calendars.FirstOrDefault(cal => cal.Primary), body)));
        graph.MapPost("/me/calendars/{calendarId}/events", async (HttpContext c, string calendarId) => WithBody(c, await BodyAsync(c), (u, body) =>
            CreateEvent(u.Calendars.FirstOrDefault(cal => cal.Id == calendarId), body)));

        graph.MapMethods("/me/events/{id}", ["PATCH"], async (HttpContext c, string id) => WithBody(c, await BodyAsync(c), (u, body) =>
        {
            if (u.Calendars.SelectMany(cal => cal.Events).FirstOrDefault(e => e.Id == id) is not { } evt)
                return NotFound();
            ReadEvent(evt, body);
            return Json(EventJson(evt));
        }));

        graph.MapDelete("/me/events/{id}", (HttpContext c, string id) => As(c, u =>
            u.Calendars.Sum(cal => cal.Events.RemoveAll(e => e.Id == id)) > 0 ? Results.NoContent() : NotFound()));

        // --- Chats and teams ---

        graph.MapGet("/me/chats", (HttpContext c) => As(c, u =>
        {
            var expandMembers = c.Request.Query["$expand"].ToString().Contains("members");
            return Json(Page(store.Chats.Where(chat => IsMember(chat.Members, u)).Take(Top(c, 50))
                .Select(chat => ChatJson(store, chat, expandMembers))));
        }));

        graph.MapGet("/me/chats/{chatId}/messages", (HttpContext c, string chatId) => As(c, u =>
            store.Chats.FirstOrDefault(chat => chat.Id == chatId && IsMember(chat.Members, u)) is { } chat
                ? Json(Page(chat.Messages.OrderByDescending(m => m.Created).Take(Top(c, 50)).Select(m => ChatMessageJson(store, m))))
                : NotFound()));

        graph.MapPost("/me/chats/{chatId}/messages", async (HttpContext c, string chatId) => WithBody(c, await BodyAsync(c), (u, body) =>
            store.Chats.FirstOrDefault(chat => chat.Id == chatId && IsMember(chat.Members, u)) is { } chat
                ? Json(ChatMessageJson(store, Post(chat.Messages, u, body)), 201)
                : NotFound()));

        // A one-on-one chat of two users is found again rather than made twice.
        graph.MapPost("/chats", async Task<IResult> (HttpContext c) => WithBody(c, await BodyAsync(c), (u, body) =>
        {
            var members = (body["members"]?.AsArray() ?? [])
                .Select(m => Regex.Match(Str(m?["user@odata.bind"]) ?? "", @"users\('([^']+)'\)").Groups[1].Value)
                .Select(store.FindUser).ToList();
            if (members.Count != 2 || members.Any(m => m == null) || !members.Contains(u))
                return Error(400, "A one-on-one chat needs the caller and one other existing user.");
            var addresses = members.Select(m => m!.Address).ToList();
            var existing = store.Chats.FirstOrDefault(chat => chat.Type == "oneOnOne" &&
                chat.Members.Count == 2 && addresses.All(a => chat.Members.Contains(a, StringComparer.OrdinalIgnoreCase)));
            if (existing != null)
                return Json(ChatJson(store, existing, false));
            var created = new Chat { Type = "oneOnOne", Members = addresses };
            store.Chats.Add(created);
            return Json(ChatJson(store, created, false), 201);
        }));

        graph.MapGet("/me/joinedTeams", (HttpContext c) => As(c, u => Json(Page(store.Teams.Where(t => IsMember(t.Members, u))
            .Select(t => new JsonObject { ["id"] = t.Id, ["displayName"] = t.Name, ["description"] = t.Description })))));

        Team? JoinedTeam(User u, string teamId) => store.Teams.FirstOrDefault(t => t.Id == teamId && IsMember(t.Members, u));

        graph.MapGet("/teams/{teamId}/channels", (HttpContext c, string teamId) => As(c, u =>
            JoinedTeam(u, teamId) is { } team
                ? Json(Page(team.Channels.Select(ch => new JsonObject
                {
                    ["id"] = ch.Id,
                    ["displayName"] = ch.Name,
                    ["description"] = ch.Description,
                    ["membershipType"] = "standard",
                })))
                : NotFound()));

        graph.MapGet("/teams/{teamId}/channels/{channelId}/messages", (HttpContext c, string teamId, string channelId) => As(c, u =>
            JoinedTeam(u, teamId)?.Channels.FirstOrDefault(ch => ch.Id == channelId) is { } channel
                ? Json(Page(channel.Messages.Take(Top(c, 20)).Select(m => ChatMessageJson(store, m))))
                : NotFound()));

        graph.MapPost("/teams/{teamId}/channels/{channelId}/messages", async (HttpContext c, string teamId, string channelId) => WithBody(c, await BodyAsync(c), (u, body) =>
            JoinedTeam(u, teamId)?.Channels.FirstOrDefault(ch => ch.Id == channelId) is { } channel
                ? Json(ChatMessageJson(store, Post(channel.Messages, u, body)), 201)
                : NotFound()));

        // --- People ---

        graph.MapGet("/me/people", (HttpContext c) => As(c, u =>
        {
            var query = c.Request.Query["$search"].ToString().Trim('"');
            // Matching users come back in store order, each with a fixed relevanceScore of 1.0,
            // whereas the real people API ranks results by computed relevance.
            return Json(Page(store.Users.Where(p => p != u && (GoogleApi.Contains(p.Name, query) || GoogleApi.Contains(p.Address, query)))
                .Take(Top(c, 10)).Select(p => new JsonObject
                {
                    ["id"] = p.Id,
                    ["displayName"] = p.Name,
                    ["scoredEmailAddresses"] = Array([new JsonObject { ["address"] = p.Address, ["relevanceScore"] = 1.0 }]),
                    ["jobTitle"] = p.JobTitle,
                    ["department"] = p.Department,
                })));
        }));

        graph.MapGet("/users", (HttpContext c) => As(c, u =>
        {
            if (c.Request.Query.ContainsKey("$search") && c.Request.Headers["ConsistencyLevel"] != "eventual")
                return Error(400, "Search on users requires the ConsistencyLevel header set to eventual.");
            var query = Regex.Replace(c.Request.Query["$search"].ToString().Trim('"'), "^displayName:", "");
            return Json(Page(store.Users.Where(p => GoogleApi.Contains(p.Name, query)).Take(Top(c, 100)).Select(UserJson)));
        }));
    }

    private static JsonObject Page(IEnumerable<JsonNode> items) => new() { ["value"] = Array(items) };

    private static JsonObject UserJson(User u) => new()
    {
        ["id"] = u.Id,
        ["displayName"] = u.Name,
        ["mail"] = u.Address,
        ["userPrincipalName"] = u.Address,
        ["jobTitle"] = u.JobTitle,
        ["department"] = u.Department,
    };

    private static bool IsMember(List<string> members, User u) =>
        members.Contains(u.Address, StringComparer.OrdinalIgnoreCase);

    private static Mail? Find(User user, string id) => user.Mail.FirstOrDefault(m => m.Id == id);

    /// <summary>A well-known folder name or one of the user's own folders, as a label.</summary>
    private static string? FolderLabel(User user, string? folderId) =>
        Folders.FirstOrDefault(f => string.Equals(f.Id, folderId, StringComparison.OrdinalIgnoreCase)).Label
        ?? (folderId != null && user.Labels.ContainsKey(folderId) ? folderId : null);

    /// <summary>
    /// The $filter forms that a mail client writes: clauses joined by "and", each a field
    /// (receivedDateTime, isRead, hasAttachments, subject, from/emailAddress/address), an
    /// operator (eq, ne, gt, ge, lt, le) and a value. Anything else is refused.
    /// </summary>
    public static bool TryParseFilter(string? filter, out Func<Mail, bool> matches)
    {
        var tests = new List<Func<Mail, bool>>();
        matches = _ => false;
        foreach (var clause in Regex.Split(filter ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Where(c => c.Trim().Length > 0))
        {
            var parts = Regex.Match(clause, @"^\s*(?<field>[\w/]+)\s+(?<op>eq|ne|gt|ge|lt|le)\s+(?<value>'(?:[^']|'')*'|\S+)\s*$", RegexOptions.IgnoreCase);
            if (!parts.Success)
                return false;
            var raw = parts.Groups["value"].Value;
            var text = raw.StartsWith('\'') ? raw[1..^1].Replace("''", "'").ToLowerInvariant() : null;
            Func<Mail, object?> field;
            object value;
            switch (parts.Groups["field"].Value.ToLowerInvariant())
            {
                case "receiveddatetime" when DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date):
                    (field, value) = (m => m.Date, date);
                    break;
                case "isread" when bool.TryParse(raw, out var read):
                    (field, value) = (m => !m.Labels.Contains("UNREAD"), read);
                    break;
                case "hasattachments" when bool.TryParse(raw, out var has):
                    (field, value) = (m => m.Attachments.Count > 0, has);
                    break;
                case "subject" when text != null:
                    (field, value) = (m => m.Mime.Subject?.ToLowerInvariant(), text);
                    break;
                case "from/emailaddress/address" when text != null:
                    (field, value) = (m => m.Mime.From.Mailboxes.FirstOrDefault()?.Address.ToLowerInvariant(), text);
                    break;
                default:
                    return false;
            }
            var op = parts.Groups["op"].Value.ToLowerInvariant();
            tests.Add(m =>
            {
                var order = Comparer<object?>.Default.Compare(field(m), value);
                return op switch
                {
                    "eq" => order == 0, "ne" => order != 0, "gt" => order > 0,
                    "ge" => order >= 0, "lt" => order < 0, _ => order <= 0,
                };
            });
        }
        // Messages labelled TRASH or DRAFT are excluded even when the filter is empty, so
        // /me/messages never lists Deleted Items or Drafts. The real /me/messages spans all of the
        // user's folders.
        matches = m => !m.Labels.Contains("TRASH") && !m.Labels.Contains("DRAFT") && tests.All(t => t(m));
        return true;
    }

    private static JsonObject Recipient(MailboxAddress address) => new()
    {
        ["emailAddress"] = new JsonObject { ["name"] = address.Name ?? "", ["address"] = address.Address },
    };

    private static JsonObject MessageJson(Mail m, User owner) => new()
    {
        ["id"] = m.Id,
        ["conversationId"] = m.ThreadId,
        ["subject"] = m.Mime.Subject ?? "",
        ["bodyPreview"] = GoogleApi.Snippet(m.Text),
        ["body"] = new JsonObject
        {
            ["contentType"] = m.Mime.TextBody == null && m.Mime.HtmlBody != null ? "html" : "text",
            ["content"] = m.Mime.TextBody ?? m.Mime.HtmlBody ?? "",
        },
        ["from"] = m.Mime.From.Mailboxes.FirstOrDefault() is { } from ? Recipient(from) : null,
        ["toRecipients"] = Array(m.Mime.To.Mailboxes.Select(Recipient)),
        ["ccRecipients"] = Array(m.Mime.Cc.Mailboxes.Select(Recipient)),
        ["bccRecipients"] = Array(m.Mime.Bcc.Mailboxes.Select(Recipient)),
        ["receivedDateTime"] = m.Date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        ["hasAttachments"] = m.Attachments.Count > 0,
        ["isRead"] = !m.Labels.Contains("UNREAD"),
        ["isDraft"] = m.Labels.Contains("DRAFT"),
        ["parentFolderId"] = Folders.FirstOrDefault(f => m.Labels.Contains(f.Label)).Id
                             ?? m.Labels.FirstOrDefault(owner.Labels.ContainsKey),
    };

    private static JsonObject AttachmentJson(MimePart part, int index)
    {
        var data = GoogleApi.Decode(part);
        return new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.fileAttachment",
            ["id"] = $"att{index}",
            ["name"] = part.FileName,
            ["contentType"] = part.ContentType.MimeType,
            ["size"] = data.Length,
            ["isInline"] = false,
            ["contentBytes"] = Convert.ToBase64String(data),
        };
    }

    /// <summary>A message as Graph's create-message body gives it: recipients, body and files.</summary>
    private static MimeMessage BuildMime(Store store, User sender, JsonNode body)
    {
        var mime = new MimeMessage { Subject = Str(body["subject"]) ?? "" };
        mime.From.Add(store.Mailbox(sender.Address));
        void AddAll(InternetAddressList list, string key)
        {
            foreach (var r in body[key]?.AsArray() ?? [])
                list.Add(store.Mailbox(Str(r?["emailAddress"]?["address"]) ?? ""));
        }
        AddAll(mime.To, "toRecipients");
        AddAll(mime.Cc, "ccRecipients");
        AddAll(mime.Bcc, "bccRecipients");

        var builder = new BodyBuilder();
        var content = Str(body["body"]?["content"]) ?? "";
        if (string.Equals(Str(body["body"]?["contentType"]), "html", StringComparison.OrdinalIgnoreCase))
            builder.HtmlBody = content;
        else
            builder.TextBody = content;
        foreach (var a in body["attachments"]?.AsArray() ?? [])
            builder.Attachments.Add(Str(a?["name"]) ?? "attachment", Convert.FromBase64String(Str(a?["contentBytes"]) ?? ""),
                ContentType.Parse(Str(a?["contentType"]) ?? "application/octet-stream"));
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    private static JsonObject EventJson(Event evt) => new()
    {
        ["id"] = evt.Id,
        ["subject"] = evt.Summary,
        ["bodyPreview"] = GoogleApi.Snippet(evt.Description ?? ""),
        ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = evt.Description ?? "" },
        ["location"] = new JsonObject { ["displayName"] = evt.Location ?? "" },
        ["start"] = TimeJson(evt, evt.Start),
        ["end"] = TimeJson(evt, evt.End),
        ["isAllDay"] = evt.AllDay,
        ["showAs"] = "busy",
        ["webLink"] = $"https://outlook.office365.com/owa/?itemid={evt.Id}&exvsurl=1&path=/calendar/item",
        ["attendees"] = Array(evt.Attendees.Select(a => new JsonObject
        {
            ["type"] = "required",
            ["emailAddress"] = new JsonObject { ["address"] = a },
        })),
        ["isReminderOn"] = evt.UseDefaultReminders || evt.ReminderMinutes.Count > 0,
        ["reminderMinutesBeforeStart"] = evt.ReminderMinutes.Count > 0 ? evt.ReminderMinutes.Min() : 15,
    };

    /// <summary>Graph answers in UTC unless asked otherwise; an all-day event keeps its dates.</summary>
    private static JsonObject TimeJson(Event evt, DateTimeOffset time) => new()
    {
        ["dateTime"] = (evt.AllDay ? time.Date : time.UtcDateTime).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        ["timeZone"] = "UTC",
    };

    /// <summary>Only the fields present are changed, as PATCH does; a new event starts empty.</summary>
    private static void ReadEvent(Event evt, JsonNode body)
    {
        if (body["subject"] != null) evt.Summary = Str(body["subject"]);
        if (body["body"] != null) evt.Description = Str(body["body"]?["content"]);
        if (body["location"] != null) evt.Location = Str(body["location"]?["displayName"]);
        if (body["isAllDay"] != null) evt.AllDay = body["isAllDay"]!.GetValue<bool>();
        if (body["start"] is { } start) (evt.Start, evt.TimeZone) = (ReadTime(start), Str(start["timeZone"]));
        if (body["end"] is { } end) evt.End = ReadTime(end);
        if (body["attendees"] is { } attendees)
            evt.Attendees = attendees.AsArray().Select(a => Str(a?["emailAddress"]?["address"])).OfType<string>().ToList();
        if (body["isReminderOn"] != null)
        {
            evt.UseDefaultReminders = false;
            evt.ReminderMinutes = body["isReminderOn"]!.GetValue<bool>()
                ? [body["reminderMinutesBeforeStart"]?.GetValue<int>() ?? 15]
                : [];
        }
    }

    /// <summary>A wall-clock time in the named zone; an unknown zone is read as UTC.</summary>
    private static DateTimeOffset ReadTime(JsonNode time)
    {
        var local = DateTime.Parse(Str(time["dateTime"]) ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None);
        var zone = TimeZoneInfo.TryFindSystemTimeZoneById(Str(time["timeZone"]) ?? "UTC", out var found) ? found : TimeZoneInfo.Utc;
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone.GetUtcOffset(local));
    }

    private static ChatMessage Post(List<ChatMessage> messages, User author, JsonNode body)
    {
        var message = new ChatMessage(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + Store.NewId()[..4],
            author.Address, Str(body["body"]?["content"]) ?? "", DateTimeOffset.UtcNow);
        messages.Add(message);
        return message;
    }

    private static JsonObject ChatMessageJson(Store store, ChatMessage m)
    {
        var author = store.FindUser(m.From);
        return new JsonObject
        {
            ["id"] = m.Id,
            ["messageType"] = "message",
            ["createdDateTime"] = m.Created.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
            ["from"] = new JsonObject
            {
                ["user"] = new JsonObject { ["id"] = author?.Id ?? m.From, ["displayName"] = author?.Name ?? m.From },
            },
            ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = m.Body },
        };
    }

    private static JsonObject ChatJson(Store store, Chat chat, bool expandMembers)
    {
        var last = chat.Messages.MaxBy(m => m.Created);
        var json = new JsonObject
        {
            ["id"] = chat.Id,
            ["topic"] = chat.Topic,
            ["chatType"] = chat.Type,
            ["lastUpdatedDateTime"] = last?.Created.UtcDateTime.ToString("o", CultureInfo.InvariantCulture),
            ["lastMessagePreview"] = last == null ? null : new JsonObject
            {
                ["id"] = last.Id,
                ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = last.Body },
            },
        };
        if (expandMembers)
            json["members"] = Array(chat.Members.Select(address => store.FindUser(address)).Select(u => new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
                ["id"] = Store.NewId(),
                ["displayName"] = u?.Name,
                ["userId"] = u?.Id,
                ["email"] = u?.Address,
                ["roles"] = Strings(["owner"]),
            }));
        return json;
    }
}
