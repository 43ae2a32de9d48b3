/*
 * Renders command results to stdout as text, indented JSON or JSON Lines, while status and error
 * messages go to stderr. The public write methods switch on OutputMode: text mode picks a
 * per-model formatter by each item's runtime type and falls back to indented JSON for types it
 * does not know. Grouped output pairs every item with an account name: text prints one headed
 * section per account, while both JSON forms merge an "account" property into each item's object.
 * The two serializer option sets share camelCase naming and null omission and differ only in
 * indentation. ParseMode turns a user-supplied string into the OutputMode the other methods take.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CourierCli.Models;

namespace CourierCli.Output;

public static class OutputFormatter
{
	/// <summary>
	/// Used for json mode and for the text-mode fallback, so a PersonInfo with a null Email has no
	/// "email" key at all.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	/// <summary>
	/// Single-line output is what lets each JSON Lines record occupy exactly one line.
	/// </summary>
	private static readonly JsonSerializerOptions JsonlOptions = new()
	{
		WriteIndented = false,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	// Writes to stderr so "2>/dev/null" suppresses status lines, but they stay visible interactively.
	public static void WriteStatus(string message)
		=> Console.Error.WriteLine(message);

	// Always stderr, always with an "Error: " prefix.
	public static void WriteError(string message)
		=> Console.Error.WriteLine($"Error: {message}");

	/// <summary>
	/// An OutputMode value matched by none of the cases writes nothing.
	/// </summary>
	public static void WriteSingle<T>(T item, OutputMode mode)
	{
		switch (mode)
		{
			case OutputMode.Text:
				WriteTextObject(item);
				break;
			case OutputMode.Json:
				Console.Out.WriteLine(JsonSerializer.Serialize(item, JsonOptions));
				break;
			case OutputMode.Jsonl:
				Console.Out.WriteLine(JsonSerializer.Serialize(item, JsonlOptions));
				break;
		}
	}

	/// <summary>
	/// An empty list prints "No results." in text, "[]" in json and nothing at all in jsonl.
	/// </summary>
	public static void WriteList<T>(IReadOnlyList<T> items, OutputMode mode)
	{
		switch (mode)
		{
			case OutputMode.Text:
				WriteTextList(items);
				break;
			case OutputMode.Json:
				Console.Out.WriteLine(JsonSerializer.Serialize(items, JsonOptions));
				break;
			case OutputMode.Jsonl:
				foreach (var item in items)
					Console.Out.WriteLine(JsonSerializer.Serialize(item, JsonlOptions));
				break;
		}
	}

	/// <summary>
	/// Items are written in the caller's order except in text mode, where they are regrouped by
	/// account.
	/// </summary>
	public static void WriteGroupedList<T>(IReadOnlyList<(string account, T item)> items, OutputMode mode)
	{
		switch (mode)
		{
			case OutputMode.Text:
				WriteGroupedText(items);
				break;
			case OutputMode.Json:
				WriteGroupedJson(items, JsonOptions);
				break;
			case OutputMode.Jsonl:
				WriteGroupedJsonl(items);
				break;
		}
	}

	public static void WriteConfirmation(string message, OutputMode mode)
	{
		// Json emits an indented {"status": ...} object, jsonl the same object on one line.
		if (mode == OutputMode.Text)
			Console.Out.WriteLine(message);
		else
			Console.Out.WriteLine(JsonSerializer.Serialize(new { status = message }, mode == OutputMode.Jsonl ? JsonlOptions : JsonOptions));
	}

	// Grouped text: section header + per-account item list.
	private static void WriteGroupedText<T>(IReadOnlyList<(string account, T item)> items)
	{
		// Prints one "No results." instead of an empty set of sections.
		if (items.Count == 0)
		{
			Console.Out.WriteLine("No results.");
			return;
		}

		var first = true;
		// GroupBy orders groups by each account's first appearance and matches keys
		// case-insensitively, so "Work" and "work" share one section headed by whichever spelling
		// came first, and a later item from that account joins that earlier section.
		foreach (var group in items.GroupBy(x => x.account, StringComparer.OrdinalIgnoreCase))
		{
			// The blank line goes between sections only, never before the first.
			if (!first)
				Console.Out.WriteLine();
			first = false;

			Console.Out.WriteLine($"── {group.Key} ──");
			// Each section reuses the flat list formatter, so numbering restarts at [1] for every
			// account.
			WriteTextList(group.Select(x => x.item).ToList());
		}
	}

	// Grouped JSON: flat array of objects; each item wraps with an "account" field.
	// If the item serializes to a JSON object, the account field is prepended as a sibling
	// so the resulting shape is {account, ...itemFields}. Otherwise it is wrapped as {account, value}.
	private static void WriteGroupedJson<T>(IReadOnlyList<(string account, T item)> items, JsonSerializerOptions options)
	{
		var arr = new JsonArray();
		foreach (var (account, item) in items)
		{
			// A null item yields a null node and therefore takes the non-object branch.
			var itemNode = JsonSerializer.SerializeToNode(item, options);
			if (itemNode is JsonObject obj)
			{
				var wrapper = new JsonObject { ["account"] = account };
				// A JsonNode can have only one parent, so each value is deep-cloned before it is
				// attached to the wrapper; an item property that serializes as "account" replaces
				// the account value set above.
				foreach (var kvp in obj)
					wrapper[kvp.Key] = kvp.Value?.DeepClone();
				arr.Add(wrapper);
			}
			else
			{
				// Strings, numbers, arrays and nulls cannot take extra properties, so they are
				// nested under "value".
				arr.Add(new JsonObject { ["account"] = account, ["value"] = itemNode?.DeepClone() });
			}
		}
		// Passing the same options keeps the array's indentation consistent with json mode.
		Console.Out.WriteLine(arr.ToJsonString(options));
	}

	// Grouped JSONL: one JSON object per line, each with an "account" field.
	private static void WriteGroupedJsonl<T>(IReadOnlyList<(string account, T item)> items)
	{
		foreach (var (account, item) in items)
		{
			// Same merge rules as the json path, but every wrapper is written on its own line as
			// soon as it is built.
			var itemNode = JsonSerializer.SerializeToNode(item, JsonlOptions);
			if (itemNode is JsonObject obj)
			{
				var wrapper = new JsonObject { ["account"] = account };
				foreach (var kvp in obj)
					wrapper[kvp.Key] = kvp.Value?.DeepClone();
				Console.Out.WriteLine(wrapper.ToJsonString(JsonlOptions));
			}
			else
			{
				var wrapper = new JsonObject { ["account"] = account, ["value"] = itemNode?.DeepClone() };
				Console.Out.WriteLine(wrapper.ToJsonString(JsonlOptions));
			}
		}
	}

	// Dispatch to service-specific text formatters for known model types.
	private static void WriteTextObject<T>(T item)
	{
		// Cases are tested from top to bottom and the first matching type wins.
		switch (item)
		{
			case EmailDetail email:
				WriteEmailDetail(email);
				break;
			case EmailSummary email:
				WriteEmailSummary(email);
				break;
			case EventSummary evt:
				WriteEventSummary(evt);
				break;
			case CalendarInfo cal:
				WriteCalendarInfo(cal);
				break;
			case LabelInfo label:
				// Id and Name are left-aligned in 30-character columns; a longer value is not
				// truncated and pushes the following column right.
				Console.Out.WriteLine($"{label.Id,-30} {label.Name,-30} {label.Type}");
				break;
			case DraftSummary draft:
				WriteDraftSummary(draft);
				break;
			case ChatSummary chat:
				WriteChatSummary(chat);
				break;
			case ChatMessageSummary msg:
				WriteChatMessageSummary(msg);
				break;
			case PersonInfo person:
				WritePersonInfo(person);
				break;
			case SpaceInfo space:
				WriteSpaceInfo(space);
				break;
			default:
				Console.Out.WriteLine(JsonSerializer.Serialize(item, JsonOptions));
				break;
		}
	}

	/// <summary>
	/// Shared by WriteList and each grouped-text section.
	/// </summary>
	private static void WriteTextList<T>(IReadOnlyList<T> items)
	{
		if (items.Count == 0)
		{
			Console.Out.WriteLine("No results.");
			return;
		}

		for (var i = 0; i < items.Count; i++)
		{
			switch (items[i])
			{
				// Only summary, event, chat and message entries receive a position number;
				// EmailDetail has no case here and reaches WriteTextObject through the default
				// branch.
				case EmailSummary email:
					WriteEmailSummary(email, i + 1);
					break;
				case EventSummary evt:
					WriteEventSummary(evt, i + 1);
					break;
				case CalendarInfo cal:
					WriteCalendarInfo(cal);
					break;
				case LabelInfo label:
					Console.Out.WriteLine($"{label.Id,-30} {label.Name,-30} {label.Type}");
					break;
				case DraftSummary draft:
					WriteDraftSummary(draft);
					break;
				case ChatSummary chat:
					WriteChatSummary(chat, i + 1);
					break;
				case ChatMessageSummary msg:
					WriteChatMessageSummary(msg, i + 1);
					break;
				case PersonInfo person:
					WritePersonInfo(person);
					break;
				case SpaceInfo space:
					WriteSpaceInfo(space);
					break;
				default:
					WriteTextObject(items[i]);
					break;
			}

			// Entries are separated by a blank line, with none after the last.
			if (i < items.Count - 1)
				Console.Out.WriteLine();
		}
	}

	/// <summary>
	/// With the default index 0 the "[n] " prefix is omitted, which is how single items print;
	/// index 3 gives "[3] id:…".
	/// </summary>
	private static void WriteEmailSummary(EmailSummary email, int index = 0)
	{
		var prefix = index > 0 ? $"[{index}] " : "";
		Console.Out.WriteLine($"{prefix}id:{email.Id}");
		Console.Out.WriteLine($"    From: {email.From}");
		Console.Out.WriteLine($"    Subject: {email.Subject}");
		// The timestamp is converted to the machine's local time zone before formatting.
		Console.Out.WriteLine($"    Date: {email.Date.LocalDateTime:yyyy-MM-dd HH:mm}");
		Console.Out.WriteLine($"    Snippet: {email.Snippet}");
	}

	private static void WriteEmailDetail(EmailDetail email)
	{
		Console.Out.WriteLine($"ID: {email.Id}");
		Console.Out.WriteLine($"Thread: {email.ThreadId}");
		Console.Out.WriteLine($"From: {email.From}");
		Console.Out.WriteLine($"To: {email.To}");
		if (!string.IsNullOrEmpty(email.Cc))
			Console.Out.WriteLine($"Cc: {email.Cc}");
		if (!string.IsNullOrEmpty(email.Bcc))
			Console.Out.WriteLine($"Bcc: {email.Bcc}");
		Console.Out.WriteLine($"Subject: {email.Subject}");
		Console.Out.WriteLine($"Date: {email.Date.LocalDateTime:yyyy-MM-dd HH:mm}");
		Console.Out.WriteLine($"Labels: {string.Join(", ", email.LabelIds)}");

		if (email.Attachments.Count > 0)
		{
			Console.Out.WriteLine("Attachments:");
			foreach (var att in email.Attachments)
				Console.Out.WriteLine($"  - {att.Filename} ({att.MimeType}, {FormatSize(att.Size)}) id:{att.AttachmentId}");
		}

		Console.Out.WriteLine("---");
		// The text body wins; the HTML body is used only when the text body is null, so an empty
		// text body prints an empty line.
		Console.Out.WriteLine(email.TextBody ?? email.HtmlBody ?? "(no body)");
	}

	private static void WriteEventSummary(EventSummary evt, int index = 0)
	{
		var prefix = index > 0 ? $"[{index}] " : "";
		Console.Out.WriteLine($"{prefix}id:{evt.Id}");
		Console.Out.WriteLine($"    Summary: {evt.Summary}");
		// All-day events print StartDate as-is and show no end.
		if (evt.AllDay)
		{
			Console.Out.WriteLine($"    When: {evt.StartDate} (all day)");
		}
		else
		{
			// Only the start carries a date; the end shows HH:mm alone, and a missing Start or End
			// leaves its side of the dash blank.
			var start = evt.Start?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "";
			var end = evt.End?.LocalDateTime.ToString("HH:mm") ?? "";
			Console.Out.WriteLine($"    When: {start} - {end}");
		}
		if (!string.IsNullOrEmpty(evt.Location))
			Console.Out.WriteLine($"    Location: {evt.Location}");
		if (evt.Attendees.Count > 0)
			Console.Out.WriteLine($"    Attendees: {string.Join(", ", evt.Attendees)}");
	}

	private static void WriteChatSummary(ChatSummary chat, int index = 0)
	{
		var prefix = index > 0 ? $"[{index}] " : "";
		Console.Out.WriteLine($"{prefix}id:{chat.Id}");
		Console.Out.WriteLine($"    Type: {chat.ChatType}");
		Console.Out.WriteLine($"    Topic: {chat.Topic}");
		if (chat.Members.Count > 0)
			Console.Out.WriteLine($"    Members: {string.Join(", ", chat.Members)}");
		// Only null is skipped here, so an empty preview still prints "Last: ".
		if (chat.LastMessagePreview is not null)
			Console.Out.WriteLine($"    Last: {chat.LastMessagePreview}");
		if (chat.LastUpdated.HasValue)
			Console.Out.WriteLine($"    Updated: {chat.LastUpdated.Value.LocalDateTime:yyyy-MM-dd HH:mm}");
	}

	private static void WriteChatMessageSummary(ChatMessageSummary msg, int index = 0)
	{
		var prefix = index > 0 ? $"[{index}] " : "";
		// When Created is missing the time is empty and the line begins with the two separator
		// spaces.
		var time = msg.Created?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "";
		Console.Out.WriteLine($"{prefix}{time}  {msg.From}");
		Console.Out.WriteLine($"    {msg.Body}");
	}

	private static void WriteCalendarInfo(CalendarInfo cal)
	{
		// The primary calendar gets a " (primary)" suffix after its name.
		var tag = cal.Primary ? " (primary)" : "";
		Console.Out.WriteLine($"id:{cal.Id}");
		Console.Out.WriteLine($"    {cal.Summary}{tag}");
	}

	private static void WritePersonInfo(PersonInfo person)
	{
		Console.Out.WriteLine($"id:{person.Id}");
		Console.Out.WriteLine($"    {person.DisplayName}");
		if (!string.IsNullOrEmpty(person.Email))
			Console.Out.WriteLine($"    Email: {person.Email}");
		if (!string.IsNullOrEmpty(person.JobTitle))
			Console.Out.WriteLine($"    Title: {person.JobTitle}");
		if (!string.IsNullOrEmpty(person.Department))
			Console.Out.WriteLine($"    Dept: {person.Department}");
	}

	private static void WriteSpaceInfo(SpaceInfo space)
	{
		Console.Out.WriteLine($"id:{space.Id}");
		// The group line is printed above the display name, and empty optional fields are skipped.
		if (!string.IsNullOrEmpty(space.GroupName))
			Console.Out.WriteLine($"    Group: {space.GroupName}");
		Console.Out.WriteLine($"    {space.DisplayName}");
		if (!string.IsNullOrEmpty(space.Description))
			Console.Out.WriteLine($"    {space.Description}");
		if (!string.IsNullOrEmpty(space.MembershipType))
			Console.Out.WriteLine($"    Type: {space.MembershipType}");
	}

	private static void WriteDraftSummary(DraftSummary draft)
	{
		Console.Out.WriteLine($"Draft: {draft.DraftId}  Message: {draft.MessageId}");
		Console.Out.WriteLine($"    To: {draft.To}");
		Console.Out.WriteLine($"    Subject: {draft.Subject}");
		Console.Out.WriteLine($"    Snippet: {draft.Snippet}");
	}

	private static string FormatSize(long bytes)
	{
		// For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB";
		// anything from 1 MiB upward stays in MB, and F1 follows the current culture's decimal
		// separator.
		if (bytes < 1024) return $"{bytes} B";
		if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
		return $"{bytes / (1024.0 * 1024):F1} MB";
	}

	/// <summary>
	/// Matching is case-insensitive, so "JSON" works; null or empty selects text, and any other
	/// value throws with the user's original spelling in the message.
	/// </summary>
	public static OutputMode ParseMode(string? mode) => mode?.ToLowerInvariant() switch
	{
		"text" or "" or null => OutputMode.Text,
		"json" => OutputMode.Json,
		"jsonl" => OutputMode.Jsonl,
		_ => throw new ArgumentException($"Unknown output mode: '{mode}'. Use text, json, or jsonl.")
	};
}
