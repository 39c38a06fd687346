namespace BelreRex.UI.Services.Implementation.Config;

/// <summary>The settings kept in appsettings.BelreRex.json.</summary>
public record AppConfig
{
    public string OllamaUrl { get; set; } = "http://localhost:11434";

    /// <summary>Folder of the assistant JSON definitions; &lt;DefaultDataRoot&gt;/App_Data/Models when not set.</summary>
    public string ModelsFolder { get; set; }

    public string LibraryUrl { get; set; } = "https://ollama.com/library";
}
