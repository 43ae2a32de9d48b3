// Stand-in for Google's and Microsoft's servers: the state they hold, loaded from a seed file and
// kept in memory for as long as the stand-in runs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace ServiceStub;

public class User
{
    public required string Provider { get; init; }
    public required string Address { get; init; }
    public required string Name { get; init; }
    public string? JobTitle { get; init; }
    public string? Department { get; init; }
    /// <summary>Stable across runs, so that a directory id found once can be used again.</summary>
    public string Id => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Address.ToLowerInvariant()))).ToString();
    public List<Mail> Mail { get; } = [];
    /// <summary>The user's own labels (Gmail) or folders (Graph): id to name.</summary>
    public Dictionary<string, string> Labels { get; } = [];
    public List<Calendar> Calendars { get; } = [];
}

/// <summary>
/// One copy of a message in one mailbox. Labels hold Gmail's label ids; Graph's folders and read
/// state are read from the same labels (INBOX, SENT, TRASH, DRAFT, UNREAD).
/// </summary>
public class Mail
{
    public Mail() => ThreadId = Id;

    public string Id { get; } = Store.NewId();
    /// <summary>A message starts a thread of its own unless it is put in another.</summary>
    public string ThreadId { get; set; }
    public required MimeMessage Mime { get; set; }
    public required HashSet<string> Labels { get; init; }
    public DateTimeOffset Date { get; set; } = DateTimeOffset.UtcNow;
    public string? DraftId { get; set; }

    public string Text => Mime.TextBody ?? Mime.HtmlBody ?? "";
    public List<MimePart> Attachments => Mime.BodyParts.OfType<MimePart>().Where(p => p.FileName != null).ToList();
    public IEnumerable<MailboxAddress> Recipients =>
        Mime.To.Mailboxes.Concat(Mime.Cc.Mailboxes).Concat(Mime.Bcc.Mailboxes);
}

public class Calendar
{
    public string Id { get; init; } = Store.NewId();
    public required string Summary { get; set; }
    public string? Description { get; set; }
    public bool Primary { get; init; }
    public List<Event> Events { get; } = [];
}

public class Event
{
    public string Id { get; } = Store.NewId();
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string? Location { get; set; }
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    /// <summary>All-day events span whole dates: Start's date up to End's date, exclusive.</summary>
    public bool AllDay { get; set; }
    public string? TimeZone { get; set; }
    public List<string> Attendees { get; set; } = [];
    public bool UseDefaultReminders { get; set; } = true;
    public List<int> ReminderMinutes { get; set; } = [];
}

public class Team
{
    public string Id { get; } = Store.NewId();
    public required string Name { get; init; }
    public string? Description { get; init; }
    public List<string> Members { get; init; } = [];
    public List<Channel> Channels { get; } = [];
}

public class Channel
{
    public string Id { get; } = Store.NewId();
    public required string Name { get; init; }
    public string? Description { get; init; }
    public List<ChatMessage> Messages { get; } = [];
}

public class Chat
{
    public string Id { get; } = Store.NewId();
    public required string Type { get; init; }
    public string? Topic { get; init; }
    public required List<string> Members { get; init; }
    public List<ChatMessage> Messages { get; } = [];
}

public record ChatMessage(string Id, string From, string Body, DateTimeOffset Created);

public class Store
{
    public List<User> Users { get; } = [];
    public List<Team> Teams { get; } = [];
    public List<Chat> Chats { get; } = [];
    /// <summary>Access and refresh tokens, each naming the user it was issued to.</summary>
    public Dictionary<string, User> AccessTokens { get; } = [];
    public Dictionary<string, User> RefreshTokens { get; } = [];

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public User? FindUser(string? addressOrId) => Users.FirstOrDefault(u =>
        string.Equals(u.Address, addressOrId, StringComparison.OrdinalIgnoreCase) || u.Id == addressOrId);

