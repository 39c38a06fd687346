/*
 * Keeps the app settings and the assistant definitions as JSON files. The constructor reads the
 * settings file once, and Current serves all later reads until SaveAsync replaces it. The
 * definitions live in Current.ModelsFolder, one file per Id, and an empty folder is seeded with a
 * default definition on the first load.
 */
using System.Text.Json;
using BelreRex.UI.Services.Models;
using BelreRex.UI.Services.Options;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Services.Implementation.Config;

public class AppConfigStore : IAppConfigStore
{
    /// <summary>
    /// Starts from the AI library's JSON options, so the ChatOptions inside definitions round-trip,
    /// and writes indented files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AIJsonUtilities.DefaultOptions) { WriteIndented = true };

    private readonly ConfigStorageOptions _options;

    public AppConfigStore(ConfigStorageOptions options)
    {
        _options = options;
        Current = File.Exists(options.ConfigFilePath)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(options.ConfigFilePath), Json)
            : new AppConfig();
        // A missing settings file, or one without ModelsFolder, falls back to App_Data/Models
        // under the data root.
        Current.ModelsFolder ??= Path.Combine(options.DefaultDataRoot, "App_Data", "Models");
    }

    public AppConfig Current { get; private set; }

    public async Task SaveAsync(AppConfig config)
    {
        await File.WriteAllTextAsync(_options.ConfigFilePath, JsonSerializer.Serialize(config, Json));
        // Current changes only after the write succeeds, so a failed write leaves the old settings
        // in use.
        Current = config;
    }

    public async Task<List<AssistantConfig>> LoadAssistantConfigsAsync()
    {
        Directory.CreateDirectory(Current.ModelsFolder);
        if (Directory.GetFiles(Current.ModelsFolder, "*.json").Length == 0)
            await SaveAssistantConfigAsync(DefaultAssistant());

        var configs = new List<AssistantConfig>();
        // Files are read in sorted path order, so the first definition, which ChangeModelAsync("")
        // picks, is the first file in that order.
        foreach (var file in Directory.GetFiles(Current.ModelsFolder, "*.json").Order())
            configs.Add(JsonSerializer.Deserialize<AssistantConfig>(await File.ReadAllTextAsync(file), Json));
        return configs;
    }

    /// <summary>
    /// The Id is the file name, so saving a definition with an existing Id overwrites that file.
    /// </summary>
    public Task SaveAssistantConfigAsync(AssistantConfig config) =>
        File.WriteAllTextAsync(Path.Combine(Current.ModelsFolder, config.Id + ".json"), JsonSerializer.Serialize(config, Json));

    private static AssistantConfig DefaultAssistant() => new()
    {
        Id = "default",
        Name = "General Assistant",
        Description = "A general assistant running on your local Ollama. Ask it anything.",
        SystemPrompt = "You are a helpful assistant. Answer clearly and concisely, using Markdown where it helps.",
        ModelOptions =
        [
            new ModelOption { Key = "Assistant", Options = new ChatOptions { ModelId = "llama3.2:latest", Temperature = 0.7f } },
            new ModelOption { Key = "MiniTask", Options = new ChatOptions { ModelId = "qwen3:0.6b", Temperature = 0.2f } }
        ]
    };
}
