using BelreRex.UI.Services;
using BelreRex.UI.Services.Options;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using BelreRex.UI.Services.Implementation.Config;

namespace BelreRex.UI.Config;

/// <summary>
/// Provides extension methods for <see cref="IServiceCollection"/> to register BelreRex configuration services.
/// </summary>
/// <remarks>This class is typically used in application startup code to configure dependency injection for
/// BelreRex configuration management. The extension method simplifies registration and ensures that
/// configuration files are created and ready for use.</remarks>
public static class ServiceCollectionExtensions_Config
{
    /// <summary>
    /// Registers BelreRex configuration services and storage options with the specified service collection.
    /// </summary>
    /// <remarks>This method ensures that the directory for the configuration file exists before registering
    /// services. It is typically called during application startup to enable BelreRex configuration
    /// management.</remarks>
    /// <param name="services">The service collection to which BelreRex configuration services will be added. Cannot be null.</param>
    /// <param name="defaultDataRoot">The root directory path used to store configuration and related data files. Cannot be null or empty.</param>
    /// <param name="configFilePath">An optional custom file path for the BelreRex configuration file. If null, a default path is used based
    /// on the specified data root.</param>
    /// <returns>The same services collection, with BelreRex configuration services registered, enabling method
    /// chaining.</returns>
    public static IServiceCollection AddBelreRexConfig(this IServiceCollection services, string defaultDataRoot, string configFilePath = null)
    {
        // With a root of "/srv/app" and no explicit path, this gives
        // "/srv/app/App_Data/appsettings.BelreRex.json". An explicit path ignores the root
        // for the file, but the root is still stored in the options.
        string configFile = configFilePath ?? Path.Combine(defaultDataRoot, "App_Data", "appsettings.BelreRex.json");
        // The directory exists before any store is resolved; an existing directory is left alone.
        // The full path gives a bare file name the current directory as its directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configFile))!);

        // Registered as a ready-made instance, so every consumer gets the same resolved paths.
        services.AddSingleton<ConfigStorageOptions>(
            new ConfigStorageOptions { DefaultDataRoot = defaultDataRoot, ConfigFilePath = configFile });

        services.AddSingleton<IAppConfigStore, AppConfigStore>();
        return services;
    }
}
