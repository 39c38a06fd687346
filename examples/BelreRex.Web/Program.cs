// Shows the BelreRex UI in a browser through Blazor Server, doing what the MAUI web view does in the app.
using BelreRex.UI.Config;
using BelreRex.UI.Services;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
builder.Services.AddBelreRexConfig(builder.Configuration["DataRoot"]
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreRex"));
builder.Services.AddBelreRexChat();

var app = builder.Build();
app.MapStaticAssets();
app.MapBlazorHub();
app.MapFallbackToPage("/_Host");

// The model dropdown reads Ollama's health right after the first render, so it is known before the page shows.
await app.Services.GetRequiredService<IAppHealthService>()
    .CheckOllamaAsync(app.Services.GetRequiredService<IAppConfigStore>().Current.OllamaUrl);
app.Run();
