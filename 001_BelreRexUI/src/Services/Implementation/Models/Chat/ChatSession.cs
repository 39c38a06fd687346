using Microsoft.Extensions.AI;

namespace BelreRex.UI.Services.Implementation.Models.Chat;

/// <summary>One conversation, saved as one JSON file.</summary>
public class ChatSession
{
    private const string NewChatTitle = "New chat";

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Title { get; set; } = NewChatTitle;

    public List<ChatMessage> Messages { get; set; } = [];

    /// <summary>True while the session has not been named yet.</summary>
    public bool DefaultTitle() => Title == NewChatTitle;
}
