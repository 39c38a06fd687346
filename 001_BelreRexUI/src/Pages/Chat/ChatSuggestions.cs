/*
 * Shows up to three follow-up questions as buttons. Update sends the visible conversation to the
 * MiniTask model of the current definition and parses its reply into lines. Clear and each new
 * Update cancel the request still running, and clicking a suggestion hides the list and passes it
 * to OnSelected as a user message.
 */
using BelreRex.Factories;
using BelreRex.Services.Extensions;
using BelreRex.UI.Services.Implementation.Factories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Pages.Chat;

/// <summary>Up to three follow-up questions from the MiniTask model; clicking one sends it.</summary>
public class ChatSuggestions : ComponentBase
{
    private const string Prompt =
        "Suggest up to three short follow-up questions that the user could ask next. Output one question a line and nothing else.";

    [Inject] private ChatClientFactory ChatFactory { get; set; } = null!;
    [Inject] private ChatClientState ClientState { get; set; } = null!;

    [Parameter] public EventCallback<ChatMessage> OnSelected { get; set; }

    private List<string> suggestions = [];
    /// <summary>
    /// The source for the request in flight; Clear and the next Update cancel it.
    /// </summary>
    private CancellationTokenSource? cts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (suggestions.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-suggestions");
        foreach (var suggestion in suggestions)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-suggestion");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(suggestion)));
            builder.AddContent(5, suggestion);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public void Clear()
    {
        cts?.Cancel();
        suggestions = [];
        StateHasChanged();
    }

    /// <summary>Asks the MiniTask model for suggestions on the conversation; a failure shows none.</summary>
    public async void Update(IEnumerable<ChatMessage> messages)
    {
        cts?.Cancel();
        cts = new CancellationTokenSource();
        try
        {
            var options = ClientState.Config.MiniTaskModel;
            // Only user and assistant messages are sent, each as a "role: text" paragraph with its
            // think blocks removed.
            var conversation = string.Join("\n\n", messages.Where(m => m.Role == ChatRole.User || m.Role == ChatRole.Assistant)
                .Select(m => $"{m.Role}: {m.Text.RemoveThinkTags()}"));
            var response = await ChatFactory(options.ModelId).GetResponseAsync(
                [new ChatMessage(ChatRole.System, Prompt), new ChatMessage(ChatRole.User, conversation)], options, cts.Token);
            // For example, the reply "- What is X?\n* How?\n\n3. Why?" yields "What is X?", "How?"
            // and "3. Why?". Bullets and spaces are trimmed but numbers are not, blank lines are
            // dropped, and at most three lines are kept.
            suggestions = response.Text.RemoveThinkTags().Split('\n')
                .Select(line => line.Trim().TrimStart('-', '*', ' ')).Where(line => line != "").Take(3).ToList();
        }
        catch (Exception)
        {
            // Any exception, including one thrown for a cancelled request, leaves no suggestions.
            suggestions = [];
        }
        // As an async void method, Update can continue off the renderer's context after its await,
        // so the render goes through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    private async Task SelectAsync(string suggestion)
    {
        suggestions = [];
        await OnSelected.InvokeAsync(new ChatMessage(ChatRole.User, suggestion));
    }
}
