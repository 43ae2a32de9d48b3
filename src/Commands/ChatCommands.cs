/*
 * Builds the "chat" command tree for System.CommandLine, with subcommands for direct chats and for
 * spaces. Each subcommand handler first reads the global output mode and its own arguments, then
 * gets a chat service through CreateServiceAsync, calls exactly one service method and passes the
 * result to OutputFormatter. A new service is resolved inside each handler invocation, so no state
 * is shared between commands. Every handler catches any exception, prints its message as an error
 * and sets exit code 1.
 */
using System.CommandLine;
using CourierCli.Abstractions;
using CourierCli.Output;

namespace CourierCli.Commands;

/// <summary>
/// Provider-agnostic chat commands. Fails when the selected provider does not support chat.
/// </summary>
public static class ChatCommands
{
    public static Command Build()
    {
        var chatCmd = new Command("chat", "Chat and spaces operations");

        chatCmd.AddCommand(BuildList());
        chatCmd.AddCommand(BuildRead());
        chatCmd.AddCommand(BuildSend());
        chatCmd.AddCommand(BuildFind());
        chatCmd.AddCommand(BuildSpaces());
        chatCmd.AddCommand(BuildSpaceMessages());
        chatCmd.AddCommand(BuildPost());

        return chatCmd;
    }

    /// <summary>
    /// Takes the account from the global --account option, which is null when the flag is omitted,
    /// and asks AccountManager for that authenticated provider. A provider that returns no chat
    /// service is turned into a NotSupportedException. The calling handler's catch reports it like
    /// any other failure, with exit code 1.
    /// </summary>
    private static async Task<IChatService> CreateServiceAsync(
        System.CommandLine.Invocation.InvocationContext ctx, CancellationToken ct)
    {
        string? accountOpt = ctx.ParseResult.GetValueForOption(Program.AccountOption);
        var provider = await AccountManager.GetAuthenticatedProviderRequiredAsync(accountOpt, ct);
        var chat = provider.CreateChatService();
        if (chat == null)
            throw new NotSupportedException($"Provider '{provider.ProviderName}' does not support chat.");
        return chat;
    }

    private static Command BuildList()
    {
        var cmd = new Command("list", "List chats");

        // Defaults to 50 when -n/--count is omitted. The value goes to the service unchecked, so
        // zero or negative counts are left to the provider to handle.
        var countOpt = new Option<int>(["-n", "--count"], () => 50, "Max results");
        cmd.AddOption(countOpt);

        cmd.SetHandler(async (ctx) =>
        {
            // Parsed outside the try block, so an exception thrown by ParseMode is not caught by
            // the handler's catch below.
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            int count = ctx.ParseResult.GetValueForOption(countOpt);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                var chats = await service.ListChatsAsync(count);
                OutputFormatter.WriteList(chats, mode);
            }
            catch (Exception ex)
            {
                // WriteError receives only the message and not the mode, so errors look the same
                // in every output format.
                OutputFormatter.WriteError(ex.Message);
                // A nonzero exit code is the only failure signal for scripts, because the
                // exception itself is swallowed here.
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildRead()
    {
        var cmd = new Command("read", "Read messages in a chat");

        var idArg = new Argument<string>("id", "Chat ID");
        cmd.AddArgument(idArg);

        var countOpt = new Option<int>(["-n", "--count"], () => 50, "Max results");
        cmd.AddOption(countOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string chatId = ctx.ParseResult.GetValueForArgument(idArg);
            int count = ctx.ParseResult.GetValueForOption(countOpt);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                var messages = await service.GetChatMessagesAsync(chatId, count);
                OutputFormatter.WriteList(messages, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildSend()
    {
        var cmd = new Command("send", "Send a chat message");

        var idArg = new Argument<string>("chat-id", "Chat ID");
        // IsRequired makes the parser reject an invocation without --body before the handler runs.
        var bodyOpt = new Option<string>("--body", "Message body") { IsRequired = true };
        cmd.AddArgument(idArg);
        cmd.AddOption(bodyOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string chatId = ctx.ParseResult.GetValueForArgument(idArg);
            // The null-forgiving operator relies on bodyOpt being required; the parser stops the
            // command before this line if the option is absent.
            string body = ctx.ParseResult.GetValueForOption(bodyOpt)!;

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                string sentId = await service.SendChatMessageAsync(chatId, body);
                // Echoes the ID returned by the service, so the caller can tell which message was
                // created.
                OutputFormatter.WriteConfirmation($"Message sent (id: {sentId})", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildFind()
    {
        var cmd = new Command("find", "Find or create a 1:1 chat with a user");

        var userIdArg = new Argument<string>("user-id", "User ID");
        cmd.AddArgument(userIdArg);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string userId = ctx.ParseResult.GetValueForArgument(userIdArg);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // Prints the returned chat ID both when a chat already existed and when a new one
                // was made; the output does not say which happened.
                string chatId = await service.FindOrCreateChatAsync(userId);
                OutputFormatter.WriteConfirmation($"Chat ID: {chatId}", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildSpaces()
    {
        var cmd = new Command("spaces", "List spaces (teams/channels)");

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // Takes no count option, so the number of spaces listed depends entirely on the
                // service.
                var spaces = await service.ListSpacesAsync();
                OutputFormatter.WriteList(spaces, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildSpaceMessages()
    {
        var cmd = new Command("space-messages", "Read messages in a space");

        // Passed to the service as one unsplit string; any separation into its teamId/channelId
        // parts happens in the service.
        var idArg = new Argument<string>("space-id", "Space ID (teamId/channelId)");
        cmd.AddArgument(idArg);

        var countOpt = new Option<int>(["-n", "--count"], () => 50, "Max results");
        cmd.AddOption(countOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string spaceId = ctx.ParseResult.GetValueForArgument(idArg);
            int count = ctx.ParseResult.GetValueForOption(countOpt);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                var messages = await service.GetSpaceMessagesAsync(spaceId, count);
                OutputFormatter.WriteList(messages, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }

    private static Command BuildPost()
    {
        var cmd = new Command("post", "Post a message to a space");

        var idArg = new Argument<string>("space-id", "Space ID (teamId/channelId)");
        var bodyOpt = new Option<string>("--body", "Message body") { IsRequired = true };
        cmd.AddArgument(idArg);
        cmd.AddOption(bodyOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string spaceId = ctx.ParseResult.GetValueForArgument(idArg);
            // Non-null for the same reason as in send: bodyOpt is marked IsRequired.
            string body = ctx.ParseResult.GetValueForOption(bodyOpt)!;

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                string msgId = await service.PostSpaceMessageAsync(spaceId, body);
                OutputFormatter.WriteConfirmation($"Message posted (id: {msgId})", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }
}
