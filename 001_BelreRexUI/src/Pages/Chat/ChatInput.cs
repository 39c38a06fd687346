/*
 * Renders a form with a text area and a send button. The text area updates `text` on every input,
 * and submitting turns that text into a user ChatMessage that is passed to OnSend.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Pages.Chat;

/// <summary>
/// A text box and a send button; the button or Enter sends the text as a user message (the page
/// script submits on Enter, Shift+Enter starts a new line).
/// </summary>
public class ChatInput : ComponentBase
{
    [Parameter] public EventCallback<ChatMessage> OnSend { get; set; }

    private ElementReference textBox;
    private string text = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "chat-input");
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create(this, SendAsync));

        builder.OpenElement(3, "textarea");
        builder.AddAttribute(4, "rows", "2");
        builder.AddAttribute(5, "placeholder", "Type your message...");
        builder.AddAttribute(6, "value", text);
        builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, value => text = value, text));
        // Marks value as the attribute that oninput updates, so the renderer keeps the box's value
        // in step with `text`, for example when it is cleared after a send.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(8, value => textBox = value);
        builder.CloseElement();

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "submit");
        builder.AddAttribute(11, "class", "btn btn-send");
        builder.AddContent(12, "Send");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task SendAsync()
    {
        // Empty or whitespace-only text sends nothing and stays in the box.
        if (string.IsNullOrWhiteSpace(text))
            return;

        var message = new ChatMessage(ChatRole.User, text);
        // Cleared before OnSend is awaited, so the box is already empty if the component renders
        // while the parent is still handling the message.
        text = "";
        await OnSend.InvokeAsync(message);
    }

    /// <summary>
    /// Works only after a render has captured the text box.
    /// </summary>
    public async Task FocusAsync() => await textBox.FocusAsync();
}