    public (string Access, string Refresh) IssueTokens(User user)
    {
        var access = "at-" + NewId() + NewId();
        var refresh = "rt-" + NewId() + NewId();
        AccessTokens[access] = user;
        RefreshTokens[refresh] = user;
        return (access, refresh);
    }

    /// <summary>
    /// Keeps the sender's copy with SENT, in the given thread, and puts a copy with INBOX and
    /// UNREAD in the mailbox of every seeded recipient, whatever its provider.
    /// </summary>
    public Mail Deliver(User sender, MimeMessage mime, string? threadId, Mail? draft = null)
    {
        if (string.IsNullOrEmpty(mime.MessageId))
            mime.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        var now = DateTimeOffset.UtcNow;
        mime.Date = now;

        var sent = draft ?? new Mail { Mime = mime, Labels = [] };
        sent.Mime = mime;
        sent.ThreadId = threadId ?? sent.Id;
        sent.Date = now;
        sent.DraftId = null;
        sent.Labels.Clear();
        sent.Labels.Add("SENT");
        if (!sender.Mail.Contains(sent))
            sender.Mail.Add(sent);

        // Only recipients whose address belongs to a seeded user get a copy. Mail to any other
        // address stays only as the sender's SENT copy and is delivered nowhere, whereas the real
        // services would send it on to that address.
        foreach (var recipient in sent.Recipients.Select(a => FindUser(a.Address)).OfType<User>().Distinct())
        {
            using var stream = new MemoryStream();
            mime.WriteTo(stream);
            stream.Position = 0;
            var copy = MimeMessage.Load(stream);
            copy.Headers.Remove(HeaderId.Bcc);
            // A reply joins the thread of the message it answers, where the recipient has it.
            var thread = recipient.Mail.FirstOrDefault(m => m.Mime.MessageId == mime.InReplyTo)?.ThreadId;
            var mail = new Mail { Mime = copy, Labels = ["INBOX", "UNREAD"], Date = now };
            mail.ThreadId = thread ?? mail.ThreadId;
            recipient.Mail.Add(mail);
        }
        return sent;
    }

    public static Store Load(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                   ?? throw new InvalidDataException($"Empty seed: {seedPath}");
        var store = new Store();
        foreach (var u in seed.Users)
        {
            var user = new User
            {
                Provider = u.Provider, Address = u.Address, Name = u.Name,
                JobTitle = u.JobTitle, Department = u.Department,
            };
            var labelIndex = 0;
            foreach (var label in u.Labels)
                user.Labels[$"Label_{++labelIndex}"] = label;
            store.Users.Add(user);
        }

        // Mail is added once every user exists, so addresses resolve to names.
        foreach (var u in seed.Users)
        {
            var user = store.FindUser(u.Address)!;
            foreach (var m in u.Mail)
            {
                var labels = new HashSet<string>(m.Labels.Select(n => user.Labels.First(l => l.Value == n).Key));
                labels.Add(string.Equals(m.From, user.Address, StringComparison.OrdinalIgnoreCase) ? "SENT" : "INBOX");
                if (m.Unread)
                    labels.Add("UNREAD");
                var mail = new Mail { Mime = store.BuildMime(m, m.From ?? user.Address, m.To ?? user.Address), Labels = labels };
                mail.Date = m.Date ?? DateTimeOffset.UtcNow;
                mail.Mime.Date = mail.Date;
                user.Mail.Add(mail);
            }
            foreach (var d in u.Drafts)
            {
                user.Mail.Add(new Mail { Mime = store.BuildMime(d, user.Address, d.To ?? ""), Labels = ["DRAFT"], DraftId = "r" + NewId() });
            }
            foreach (var c in u.Calendars)
            {
                var calendar = new Calendar
                {
                    Id = c.Primary ? user.Address : c.Id ?? NewId(),
                    Summary = c.Summary ?? user.Name, Description = c.Description, Primary = c.Primary,
                };
                foreach (var e in c.Events)
                    calendar.Events.Add(new Event
                    {
                        Summary = e.Summary, Description = e.Description, Location = e.Location,
                        Start = e.Start, End = e.End, AllDay = e.AllDay, Attendees = e.Attendees,
                    });
                user.Calendars.Add(calendar);
            }
        }

        foreach (var t in seed.Teams)
        {
            var team = new Team { Name = t.Name, Description = t.Description, Members = t.Members };
            foreach (var c in t.Channels)
            {
                var channel = new Channel { Name = c.Name, Description = c.Description };
                channel.Messages.AddRange(c.Messages.Select(m => new ChatMessage(NewId(), m.From, m.Body, m.Date)));
                team.Channels.Add(channel);
            }
            store.Teams.Add(team);
        }
        foreach (var c in seed.Chats)
        {
            var chat = new Chat { Type = c.Members.Count == 2 && c.Topic == null ? "oneOnOne" : "group", Topic = c.Topic, Members = c.Members };
            chat.Messages.AddRange(c.Messages.Select(m => new ChatMessage(NewId(), m.From, m.Body, m.Date)));
            store.Chats.Add(chat);
        }
        return store;
    }

