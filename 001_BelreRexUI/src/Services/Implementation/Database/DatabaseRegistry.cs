namespace BelreRex.UI.Services.Implementation.Database;

/// <summary>Holds the registered databases; nothing in the project registers one, so it is empty.</summary>
public class DatabaseRegistry : IDatabaseRegistry
{
    public IReadOnlyDictionary<string, IDatabase> All { get; } = new Dictionary<string, IDatabase>();
}
