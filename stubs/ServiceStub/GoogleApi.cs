// Stand-in for Google's servers: sign-in tokens (oauth2.googleapis.com), Gmail v1
// (gmail.googleapis.com) and Calendar v3 (www.googleapis.com), for the parts that courier calls.
using System.Buffers.Text;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;
using static ServiceStub.Http;

namespace ServiceStub;

public static class GoogleApi
{
    private static readonly string[] SystemLabels = ["INBOX", "SENT", "TRASH", "DRAFT", "UNREAD", "SPAM", "STARRED", "IMPORTANT"];

    public static void Map(WebApplication app, Store store)
    {
        MapSignIn(app, store);
        MapGmail(app, store);
        MapCalendar(app, store);
    }

    private static IResult Error(int status, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } }, status);

    private static void MapSignIn(WebApplication app, Store store)
    {
        var oauth = app.MapGroup("/").RequireHost("oauth2.googleapis.com");

        // There is no sign-in page: the code that the user pastes is the address of a seeded
        // Google user.
        oauth.MapPost("/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            lock (store)
            {
                // The grant is matched on the code or refresh token alone: client_id is only
                // logged and no client secret or redirect URI is read, whereas Google's token
                // endpoint turns away an unknown client with invalid_client.
                var user = (string?)form["grant_type"] switch
                {
                    "authorization_code" => store.Users.FirstOrDefault(u => u.Provider == "google" &&
                        string.Equals(u.Address, form["code"], StringComparison.OrdinalIgnoreCase)),
                    "refresh_token" => store.RefreshTokens.GetValueOrDefault(form["refresh_token"].ToString()),
                    _ => null,
                };
                if (user == null)
                    return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" }, 400);

                Console.Error.WriteLine($"stand-in: Google token for {user.Address}, client_id {form["client_id"]}");
                // A refresh token is written into every reply, refresh grants included, whereas
                // Google's reply to a refresh grant normally carries none.
                var (access, refresh) = store.IssueTokens(user);
                return Json(new JsonObject
                {
                    ["access_token"] = access,
                    ["expires_in"] = 3599,
                    ["refresh_token"] = refresh,
                    ["scope"] = form["scope"].ToString() is { Length: > 0 } scope ? scope : "https://mail.google.com/ https://www.googleapis.com/auth/calendar",
                    ["token_type"] = "Bearer",
                });
            }
        });

        oauth.MapMethods("/revoke", ["GET", "POST"], async (HttpContext c) =>
        {
            var token = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync())["token"].ToString() : c.Request.Query["token"].ToString();
            lock (store)
            {
                store.AccessTokens.Remove(token);
                store.RefreshTokens.Remove(token);
            }
            // Answers 200 whether or not the token was known; Google answers an unknown token with
            // 400.
            return Results.Ok();
        });
    }

    private static void MapGmail(WebApplication app, Store store)
    {
        var gmail = app.MapGroup("/gmail/v1/users/me").RequireHost("gmail.googleapis.com");
        IResult As(HttpContext c, Func<User, IResult> handler) => AsUser(c, store, handler, Error);

        gmail.MapGet("/profile", (HttpContext c) => As(c, u => Json(new JsonObject
        {
            ["emailAddress"] = u.Address,
            ["messagesTotal"] = u.Mail.Count,
        })));

        gmail.MapGet("/messages", (HttpContext c, string? q, int? maxResults) => As(c, u =>
        {
            if (!TryParseQuery(q, out var matches))
                return Error(400, $"Invalid query: {q}");
            // Any maxResults is honoured, with 100 when none is given; Gmail has the same default
            // but allows at most 500.
            var found = u.Mail.Where(matches).OrderByDescending(m => m.Date).Take(maxResults ?? 100).ToList();
            var result = new JsonObject { ["resultSizeEstimate"] = found.Count };
            if (found.Count > 0)
                result["messages"] = Array(found.Select(m => new JsonObject { ["id"] = m.Id, ["threadId"] = m.ThreadId }));
            return Json(result);
        }));

        gmail.MapGet("/messages/{id}", (HttpContext c, string id, string? format) => As(c, u =>
            Find(u, id) is { } m ? Json(Message(m, format ?? "full")) : NotFound()));

        gmail.MapPost("/messages/send", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            return As(c, u =>
            {
                var mime = MimeMessage.Load(new MemoryStream(Base64Url.DecodeFromChars(Str(body["raw"]) ?? "")));
                var sent = store.Deliver(u, mime, Str(body["threadId"]));
                return Json(Message(sent, "minimal"));
            });
        });

        gmail.MapPost("/messages/{id}/trash", (HttpContext c, string id) => As(c, u =>
        {
            if (Find(u, id) is not { } m)
                return NotFound();
            m.Labels.Remove("INBOX");
            m.Labels.Add("TRASH");
            return Json(Message(m, "minimal"));
        }));

        gmail.MapDelete("/messages/{id}", (HttpContext c, string id) => As(c, u =>
            u.Mail.Remove(Find(u, id)!) ? Results.NoContent() : NotFound()));

        gmail.MapGet("/messages/{id}/attachments/{attachmentId}", (HttpContext c, string id, string attachmentId) => As(c, u =>
        {
            var part = Find(u, id)?.Attachments.ElementAtOrDefault(AttachmentIndex(attachmentId));
            if (part == null)
                return NotFound();
            var data = Decode(part);
            return Json(new JsonObject { ["size"] = data.Length, ["data"] = Base64UrlOf(data) });
        }));

        gmail.MapGet("/labels", (HttpContext c) => As(c, u => Json(new JsonObject
        {
            ["labels"] = Array(SystemLabels.Select(l => new JsonObject { ["id"] = l, ["name"] = l, ["type"] = "system" })
                .Concat(u.Labels.Select(l => new JsonObject { ["id"] = l.Key, ["name"] = l.Value, ["type"] = "user" }))),
        })));

        gmail.MapGet("/drafts", (HttpContext c) => As(c, u => Json(new JsonObject
        {
            ["drafts"] = Array(u.Mail.Where(m => m.DraftId != null).Select(m => new JsonObject
            {
                ["id"] = m.DraftId,
                ["message"] = new JsonObject { ["id"] = m.Id, ["threadId"] = m.ThreadId },
            })),
        })));

        gmail.MapGet("/drafts/{id}", (HttpContext c, string id) => As(c, u =>
            u.Mail.FirstOrDefault(m => m.DraftId == id) is { } m
                ? Json(new JsonObject { ["id"] = id, ["message"] = Message(m, "full") })
                : NotFound()));
    }

    private static IResult NotFound() => Error(404, "Requested entity was not found.");

    private static Mail? Find(User user, string id) => user.Mail.FirstOrDefault(m => m.Id == id);

    private static JsonObject Message(Mail mail, string format)
    {
        var message = new JsonObject
        {
            ["id"] = mail.Id,
            ["threadId"] = mail.ThreadId,
            ["labelIds"] = Strings(mail.Labels),
        };
        // Only full and minimal are told apart: raw or any other format gets the full shape
        // without inline body data, and no raw field is ever written, unlike Gmail, which returns
        // the encoded message under raw.
        if (format == "minimal")
            return message;

        message["snippet"] = Snippet(mail.Text);
        message["internalDate"] = mail.Date.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var body = mail.Mime.Body!;
        var payload = Part(mail, body, format == "full");
        payload["headers"] = Array(mail.Mime.Headers.Concat(body.Headers)
            .Select(h => new JsonObject { ["name"] = h.Field, ["value"] = h.Value }));
        message["payload"] = payload;
        return message;
    }

    public static string Snippet(string text)
    {
        var flat = Regex.Replace(text, @"\s+", " ").Trim();
        return flat.Length > 200 ? flat[..200] : flat;
    }

    /// <summary>
    /// One MIME entity as Gmail shows it: text inline as base64url, attachments by id, multiparts
    /// by their parts. The metadata format leaves the bodies out.
    /// </summary>
    private static JsonObject Part(Mail mail, MimeEntity entity, bool withBodies)
    {
        var part = new JsonObject
        {
            ["mimeType"] = entity.ContentType.MimeType,
            ["filename"] = (entity as MimePart)?.FileName ?? "",
            ["headers"] = Array(entity.Headers.Select(h => new JsonObject { ["name"] = h.Field, ["value"] = h.Value })),
        };
        if (entity is Multipart multipart)
        {
            part["body"] = new JsonObject { ["size"] = 0 };
            part["parts"] = Array(multipart.Select(child => Part(mail, child, withBodies)));
        }
        else if (entity is MimePart mimePart)
        {
            var data = Decode(mimePart);
            var body = new JsonObject { ["size"] = data.Length };
            if (mimePart.FileName != null)
                body["attachmentId"] = $"att{mail.Attachments.IndexOf(mimePart)}";
            else if (withBodies)
                body["data"] = Base64UrlOf(data);
            part["body"] = body;
        }
        return part;
    }

    public static int AttachmentIndex(string attachmentId) =>
        attachmentId.StartsWith("att") && int.TryParse(attachmentId[3..], out var index) ? index : -1;

    public static byte[] Decode(MimePart part)
    {
        using var stream = new MemoryStream();
        part.Content?.DecodeTo(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Gmail's search: from:, to:, subject:, after:, before: (epoch seconds or yyyy/mm/dd),
    /// is:unread, is:read, has:attachment, in:, label: and bare words, all of them to match. Trash
    /// and drafts are left out unless the query asks for them with in:.
    /// </summary>
    public static bool TryParseQuery(string? query, out Func<Mail, bool> matches)
    {
        var tests = new List<Func<Mail, bool>>();
        // Spam matches like any other mail here, whereas Gmail's list leaves SPAM out unless
        // includeSpamTrash is set.
        var folder = (Func<Mail, bool>)(m => !m.Labels.Contains("TRASH") && !m.Labels.Contains("DRAFT"));
        matches = _ => false;
        foreach (Match token in Regex.Matches(query ?? "", @"(?<key>\w+):(?:""(?<value>[^""]*)""|(?<value>\S+))|""(?<word>[^""]*)""|(?<word>\S+)"))
        {
            var value = token.Groups["value"].Value;
            if (token.Groups["word"].Success)
            {
                var word = token.Groups["word"].Value;
                tests.Add(m => Contains(m.Mime.Subject, word) || Contains(m.Text, word) ||
                               Contains(m.Mime.From.ToString(), word) || Contains(m.Mime.To.ToString(), word));
                continue;
            }
            switch (token.Groups["key"].Value.ToLowerInvariant(), value.ToLowerInvariant())
            {
                case ("from", _): tests.Add(m => Contains(m.Mime.From.ToString(), value)); break;
                case ("to", _): tests.Add(m => m.Recipients.Any(r => Contains(r.ToString(), value))); break;
                case ("subject", _): tests.Add(m => Contains(m.Mime.Subject, value)); break;
                case ("is", "unread"): tests.Add(m => m.Labels.Contains("UNREAD")); break;
                case ("is", "read"): tests.Add(m => !m.Labels.Contains("UNREAD")); break;
                case ("has", "attachment"): tests.Add(m => m.Attachments.Count > 0); break;
                case ("in", "anywhere"): folder = _ => true; break;
                case ("in", var label): folder = m => m.Labels.Contains(label.ToUpperInvariant()); break;
                case ("label", _): tests.Add(m => m.Labels.Contains(value.ToUpperInvariant()) || m.Labels.Contains(value)); break;
                case ("after" or "before", _) when ParseSearchDate(value) is { } date:
                    var after = token.Groups["key"].Value.Equals("after", StringComparison.OrdinalIgnoreCase);
                    tests.Add(m => after ? m.Date >= date : m.Date < date);
                    break;
                default: return false;
            }
        }
        var inFolder = folder;
        matches = m => inFolder(m) && tests.All(t => t(m));
        return true;
    }

    private static DateTimeOffset? ParseSearchDate(string value) =>
        long.TryParse(value, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds)
        : DateTime.TryParseExact(value, ["yyyy/MM/dd", "yyyy/M/d"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date) ? new DateTimeOffset(date)
        : null;

    public static bool Contains(string? text, string value) =>
        text?.Contains(value, StringComparison.OrdinalIgnoreCase) == true;

    private static void MapCalendar(WebApplication app, Store store)
    {
        var calendar = app.MapGroup("/calendar/v3").RequireHost("www.googleapis.com");
        IResult As(HttpContext c, Func<User, IResult> handler) => AsUser(c, store, handler, Error);
        IResult InCalendar(HttpContext c, string calendarId, Func<User, Calendar, IResult> handler) => As(c, u =>
            FindCalendar(u, calendarId) is { } cal ? handler(u, cal) : NotFound());

        calendar.MapGet("/users/me/calendarList", (HttpContext c) => As(c, u => Json(new JsonObject
        {
            ["items"] = Array(u.Calendars.Select(cal => new JsonObject
            {
                ["id"] = cal.Id,
                ["summary"] = cal.Summary,
                ["description"] = cal.Description,
                ["primary"] = cal.Primary,
            })),
        })));

        // Events come back sorted by start in every case, and singleEvents and orderBy are not
        // read; the Calendar API's order is unspecified unless orderBy is given.
        calendar.MapGet("/calendars/{calendarId}/events", (HttpContext c, string calendarId, DateTimeOffset? timeMin, DateTimeOffset? timeMax, int? maxResults) =>
            InCalendar(c, calendarId, (_, cal) => Json(new JsonObject
            {
                ["items"] = Array(cal.Events
                    .Where(e => (timeMax == null || e.Start < timeMax) && (timeMin == null || e.End > timeMin))
                    .OrderBy(e => e.Start).Take(maxResults ?? 250).Select(EventJson)),
            })));

        calendar.MapPost("/calendars/{calendarId}/events", async (HttpContext c, string calendarId) =>
        {
            var body = await BodyAsync(c);
            return InCalendar(c, calendarId, (_, cal) =>
            {
                var evt = new Event();
                ReadEvent(evt, body);
                cal.Events.Add(evt);
                return Json(EventJson(evt));
            });
        });

        calendar.MapGet("/calendars/{calendarId}/events/{eventId}", (HttpContext c, string calendarId, string eventId) =>
            InCalendar(c, calendarId, (_, cal) =>
                cal.Events.FirstOrDefault(e => e.Id == eventId) is { } evt ? Json(EventJson(evt)) : NotFound()));

        calendar.MapPut("/calendars/{calendarId}/events/{eventId}", async (HttpContext c, string calendarId, string eventId) =>
        {
            var body = await BodyAsync(c);
            return InCalendar(c, calendarId, (_, cal) =>
            {
                if (cal.Events.FirstOrDefault(e => e.Id == eventId) is not { } evt)
                    return NotFound();
                ReadEvent(evt, body);
                return Json(EventJson(evt));
            });
        });

        calendar.MapDelete("/calendars/{calendarId}/events/{eventId}", (HttpContext c, string calendarId, string eventId) =>
            InCalendar(c, calendarId, (_, cal) =>
                cal.Events.RemoveAll(e => e.Id == eventId) > 0 ? Results.NoContent() : NotFound()));

        calendar.MapPost("/calendars/{calendarId}/events/quickAdd", (HttpContext c, string calendarId, string? text) =>
            InCalendar(c, calendarId, (_, cal) =>
            {
                if (QuickAdd.Parse(text ?? "", DateTime.Now) is not { } evt)
                    return Error(400, "Could not find a date or a time in the text.");
                cal.Events.Add(evt);
                return Json(EventJson(evt));
            }));
    }

    private static Calendar? FindCalendar(User user, string calendarId) =>
        user.Calendars.FirstOrDefault(c => calendarId == "primary" ? c.Primary : c.Id == calendarId);

    /// <summary>
    /// Update replaces the whole resource, as the real API's PUT does; insert starts from an
    /// empty event.
    /// </summary>
    private static void ReadEvent(Event evt, JsonNode body)
    {
        evt.Summary = Str(body["summary"]);
        evt.Description = Str(body["description"]);
        evt.Location = Str(body["location"]);
        evt.AllDay = body["start"]?["date"] != null;
        evt.Start = ReadTime(body["start"]);
        evt.End = ReadTime(body["end"]);
        // The start's time zone is kept for the whole event and written on both start and end,
        // where the Calendar API keeps each one's own; status is not read, and EventJson always
        // reports confirmed.
        evt.TimeZone = Str(body["start"]?["timeZone"]);
        evt.Attendees = body["attendees"]?.AsArray().Select(a => Str(a?["email"])).OfType<string>().ToList() ?? [];
        evt.UseDefaultReminders = body["reminders"]?["useDefault"]?.GetValue<bool>() ?? true;
        // Only each override's minutes are kept; its method is dropped and every override comes
        // back as popup, where the Calendar API returns the method it was given.
        evt.ReminderMinutes = body["reminders"]?["overrides"]?.AsArray()
            .Select(o => o?["minutes"]?.GetValue<int>() ?? 0).ToList() ?? [];
    }

    private static DateTimeOffset ReadTime(JsonNode? time) =>
        Str(time?["dateTime"]) is { } dateTime
            ? DateTimeOffset.Parse(dateTime, CultureInfo.InvariantCulture)
            : new DateTimeOffset(DateTime.Parse(Str(time?["date"]) ?? throw new BadHttpRequestException("start and end are required"), CultureInfo.InvariantCulture));

    private static JsonObject EventJson(Event evt) => new()
    {
        ["id"] = evt.Id,
        ["status"] = "confirmed",
        ["htmlLink"] = $"https://www.google.com/calendar/event?eid={evt.Id}",
        ["summary"] = evt.Summary,
        ["description"] = evt.Description,
        ["location"] = evt.Location,
        ["start"] = TimeJson(evt, evt.Start),
        ["end"] = TimeJson(evt, evt.End),
        ["attendees"] = Array(evt.Attendees.Select(a => new JsonObject { ["email"] = a })),
        ["reminders"] = new JsonObject
        {
            ["useDefault"] = evt.UseDefaultReminders,
            ["overrides"] = Array(evt.ReminderMinutes.Select(m => new JsonObject { ["method"] = "popup", ["minutes"] = m })),
        },
    };

    private static JsonObject TimeJson(Event evt, DateTimeOffset time) => evt.AllDay
        ? new JsonObject { ["date"] = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
        : new JsonObject { ["dateTime"] = time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture), ["timeZone"] = evt.TimeZone };
}
