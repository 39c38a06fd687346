namespace BelreRex.UI.Services.Options;

/// <summary>The paths that AddBelreRexConfig resolved.</summary>
public class ConfigStorageOptions
{
    public string DefaultDataRoot { get; set; }

    public string ConfigFilePath { get; set; }
}
