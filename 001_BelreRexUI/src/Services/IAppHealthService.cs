namespace BelreRex.UI.Services;

public enum HealthDomain { Ollama }

public enum HealthLevel { Unknown, Healthy, Unhealthy }

/// <param name="Meta">Details of a healthy domain, e.g. "ServerUrl" for Ollama.</param>
public record HealthStatus(HealthLevel Level, string? Error = null, IReadOnlyDictionary<string, string>? Meta = null);

/// <summary>The health of every domain at one moment; a domain never checked is Unknown.</summary>
public class AppHealthSnapshot(IReadOnlyDictionary<HealthDomain, HealthStatus> statuses)
{
    public HealthStatus this[HealthDomain domain] =>
        statuses.TryGetValue(domain, out var status) ? status : new HealthStatus(HealthLevel.Unknown);
}

public interface IAppHealthService
{
    AppHealthSnapshot Snapshot { get; }

    /// <summary>Raised when a domain's level or error changes.</summary>
    event EventHandler<AppHealthSnapshot>? Changed;

    HealthStatus Get(HealthDomain domain);

    /// <summary>Asks the Ollama server at <paramref name="serverUrl"/> whether it runs, with a short timeout.</summary>
    Task CheckOllamaAsync(string serverUrl);
}
