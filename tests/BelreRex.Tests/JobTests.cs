/*
 * Runs each job of the app from start to finish. Most tests render the Chat page with bUnit
 * against the stub server that ChatTestContext starts, act through the markup or component
 * instances, then check the markup, the toasts recorded by JS interop, the chats saved through
 * IChatRepository, or the JSON files under the test's temporary root. The stub echoes the last
 * user message with the model name and the number of messages read, so a reply shows what history
 * reached the server. Catalogue models marked as thinking put a think block first.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BelreRex.App;
using BelreRex.Factories;
using BelreRex.UI;
using BelreRex.UI.Config;
using BelreRex.UI.Pages.Chat;
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Config;
using BelreRex.UI.Services.Implementation.Models.Chat;
using BelreRex.UI.Services.Options;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BelreRex.Tests;

/// <summary>One test for each job that the app does.</summary>
public class JobTests : ChatTestContext
{
    /// <summary>
    /// Resolved from the test's own container, so it reads the same data root that the page writes
    /// to.
    /// </summary>
    private IChatRepository Chats => Services.GetRequiredService<IChatRepository>();

    /// <summary>The saved chats, read off the renderer's and the test's threads.</summary>
    private List<ChatSession> Saved() => Task.Run(Chats.ListAsync).Result;

    [Fact]
    public void Start_TheAppHostsTheRouterThatShowsTheChatPage()
    {
        // LocalApplicationData follows XDG_DATA_HOME here; the app's settings there name the stand-in.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // CreateMauiApp joins BelreRex onto LocalApplicationData, so the settings file has to sit
        // under Root/BelreRex/App_Data for the config store to find it.
        WriteSettings(Path.Combine(Root, "BelreRex", "App_Data"), Url);
        var app = MauiProgram.CreateMauiApp();
        Assert.Equal(Url, app.Services.GetRequiredService<IAppConfigStore>().Current.OllamaUrl);

        // The BlazorWebView type here only holds HostPage and RootComponents, so the test checks
        // those values and then renders Routes directly with bUnit.
        var view = (BlazorWebView)new MainPage().Content;
        Assert.Equal("wwwroot/index.html", view.HostPage);
        var root = Assert.Single(view.RootComponents);
        Assert.Equal(("#app", typeof(Routes)), (root.Selector, root.ComponentType));

        // Finding the chat textarea shows that the router has reached the chat page.
        var routes = Render<Routes>();
        routes.WaitForAssertion(() => routes.Find(".chat-input textarea"));
    }

    [Fact]
    public async Task Config_ResolvesThePathsAndSavesTheSettings()
    {
        var options = Services.GetRequiredService<ConfigStorageOptions>();
        // AddBelreRexConfig(Root) puts the settings file at
        // Root/App_Data/appsettings.BelreRex.json, which is where WriteSettings wrote it.
        Assert.Equal((Root, Path.Combine(Root, "App_Data", "appsettings.BelreRex.json")), (options.DefaultDataRoot, options.ConfigFilePath));
        var store = Services.GetRequiredService<IAppConfigStore>();
        // The written settings name only the two URLs, so ModelsFolder comes out as
        // App_Data/Models under the root.
        Assert.Equal((Url, Models), (store.Current.OllamaUrl, store.Current.ModelsFolder));

        await store.SaveAsync(store.Current with { LibraryUrl = Url + "/other" });
        // A new AppConfigStore over the same options reads the file again, which shows that
        // SaveAsync wrote the change to disk.
        Assert.Equal(Url + "/other", new AppConfigStore(options).Current.LibraryUrl);

        // The folder of a custom settings path is created at registration, before any provider is
        // built.
        new ServiceCollection().AddBelreRexConfig(Root, Path.Combine(Root, "custom", "settings.json"));
        Assert.True(Directory.Exists(Path.Combine(Root, "custom")));
        // A bare file name is kept as given and is not resolved under the root.
        var bare = new ServiceCollection().AddBelreRexConfig(Root, "settings.json").BuildServiceProvider();
        Assert.Equal("settings.json", bare.GetRequiredService<ConfigStorageOptions>().ConfigFilePath);
    }

    [Fact]
    public async Task Health_ToastsTheConnectionAtStartAndALaterChange()
    {
        var chat = await RenderChatAsync();
        WaitForToast("success", $"Ollama: Connected to Ollama ({Url})");

        // With the server stopped, the next probe throws, so the level turns unhealthy, Changed
        // fires, and the error toast carries the exception message after the URL.
        await Ollama.StopAsync();
        await Health.CheckOllamaAsync(Url);
        WaitForToast("error", "Ollama: Ollama not reachable at " + Url);
    }

    [Fact]
    public async Task Send_ShowsTheReplyWithItsInfo_AndNothingWhenEmptyOrUnhealthy()
    {
        var chat = await RenderChatAsync();
        // Input that is only whitespace adds no user message.
        Send(chat, "  ");
        Assert.Empty(chat.FindAll(".user-message"));

        // The stub's reply begins with the prompt, so the assistant text starts with it.
        Send(chat, "Hello stand-in");
        WaitForReplies(chat, 1);
        Assert.StartsWith("Hello stand-in", chat.Find(".assistant-text").TextContent);
        var info = chat.Find(".completion-info").TextContent;
        // The default definition names llama3.2 without a tag, and the stub appends :latest to
        // untagged names.
        Assert.Contains("Model: llama3.2:latest", info);
        Assert.Matches(@"Tokens: \d+ in, \d+ out, \d+ total", info);
        Assert.Contains("Total: ", info);

        // A request that fails while Ollama still counts as healthy shows its error and ends the loading.
        await Ollama.StopAsync();
        Send(chat, "Anyone there?");
        WaitForToast("error", "Chat: ");
        chat.WaitForAssertion(() => Assert.Empty(chat.FindAll(".loading-spinner")));

        // With health now unhealthy, a send gives a second Chat error toast but adds no user
        // message, so the count stays at the two sent before.
        await Health.CheckOllamaAsync(Url);
        Send(chat, "Still there?");
        chat.WaitForAssertion(() => Assert.Equal(2, Toasts("error").Count(t => t.StartsWith("Chat: "))));
        Assert.Equal(2, chat.FindAll(".user-message").Count);
    }

    [Fact]
    public async Task Title_TheMiniTaskModelNamesTheSavedChatWithoutThinkTags()
    {
        var chat = await RenderChatAsync();
        Send(chat, "Name this chat");
        chat.WaitForAssertion(() =>
        {
            // qwen3:0.6b, the MiniTask model, is a thinking model in the catalogue, so its reply
            // begins with a think block. The title therefore shows that the block is stripped
            // before naming.
            var title = Saved().Single().Title;
            Assert.StartsWith("Name this chat\n\n(qwen3:0.6b echoed", title);
            Assert.DoesNotContain("think", title);
        });
    }

    [Fact]
    public async Task Suggestions_UpToThreeShowAfterAReply_AndClickingOneSendsIt()
    {
        var chat = await RenderChatAsync();
        Send(chat, "First question");
        WaitForReplies(chat, 1);

        // A suggestion's text becomes the next user message, so the second user message must equal
        // it.
        var suggestion = chat.Find(".btn-suggestion").TextContent;
        chat.Find(".btn-suggestion").Click();
        WaitForReplies(chat, 2);
        Assert.Equal(suggestion, chat.FindAll(".user-message")[1].TextContent);
    }

    [Fact]
    public async Task NewChat_RestartsWithTheSystemPromptOnly()
    {
        var chat = await RenderChatAsync();
        Send(chat, "Before");
        WaitForReplies(chat, 1);

        chat.Find(".btn-new-chat").Click();
        chat.WaitForAssertion(() => chat.Find(".description-text-1"));
        Send(chat, "After");
        // Two messages means the system prompt plus "After": the exchange before the new chat was
        // not sent.
        chat.WaitForAssertion(() => Assert.Contains("having read 2 messages", chat.Find(".assistant-text").TextContent));
    }

    [Fact]
    public async Task History_ListsTheSavedChatsNewestFirst_AndChoosingOneShowsIt()
    {
        var chat = await RenderChatAsync();
        foreach (var text in new[] { "Older chat", "Newer chat" })
        {
            // Each round starts a new chat first, so the two texts land in separate saved
            // sessions.
            chat.Find(".btn-new-chat").Click();
            Send(chat, text);
            WaitForReplies(chat, 1);
        }

        chat.WaitForAssertion(() => Assert.Equal(2, chat.FindAll(".chat-history li").Count));
        // The first list item is the later chat, which shows the newest-first order.
        Assert.StartsWith("Newer chat", chat.Find(".chat-history li").TextContent);
        await chat.InvokeAsync(() => chat.FindAll(".chat-history li")[1].Click());
        // Choosing the second item loads the older chat's messages into the page.
        chat.WaitForAssertion(() => Assert.Equal("Older chat", chat.Find(".user-message").TextContent));
    }

    [Fact]
    public async Task ModelDropdown_ListsInstalledModels_MarksRunning_SelectsAndCloses()
    {
        var chat = await RenderChatAsync();
        chat.WaitForAssertion(() => Assert.Equal(["llama3.2:latest 2.02 GB", "qwen3:0.6b 522.65 MB"], chat.FindAll(".model-dropdown-item")
            .Select(i => i.QuerySelector(".chat-model-name").TextContent + " " + i.QuerySelector(".chat-model-description").TextContent)));
        // No model runs before the first chat, because /api/ps lists only the models that a chat
        // has touched.
        Assert.Empty(chat.FindAll(".model-dropdown-item.running"));

        // The assistant model answers the message and the MiniTask model names the chat.
        Send(chat, "Warm up");
        WaitForReplies(chat, 1);
        // RefreshModelsAsync reads /api/ps again, where both models now appear after the reply and
        // the titling used them.
        await chat.InvokeAsync(() => chat.FindComponent<ChatHeader>().Instance.RefreshModelsAsync());
        await chat.Find("#current-model").ClickAsync(new());
        Assert.NotEmpty(chat.FindAll(".model-dropdown.show"));
        Assert.Equal(2, chat.FindAll(".model-dropdown-item.running").Count);

        // The second item is qwen3:0.6b, and choosing it changes the assistant model held in
        // ChatClientState.
        await chat.FindAll(".model-dropdown-item")[1].ClickAsync(new());
        Assert.Equal("qwen3:0.6b", Services.GetRequiredService<ChatClientState>().Config.AssistantModel.ModelId);

        var dropdown = chat.FindComponent<ModelDropdown>();
        // HandleOutsideClick is called as the page script would call it through the registered
        // reference, and it hides the menu.
        await dropdown.InvokeAsync(() => dropdown.Instance.HandleOutsideClick("current-model"));
        Assert.NotEmpty(chat.FindAll(".model-dropdown.hidden"));

        await chat.Find("#import-new-ollama-btn").ClickAsync(new());
        Assert.NotEmpty(chat.FindAll("#ollama-import-modal.show"));

        // The reference that the page script holds is released with the dropdown.
        var reference = (DotNetObjectReference<ModelDropdown>)JSInterop.Invocations["GLOBAL.SetDotnetReference"].Single().Arguments[1];
        await DisposeComponentsAsync();
        Assert.Throws<ObjectDisposedException>(() => reference.Value);
    }

    [Fact]
    public async Task Download_TheModalListsTheLibrary_AndAVersionLinkPullsIt()
    {
        var chat = await RenderChatAsync();
        var modal = chat.FindComponent<OllamaImportModal>();
        // The modal keeps the order of the links on the stub's /library page, which follows the
        // catalogue.
        modal.WaitForAssertion(() => Assert.Equal(["llama3.2", "qwen3", "gemma3"], modal.FindAll(".model-title b").Select(b => b.TextContent)));
        // Clicking the third title expands gemma3 to show its description and one data-model link
        // per tag.
        await modal.FindAll(".model-title")[2].ClickAsync(new());
        Assert.Equal("A compact model with a long context window.", modal.Find(".model-desc").TextContent);
        Assert.Equal(["gemma3:1b", "gemma3:latest"], modal.FindAll("[data-model]").Select(a => a.GetAttribute("data-model")));

        // The stub streams four progress lines, then success, and then lists the model as
        // installed, so the dropdown shows it after the refresh.
        await chat.Instance.PullModelFromLink("gemma3:1b");
        WaitForToast("success", "Ollama: Download complete: gemma3:1b");
        chat.WaitForAssertion(() => Assert.Contains("gemma3:1b", chat.Find(".model-dropdown").TextContent));
        // A second pull of an installed model gives an already-installed toast.
        await chat.Instance.PullModelFromLink("gemma3:1b");
        WaitForToast("success", "Ollama: gemma3:1b already installed");

        // A modal rendered on its own lists the same three models.
        var page = Render<OllamaImportModal>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".model-title").Count));
    }

    [Fact]
    public async Task OptionsSidebar_ApplySavesTheDefinitionAndRestartsTheChatWithIt()
    {
        var chat = await RenderChatAsync();
        Send(chat, "Before");
        WaitForReplies(chat, 1);

        await chat.Find(".btn-options").ClickAsync(new());
        // The textarea holds the system prompt, the checkbox PersistThoughtHistory and the number
        // field the temperature, as the saved JSON below confirms.
        chat.Find(".options-sidebar textarea").Change("You are terse.");
        chat.Find(".options-sidebar input[type=checkbox]").Change(true);
        chat.Find(".options-sidebar input[type=number]").Change("0.3");
        chat.Find(".options-sidebar .btn-primary").Click();
        // Applying restarts the chat, so the earlier user message disappears from the page.
        chat.WaitForAssertion(() => Assert.Empty(chat.FindAll(".user-message")));

        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Models, "default.json")));
        Assert.Equal("You are terse.", (string)saved["systemPrompt"]);
        Assert.True((bool)saved["persistThoughtHistory"]);
        // modelOptions[0] is the Assistant entry, whose ChatOptions holds the temperature.
        Assert.Equal(0.3f, (float)saved["modelOptions"][0]["options"]["temperature"]);

        Send(chat, "After");
        chat.WaitForAssertion(() =>
        {
            var saved = Saved();
            // saved[0] is the newer chat, so the list is newest first, and its Messages[0] is the
            // new system prompt.
            Assert.Equal("You are terse.", saved[0].Messages[0].Text);
            // The chat before the change is kept as it was saved.
            Assert.Equal(["After", "Before"], saved.Select(c => c.Messages[1].Text));
        });
    }

    [Fact]
    public async Task AdvancedSettings_SaveStoresThemAndReloadsTheAssistant()
    {
        var chat = await RenderChatAsync();
        var folder = Path.Combine(Root, "Other");
        WriteDefinition(folder, "coder", "qwen3:0.6b");
        // Swapping the host for localhost reaches the same server with a different URL text, so
        // the saved value is clearly the new one.
        var url = Url.Replace("127.0.0.1", "localhost");

        await chat.InvokeAsync(() => chat.FindComponent<GlobalSettingsModal>().Instance.Open());
        Assert.NotEmpty(chat.FindAll("#global-settings-modal.show"));
        chat.FindAll("#global-settings-modal input")[0].Change(url);
        // The first input is the Ollama URL and the second the models folder, as the saved
        // settings below confirm.
        chat.FindAll("#global-settings-modal input")[1].Change(folder);
        chat.Find("#global-settings-modal .btn-primary").Click();

        // Saving reloads the assistant from the new folder, and the coder definition written there
        // is the one shown.
        chat.WaitForAssertion(() => Assert.Equal("About coder", chat.Find(".description-text-1").TextContent));
        // The health check runs again with the new URL, and its healthy status records that URL
        // under ServerUrl.
        Assert.Equal(url, Health.Get(HealthDomain.Ollama).Meta["ServerUrl"]);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "App_Data", "appsettings.BelreRex.json")));
        Assert.Equal((url, folder), ((string)saved["ollamaUrl"], (string)saved["modelsFolder"]));
    }

    [Fact]
    public async Task Definitions_EachFileIsListed_AndChoosingOneSwitches()
    {
        var chat = await RenderChatAsync();
        // The models folder started empty, so default.json was written while the page loaded.
        Assert.True(File.Exists(Path.Combine(Models, "default.json")));
        WriteDefinition(Models, "writer", "qwen3:0.6b");

        chat.Find(".assistant-select").Change("writer");
        chat.WaitForAssertion(() =>
        {
            Assert.Equal("About writer", chat.Find(".description-text-1").TextContent);
            // Option labels come from each definition's name field; WriteDefinition upper-cases
            // the id, which gives WRITER.
            Assert.Equal(["General Assistant", "WRITER"], chat.FindAll(".assistant-select option").Select(o => o.TextContent));
        });
    }

    [Fact]
    public void Loading_TheIngestingSpinnerShowsUntilTheDefinitionHasLoaded()
    {
        // A server that takes the connection and never answers keeps the health check, and so the load, waiting.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        silent.Start();
        // The settings are rewritten before anything resolves the config store, so the page's
        // health check goes to the silent listener.
        WriteSettings(Path.Combine(Root, "App_Data"), $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");

        var chat = Render<Chat>();
        // Just after the first render the definition has not loaded, so the ingesting text shows.
        Assert.Contains("Ingesting Data...", chat.Markup);
        // The ten-second wait outlasts the three-second probe timeout in AppHealthService. After
        // that timeout the check fails and the load goes on.
        chat.WaitForAssertion(() => chat.Find(".description-text-1"), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("Ingesting Data...", chat.Markup);
        silent.Stop();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ThoughtHistory_IsRemovedFromTheHistorySentUnlessPersisted(bool persist)
    {
        // qwen3:0.6b is a thinking model in the catalogue, so each reply from this definition
        // opens with a think block.
        WriteDefinition(Models, "thinker", "qwen3:0.6b", persist);
        var chat = await RenderChatAsync();
        Send(chat, "First");
        WaitForReplies(chat, 1);
        // "The user wrote 1 words" is the stub's count for the one-word prompt First.
        Assert.Contains("The user wrote 1 words", chat.Find(".think").TextContent);

        Send(chat, "Second");
        WaitForReplies(chat, 2);
        // The five messages are the system prompt, First, its reply, Second and its reply.
        chat.WaitForAssertion(() => Assert.Equal(5, Saved()[0].Messages.Count));
        // Messages[2] is the first reply, which keeps its think block in the saved chat only when
        // the definition persists thoughts.
        Assert.Equal(persist, Saved()[0].Messages[2].Text.Contains("<think>"));
    }
}
