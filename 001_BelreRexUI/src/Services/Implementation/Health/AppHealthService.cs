/*
 * Keeps one health status per domain in a concurrent map and re-checks the Ollama server on
 * request. CheckOllamaAsync probes the URL, stores the result, and raises Changed with a copied
 * snapshot only when the level or error differs from the previous status.
 */
using System.Collections.Concurrent;
using OllamaSharp;

namespace BelreRex.UI.Services.Implementation.Health;

public class AppHealthService : IAppHealthService
{
    private readonly ConcurrentDictionary<HealthDomain, HealthStatus> _statuses = new();

    public AppHealthSnapshot Snapshot => new(new Dictionary<HealthDomain, HealthStatus>(_statuses));

    public event EventHandler<AppHealthSnapshot>? Changed;

    public HealthStatus Get(HealthDomain domain) => Snapshot[domain];

    public async Task CheckOllamaAsync(string serverUrl)
    {
        HealthStatus status;
        try
        {
            // The three-second timeout bounds the probe, and a timeout ends in the catch below as
            // an unhealthy status.
            using var http = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(3) };
            status = await new OllamaApiClient(http).IsRunningAsync()
                ? new HealthStatus(HealthLevel.Healthy, Meta: new Dictionary<string, string> { ["ServerUrl"] = serverUrl })
                : new HealthStatus(HealthLevel.Unhealthy, $"Ollama at {serverUrl} is not running.");
        }
        catch (Exception ex)
        {
            status = new HealthStatus(HealthLevel.Unhealthy, $"Ollama not reachable at {serverUrl}: {ex.Message}");
        }

        // The old status is read before the write, so a repeat of the same result raises no event.
        var previous = Get(HealthDomain.Ollama);
        _statuses[HealthDomain.Ollama] = status;
        if (previous.Level != status.Level || previous.Error != status.Error)
            Changed?.Invoke(this, Snapshot);
    }
}