    private MimeMessage BuildMime(SeedMail m, string from, string to)
    {
        var mime = new MimeMessage { Subject = m.Subject ?? "" };
        mime.From.Add(Mailbox(from));
        foreach (var address in to.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            mime.To.Add(Mailbox(address));
        var body = new BodyBuilder { TextBody = m.Body };
        foreach (var a in m.Attachments)
            body.Attachments.Add(a.Name, Encoding.UTF8.GetBytes(a.Content), ContentType.Parse(a.Type));
        mime.Body = body.ToMessageBody();
        mime.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        return mime;
    }

    /// <summary>An address of a seeded user carries that user's name.</summary>
    public MailboxAddress Mailbox(string address)
    {
        var parsed = MailboxAddress.Parse(address);
        var user = FindUser(parsed.Address);
        return string.IsNullOrEmpty(parsed.Name) && user != null ? new MailboxAddress(user.Name, user.Address) : parsed;
    }

    private class Seed
    {
        public List<SeedUser> Users { get; init; } = [];
        public List<SeedTeam> Teams { get; init; } = [];
        public List<SeedChat> Chats { get; init; } = [];
    }

    private record SeedUser(string Provider, string Address, string Name, string? JobTitle, string? Department)
    {
        public List<string> Labels { get; init; } = [];
        public List<SeedMail> Mail { get; init; } = [];
        public List<SeedMail> Drafts { get; init; } = [];
        public List<SeedCalendar> Calendars { get; init; } = [];
    }

    private record SeedMail(string? From, string? To, string? Subject, string? Body, DateTimeOffset? Date, bool Unread)
    {
        public List<string> Labels { get; init; } = [];
        public List<SeedAttachment> Attachments { get; init; } = [];
    }

    private record SeedAttachment(string Name, string Type, string Content);

    private record SeedCalendar(string? Id, string? Summary, string? Description, bool Primary)
    {
        public List<SeedEvent> Events { get; init; } = [];
    }

    private record SeedEvent(string? Summary, string? Description, string? Location, DateTimeOffset Start, DateTimeOffset End, bool AllDay)
    {
        public List<string> Attendees { get; init; } = [];
    }

    private record SeedTeam(string Name, string? Description)
    {
        public List<string> Members { get; init; } = [];
        public List<SeedChannel> Channels { get; init; } = [];
    }

    private record SeedChannel(string Name, string? Description)
    {
        public List<SeedChatMessage> Messages { get; init; } = [];
    }

    private record SeedChat(string? Topic)
    {
        public List<string> Members { get; init; } = [];
        public List<SeedChatMessage> Messages { get; init; } = [];
    }

    private record SeedChatMessage(string From, string Body, DateTimeOffset Date);
}
