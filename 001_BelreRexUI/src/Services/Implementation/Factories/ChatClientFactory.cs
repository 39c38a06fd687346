using Microsoft.Extensions.AI;

namespace BelreRex.UI.Services.Implementation.Factories;

/// <summary>Makes a chat client for the configured Ollama server and the given model.</summary>
public delegate IChatClient ChatClientFactory(string modelId);
