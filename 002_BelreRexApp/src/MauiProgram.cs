using BelreRex.UI.Config;
using BelreRex.UI.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace BelreRex.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddBelreRexConfig(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreRex"));
        builder.Services.AddBelreRexChat();

        var app = builder.Build();

        // The model dropdown reads Ollama's health right after the first render, so it is checked
        // once at start, without holding up the window.
        var config = app.Services.GetRequiredService<IAppConfigStore>().Current;
        _ = app.Services.GetRequiredService<IAppHealthService>().CheckOllamaAsync(config.OllamaUrl);

        return app;
    }
}
