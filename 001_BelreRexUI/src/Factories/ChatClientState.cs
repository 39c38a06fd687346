using BelreRex.UI.Services;
using BelreRex.UI.Services.Models;
using Microsoft.Extensions.AI;
using OllamaSharp;

namespace BelreRex.Factories;

/// <summary>The assistant definition in use and its Ollama client, one per page scope.</summary>
public class ChatClientState(IAppConfigStore configStore, IAppHealthService health)
{
    public AssistantConfig Config { get; private set; }

    /// <summary>The options of the assistant model.</summary>
    public ChatOptions ChatOptions => Config.AssistantModel;

    public IOllamaApiClient OllamaClient { get; private set; }

    /// <summary>False while a definition loads.</summary>
    public bool IngestionFinished { get; private set; }

    public List<AssistantConfig> Configs { get; private set; } = [];

    /// <summary>Raised with true and a message when loading starts, with false when it ends.</summary>
    public event Action<bool, string?>? OnLoaderMessage;

    public event Action<string>? OnStatusMessage;

    /// <summary>Loads the definitions and switches to the one with <paramref name="id"/>; "" takes the first.</summary>
    public async Task ChangeModelAsync(string id)
    {
        IngestionFinished = false;
        OnLoaderMessage?.Invoke(true, "Ingesting Data...");

        var url = configStore.Current.OllamaUrl;
        OllamaClient = new OllamaApiClient(url);
        Configs = await configStore.LoadAssistantConfigsAsync();
        Config = Configs.First(c => id == "" || c.Id == id);
        OllamaClient.SelectedModel = Config.AssistantModel.ModelId;
        await health.CheckOllamaAsync(url);

        IngestionFinished = true;
        OnLoaderMessage?.Invoke(false, null);
        OnStatusMessage?.Invoke($"{Config.Name} is ready.");
    }
}
