using System.Text.Json;
using BelreRex.UI.Config;
using BelreRex.UI.Pages.Chat;
using BelreRex.UI.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ollama.Stub;

namespace BelreRex.Tests;

/// <summary>
/// Each test gets the Ollama stand-in on a free loopback port and its own data root whose settings
/// point at it, with the services registered as the hosts register them.
/// </summary>
public abstract class ChatTestContext : BunitContext, IAsyncLifetime
{
    protected readonly WebApplication Ollama = OllamaStub.Build(["--urls", "http://127.0.0.1:0"]);
    protected readonly string Root = Directory.CreateTempSubdirectory("belrerex-").FullName;
    protected string Url;

    protected ChatTestContext()
    {
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Services.AddBelreRexConfig(Root).AddBelreRexChat();
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public async Task InitializeAsync()
    {
        await Ollama.StartAsync();
        Url = Ollama.Urls.Single();
        WriteSettings(Path.Combine(Root, "App_Data"), Url);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await Ollama.DisposeAsync();
        Directory.Delete(Root, true);
    }

    protected string Models => Path.Combine(Root, "App_Data", "Models");

    protected IAppHealthService Health => Services.GetRequiredService<IAppHealthService>();

    protected static void WriteSettings(string folder, string ollamaUrl, string libraryUrl = null)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "appsettings.BelreRex.json"),
            JsonSerializer.Serialize(new { ollamaUrl, libraryUrl = libraryUrl ?? ollamaUrl + "/library" }));
    }

    protected static void WriteDefinition(string folder, string id, string model, bool persistThoughts = false)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, id + ".json"), JsonSerializer.Serialize(new
        {
            id, name = id.ToUpperInvariant(), description = "About " + id, systemPrompt = "You are " + id,
            persistThoughtHistory = persistThoughts,
            modelOptions = new[] { new { key = "Assistant", options = new { modelId = model } }, new { key = "MiniTask", options = new { modelId = "qwen3:0.6b" } } }
        }));
    }

    /// <summary>The toasts of one kind, as "title: message".</summary>
    protected List<string> Toasts(string kind)
    {
        // A pull adds its toasts from the thread pool, so a read can meet a write and is tried again.
        while (true)
        {
            try
            {
                return JSInterop.Invocations.Where(i => i.Identifier == "GLOBAL.toastrInterop." + kind)
                    .Select(i => $"{i.Arguments[1]}: {i.Arguments[0]}").ToList();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>Waits for a toast that starts with "title: message"; a toast need not come with a render.</summary>
    protected void WaitForToast(string kind, string start) => Assert.True(
        SpinWait.SpinUntil(() => Toasts(kind).Any(t => t.StartsWith(start)), TimeSpan.FromSeconds(5)), $"no {kind} toast '{start}'");

    /// <summary>Renders the chat page after the start-up health check, as the hosts do, and waits until it has loaded.</summary>
    protected async Task<IRenderedComponent<Chat>> RenderChatAsync()
    {
        await Health.CheckOllamaAsync(Url);
        var chat = Render<Chat>();
        chat.WaitForAssertion(() => chat.Find(".description-text-1"));
        return chat;
    }

    /// <summary>Types and submits on the renderer's thread, so no render between them replaces the handlers.</summary>
    protected static void Send(IRenderedComponent<Chat> chat, string text) => chat.InvokeAsync(() =>
    {
        chat.Find(".chat-input textarea").Input(text);
        chat.Find(".chat-input").Submit();
    }).Wait();

    /// <summary>Waits for the replies and then for the suggestions, the last of what a reply starts.</summary>
    protected static void WaitForReplies(IRenderedComponent<Chat> chat, int count) => chat.WaitForAssertion(() =>
    {
        Assert.Equal(count, chat.FindAll(".assistant-text").Count);
        Assert.Equal(3, chat.FindAll(".btn-suggestion").Count);
    });
}
