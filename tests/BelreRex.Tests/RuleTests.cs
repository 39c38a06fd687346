/*
 * Exercises the rules and error paths that the chat features depend on: stripping think tags from
 * text and message lists, saving and reading back chat sessions, health change events, choosing a
 * model definition, importing from a library, and failing pulls. Each test gets its services,
 * Health, Ollama, Url and Root from ChatTestContext. Calling Ollama.StopAsync partway through a
 * test makes every later call in that test hit an unreachable server.
 */
using BelreRex.Factories;
using BelreRex.Services.Extensions;
using BelreRex.UI.Pages.Chat;
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Models.Chat;
using BelreRex.UI.Services.Implementation.Ollama;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace BelreRex.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests : ChatTestContext
{
    /// <summary>
    /// In the second case the think block is never closed, so everything from the opening tag
    /// onward is dropped. The surrounding whitespace is then trimmed, which leaves "Answer".
    /// </summary>
    [Theory]
    [InlineData("<think>plan</think>\n Answer ", "Answer")]
    [InlineData("Answer <think>cut off", "Answer")]
    [InlineData("A<think>x</think>B<think>y</think>C", "ABC")]
    public void ThinkTags_AreDroppedWithTheirContent(string text, string expected) =>
        Assert.Equal(expected, text.RemoveThinkTags());

    [Fact]
    public void ThinkMessages_LoseReasoningAndThinkBlocks_AndEmptiedOnesAreDropped()
    {
        // The last two assistant messages hold only reasoning or only a think block, so after
        // stripping they must be removed rather than kept as empty messages.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.User, "Question"),
            new(ChatRole.Assistant, [new TextReasoningContent("hidden"), new TextContent("<think>more</think>Shown")]),
            new(ChatRole.Assistant, [new TextReasoningContent("only thoughts")]),
            new(ChatRole.Assistant, "<think>only a block</think>")
        };

        messages.RemoveThinkMessages();

        Assert.Equal(["Question", "Shown"], messages.Select(m => m.Text));
        // The reasoning item must be removed from Contents, not just left out of Text, so only the
        // TextContent remains.
        Assert.IsType<TextContent>(Assert.Single(messages[1].Contents));
    }

    [Fact]
    public async Task Session_ContentsReadBackAsTheyWereSaved()
    {
        var chats = Services.GetRequiredService<IChatRepository>();
        var changes = 0;
        // Counts Changed events, because a single save must raise exactly one.
        chats.Changed += () => changes++;
        var session = new ChatSession
        {
            Messages =
            [
                new(ChatRole.Assistant, [new TextReasoningContent("why"), new FunctionCallContent("call1", "search", new Dictionary<string, object> { ["q"] = "x" })]),
                new(ChatRole.Tool, [new FunctionResultContent("call1", "found")])
            ]
        };

        await chats.SaveAsync(session);

        var read = Assert.Single(await chats.ListAsync());
        // A session saved without a title reads back with the title "New chat".
        Assert.Equal((session.Id, "New chat", 1), (read.Id, read.Title, changes));
        // Reasoning, function call and function result contents must keep their concrete types
        // after the save and read.
        Assert.Equal("why", Assert.IsType<TextReasoningContent>(read.Messages[0].Contents[0]).Text);
        Assert.Equal("search", Assert.IsType<FunctionCallContent>(read.Messages[0].Contents[1]).Name);
        Assert.Equal("found", Assert.IsType<FunctionResultContent>(read.Messages[1].Contents[0]).Result?.ToString());
    }

    [Fact]
    public async Task Health_RaisesChangedOnlyWhenTheLevelOrErrorChanges()
    {
        var levels = new List<HealthLevel>();
        Health.Changed += (_, snapshot) => levels.Add(snapshot[HealthDomain.Ollama].Level);
        Assert.Equal(HealthLevel.Unknown, Health.Get(HealthDomain.Ollama).Level);

        // Two checks in each state give only two events, Healthy and then Unhealthy after Ollama
        // stops. A repeated result with the same level raises nothing.
        await Health.CheckOllamaAsync(Url);
        await Health.CheckOllamaAsync(Url);
        await Ollama.StopAsync();
        await Health.CheckOllamaAsync(Url);
        await Health.CheckOllamaAsync(Url);

        Assert.Equal([HealthLevel.Healthy, HealthLevel.Unhealthy], levels);
    }

    [Fact]
    public async Task Definitions_AreChosenById_AndTheEmptyIdTakesTheFirst()
    {
        WriteDefinition(Models, "alpha", "llama3.2:latest");
        WriteDefinition(Models, "beta", "qwen3:0.6b");
        var state = Services.GetRequiredService<ChatClientState>();

        // An empty id selects the first definition, alpha.
        await state.ChangeModelAsync("");
        Assert.Equal(("alpha", "llama3.2:latest"), (state.Config.Id, state.OllamaClient.SelectedModel));
        await state.ChangeModelAsync("beta");
        Assert.Equal(("beta", "qwen3:0.6b"), (state.Config.Id, state.OllamaClient.SelectedModel));
        Assert.Equal(2, state.Configs.Count);
    }

    [Theory]
    [InlineData("/")]
    [InlineData("unreachable")]
    public async Task ImportService_GivesNoModelsForAPageWithoutThemOrAnUnreachableLibrary(string library)
    {
        // Both cases point the library at the Ollama root page, and only the unreachable case
        // stops the server first. Either way the import must return an empty list.
        if (library == "unreachable")
            await Ollama.StopAsync();
        WriteSettings(Path.Combine(Root, "App_Data"), Url, Url + "/");

        Assert.Empty(await Services.GetRequiredService<OllamaImportService>().GetModelsAsync());
    }

    [Fact]
    public async Task Pull_OfAnUnknownModelToastsAnError()
    {
        var chat = await RenderChatAsync();

        // Pulling a model that Ollama does not know must show an error toast starting with
        // "Ollama: " and no success toast naming that model.
        await chat.Instance.PullModelFromLink("nosuchmodel:1b");

        WaitForToast("error", "Ollama: ");
        Assert.DoesNotContain(Toasts("success"), t => t.Contains("nosuchmodel"));
    }
}
