namespace BelreRex.UI.Services;

/// <summary>A database that the chat can search. Nothing in the project registers one yet.</summary>
public interface IDatabase
{
}

public interface IDatabaseRegistry
{
    IReadOnlyDictionary<string, IDatabase> All { get; }
}

/// <summary>Search over the registered databases; the chat only injects it so far.</summary>
public class SemanticSearch
{
}
