// Starts the server and blocks until it shuts down.
Ollama.Stub.OllamaStub.Build(args).Run();
