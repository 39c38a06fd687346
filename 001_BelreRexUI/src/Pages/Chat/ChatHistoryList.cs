/*
 * Lists the saved chat sessions as clickable items. It loads them on start and reloads them
 * whenever the repository reports a save. Clicking an item passes that session to
 * CurrentSessionChanged, which makes CurrentSession bindable.
 */
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Models.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BelreRex.UI.Pages.Chat;

/// <summary>The saved chats, newest first, the current one marked; it follows the repository's saves.</summary>
public class ChatHistoryList : ComponentBase, IDisposable
{
    [Inject] private IChatRepository ChatRepository { get; set; } = null!;

    [Parameter] public ChatSession CurrentSession { get; set; }

    [Parameter] public EventCallback<ChatSession> CurrentSessionChanged { get; set; }

    private List<ChatSession> sessions = [];

    protected override async Task OnInitializedAsync()
    {
        ChatRepository.Changed += OnRepositoryChanged;
        sessions = await ChatRepository.ListAsync();
    }

    /// <summary>
    /// The repository is a singleton whose Changed event can fire from another component's save, so
    /// the reload and the render are marshalled through InvokeAsync.
    /// </summary>
    private void OnRepositoryChanged() => InvokeAsync(async () =>
    {
        sessions = await ChatRepository.ListAsync();
        StateHasChanged();
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "chat-history");
        foreach (var session in sessions)
        {
            builder.OpenElement(2, "li");
            // Items are matched to the current session by Id, not by reference; when there is no
            // current session, none is marked.
            builder.AddAttribute(3, "class", session.Id == CurrentSession?.Id ? "active" : "");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CurrentSessionChanged.InvokeAsync(session)));
            builder.AddContent(5, session.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribing stops the long-lived repository from calling into this disposed list.
    /// </summary>
    public void Dispose() => ChatRepository.Changed -= OnRepositoryChanged;
}
