using BelreRex.UI.Shared;

namespace BelreRex.UI.Pages.Chat;

/// <summary>The message list's "Thinking" spinner.</summary>
public class ChatLoadingSpinner : LoadingSpinner
{
}
