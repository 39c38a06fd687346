/*
 * Renders a chat transcript as a hand-built render tree. Each message becomes a keyed
 * ChatMessageItem. After the messages comes either the in-progress message with a spinner or, when
 * nothing visible exists, the caller's empty-state content. A "Thinking" spinner driven by
 * IsLoading and a completion-info panel for ChatResponse end the layout, and a script module is
 * imported after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.AI;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace BelreRex.UI.Pages.Chat;

public class ChatMessageList : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter]
    public ChatResponse? ChatResponse { get; set; }

    [Parameter] public required IEnumerable<ChatMessage> Messages { get; set; }
    [Parameter] public ChatMessage? InProgressMessage { get; set; }
    [Parameter] public bool IsLoading { get; set; } = false;
    [Parameter] public RenderFragment? NoMessagesContent { get; set; }

    /// <summary>
    /// Only user and assistant messages with non-empty text count, so a list holding nothing but
    /// system or tool messages, or empty texts, still shows the empty-state content.
    /// </summary>
    private bool IsEmpty => !Messages.Any(m => (m.Role == ChatRole.User || m.Role == ChatRole.Assistant) && !string.IsNullOrEmpty(m.Text));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-list-container");
        builder.AddAttribute(2, "b-euvf5fo10c");

        builder.OpenElement(3, "chat-messages");
        builder.AddAttribute(4, "class", "page-width message-list");
        builder.AddAttribute(5, "in-progress", InProgressMessage is not null);
        builder.AddAttribute(6, "b-euvf5fo10c");

        foreach (var message in Messages)
        {
            builder.OpenComponent<ChatMessageItem>(7);
            builder.AddComponentParameter(8, "Message", message);
            // Keying by the message instance lets Blazor keep each existing item component when
            // messages are added, instead of matching items by position.
            builder.SetKey(message);
            builder.CloseComponent();
        }

        // The in-progress branch comes first, so the empty-state content is never shown while a
        // message is streaming, even if Messages is empty.
        if (InProgressMessage is not null)
        {
            builder.OpenComponent<ChatMessageItem>(9);
            builder.AddComponentParameter(10, "Message", InProgressMessage);
            builder.AddComponentParameter(11, "InProgress", true);
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n            ");
            builder.OpenComponent<BelreRex.UI.Shared.LoadingSpinner>(13);
            builder.CloseComponent();
        }
        else if (IsEmpty)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "no-messages");
            builder.AddAttribute(16, "b-euvf5fo10c");
            builder.AddContent(17, NoMessagesContent);
            builder.CloseElement();
        }

        // Rendered in every case; IsLoading is only passed on as Visible.
        builder.OpenComponent<ChatLoadingSpinner>(18);
        builder.AddComponentParameter(19, "Visible", IsLoading);
        builder.AddComponentParameter(20, "Message", "Thinking");
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(21, "  \n    ");
        builder.OpenComponent<ChatCompletionInfo>(22);
        builder.AddComponentParameter(23, "ChatResponse", ChatResponse);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs only on the first render, so the module is requested once per component
            // instance.
            await JS.InvokeVoidAsync("import", "/_content/BelreRex.UI/js/ChatMessageList.js");
        }
    }
}
