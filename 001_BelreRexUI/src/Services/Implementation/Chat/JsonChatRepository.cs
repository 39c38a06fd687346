using System.Text.Json;
using BelreRex.UI.Services.Implementation.Models.Chat;
using BelreRex.UI.Services.Options;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Services.Implementation.Chat;

/// <summary>
/// One JSON file per session in &lt;DefaultDataRoot&gt;/App_Data/Chats, written with the AI JSON
/// options so message contents (text, reasoning, function calls and results) read back as they were.
/// </summary>
public class JsonChatRepository : IChatRepository
{
    private readonly string _folder;

    public JsonChatRepository(ConfigStorageOptions options)
    {
        _folder = Path.Combine(options.DefaultDataRoot, "App_Data", "Chats");
        Directory.CreateDirectory(_folder);
    }

    public event Action? Changed;

    public async Task SaveAsync(ChatSession session)
    {
        await File.WriteAllTextAsync(Path.Combine(_folder, session.Id + ".json"),
            JsonSerializer.Serialize(session, AIJsonUtilities.DefaultOptions));
        Changed?.Invoke();
    }

    public async Task<List<ChatSession>> ListAsync()
    {
        var sessions = new List<ChatSession>();
        foreach (var file in new DirectoryInfo(_folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
            sessions.Add(JsonSerializer.Deserialize<ChatSession>(await File.ReadAllTextAsync(file.FullName), AIJsonUtilities.DefaultOptions));
        return sessions;
    }
}
