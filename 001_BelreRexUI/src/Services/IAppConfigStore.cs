using BelreRex.UI.Services.Implementation.Config;
using BelreRex.UI.Services.Models;

namespace BelreRex.UI.Services;

/// <summary>
/// Reads and saves the app settings, and the assistant definitions (one JSON file each) in the
/// models folder that the settings name.
/// </summary>
public interface IAppConfigStore
{
    AppConfig Current { get; }

    Task SaveAsync(AppConfig config);

    /// <summary>Every *.json in the models folder; the default definition is written there first when there is none.</summary>
    Task<List<AssistantConfig>> LoadAssistantConfigsAsync();

    /// <summary>Writes the definition to &lt;ModelsFolder&gt;/&lt;Id&gt;.json.</summary>
    Task SaveAssistantConfigAsync(AssistantConfig config);
}
