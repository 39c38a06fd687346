using System.Text.Json.Serialization;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Services.Models;

/// <summary>An assistant definition: one JSON file in the models folder.</summary>
public class AssistantConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; }

    public string Description { get; set; }

    public string SystemPrompt { get; set; }

    /// <summary>When off, think content is removed from the history sent to the model.</summary>
    public bool PersistThoughtHistory { get; set; }

    public List<ModelOption> ModelOptions { get; set; } = [];

    [JsonIgnore] public ChatOptions AssistantModel => ModelOptions.First(m => m.Key == "Assistant").Options;

    [JsonIgnore] public ChatOptions MiniTaskModel => ModelOptions.First(m => m.Key == "MiniTask").Options;
}

/// <summary>The options of one model role: "Assistant" answers, "MiniTask" names chats and suggests questions.</summary>
public class ModelOption
{
    public string Key { get; set; }

    public ChatOptions Options { get; set; } = new();
}
