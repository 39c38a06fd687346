/*
 * Registers the chat's services: health checks, the JSON chat store, the database registry,
 * search, an Ollama client factory and the import service as shared singletons, plus the assistant
 * state once per scope. The factory and the import service both read the Ollama URL from the
 * IAppConfigStore that the container must supply.
 */
using BelreRex.Factories;
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Chat;
using BelreRex.UI.Services.Implementation.Database;
using BelreRex.UI.Services.Implementation.Factories;
using BelreRex.UI.Services.Implementation.Health;
using BelreRex.UI.Services.Implementation.Ollama;
using Microsoft.Extensions.DependencyInjection;
using OllamaSharp;

namespace BelreRex.UI.Config;

/// <summary>Registers everything that the chat components inject, beside <see cref="ServiceCollectionExtensions_Config"/>.</summary>
public static class ServiceCollectionExtensions_Chat
{
    public static IServiceCollection AddBelreRexChat(this IServiceCollection services)
    {
        services.AddSingleton<IAppHealthService, AppHealthService>();
        services.AddSingleton<IChatRepository, JsonChatRepository>();
        services.AddSingleton<IDatabaseRegistry, DatabaseRegistry>();
        services.AddSingleton<SemanticSearch>();
        // The URL is read on each call rather than at registration, so a client made after the
        // settings are saved uses the new server.
        services.AddSingleton<ChatClientFactory>(sp =>
            modelId => new OllamaApiClient(sp.GetRequiredService<IAppConfigStore>().Current.OllamaUrl, modelId));
        services.AddSingleton(sp => new OllamaImportService(
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, sp.GetRequiredService<IAppConfigStore>()));
        services.AddScoped<ChatClientState>();
        return services;
    }
}
