namespace BelreRex.UI.Services.Implementation.Ollama;

/// <summary>A model of the Ollama library, as the download modal lists it.</summary>
public class OllamaImportModel
{
    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>One markup link per version, each with a data-model="name:tag" attribute.</summary>
    public List<string> Dropdowns { get; set; } = [];

    public bool IsExpanded { get; set; }
}
