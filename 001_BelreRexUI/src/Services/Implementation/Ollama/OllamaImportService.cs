using System.Net;
using System.Text.RegularExpressions;

namespace BelreRex.UI.Services.Implementation.Ollama;

/// <summary>
/// Reads the model library pages at the configured library URL: the model names from its links,
/// then each model's tags page for its description and versions.
/// </summary>
public class OllamaImportService(HttpClient http, IAppConfigStore configStore)
{
    private List<OllamaImportModel>? _models;

    /// <summary>The library's models, kept after the first success; an unreachable library gives an empty list.</summary>
    public async Task<List<OllamaImportModel>> GetModelsAsync()
    {
        if (_models is not null)
            return _models;

        var library = configStore.Current.LibraryUrl.TrimEnd('/');
        var models = new List<OllamaImportModel>();
        try
        {
            var page = await http.GetStringAsync(library);
            foreach (var name in Regex.Matches(page, @"href=""/library/([^"":/]+)""").Select(m => m.Groups[1].Value).Distinct())
            {
                var tags = await http.GetStringAsync($"{library}/{name}/tags");
                models.Add(new OllamaImportModel
                {
                    Name = name,
                    Description = WebUtility.HtmlDecode(Regex.Match(tags, @"<meta name=""description"" content=""([^""]*)""").Groups[1].Value),
                    Dropdowns = Regex.Matches(tags, $@"href=""/library/{Regex.Escape(name)}:([^""]+)""")
                        .Select(m => WebUtility.HtmlEncode($"{name}:{m.Groups[1].Value}")).Distinct()
                        .Select(model => $"<a href=\"#\" class=\"small\" data-model=\"{model}\">{model}</a>").ToList()
                });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return [];
        }

        return _models = models;
    }
}
