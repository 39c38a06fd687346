using BelreRex.UI.Services.Implementation.Models.Chat;

namespace BelreRex.UI.Services;

public interface IChatRepository
{
    Task SaveAsync(ChatSession session);

    /// <summary>The saved sessions, newest first.</summary>
    Task<List<ChatSession>> ListAsync();

    /// <summary>Raised after a save.</summary>
    event Action? Changed;
}
