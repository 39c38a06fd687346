// Stand-in for an Ollama server, which cannot be had on these machines. It serves the calls that
// BelreRex makes through OllamaSharp (/, /api/tags, /api/ps, /api/chat without streaming, /api/pull)
// and the model library pages that the download modal reads (/library, /library/<name>/tags), from
// catalogue.json. A chat answer echoes the last user message, so it shows what the server read; a
// model that the catalogue marks as thinking puts a <think> block first.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ollama.Stub;

/// <summary>
/// Serves every endpoint from one catalogue read at build time. Pulls and chats change two shared
/// maps, installed and running, which /api/tags and /api/ps read, so a model is listed after its
/// pull and shows as running for five minutes after a chat.
/// </summary>
public static class OllamaStub
{
    private record LibraryModel(string Name, string Description, bool Thinking, Dictionary<string, long> Tags);

    private record Catalogue(List<LibraryModel> Library, List<string> Installed);

    /// <summary>Builds the server; <c>--urls</c> sets where it listens.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var catalogue = JsonSerializer.Deserialize<Catalogue>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")), JsonSerializerOptions.Web)!;
        var installed = new ConcurrentDictionary<string, DateTime>(catalogue.Installed.ToDictionary(n => n, _ => DateTime.UtcNow));
        var running = new ConcurrentDictionary<string, DateTime>();

        LibraryModel? Find(string model) => catalogue.Library.FirstOrDefault(m =>
            model.StartsWith(m.Name + ":") && m.Tags.ContainsKey(model[(m.Name.Length + 1)..]));
        long Size(string model) => Find(model)!.Tags[model.Split(':')[1]];
        // The digest is a SHA-256 of the model name, unlike Ollama, which gives the digest of the
        // model's manifest.
        string Digest(string model) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(model)));
        object Entry(string model) => new { name = model, model, size = Size(model), digest = Digest(model), modified_at = installed[model] };

        app.MapGet("/", () => "Ollama is running");
        app.MapGet("/api/tags", () => new { models = installed.Keys.Order().Select(Entry) });
        app.MapGet("/api/ps", () => new
        {
            models = running.Keys.Order().Select(m => new
            {
                name = m, model = m, size = Size(m), digest = Digest(m), expires_at = running[m], size_vram = Size(m)
            })
        });

        // Only model and messages are read: the stream flag and options such as temperature are
        // ignored, and one JSON object comes back, whereas Ollama streams unless stream is false.
        app.MapPost("/api/chat", (JsonElement request) =>
        {
            var clock = Stopwatch.StartNew();
            var model = FullName(request.GetProperty("model").GetString());
            if (!installed.ContainsKey(model))
                return Results.Json(new { error = $"model '{model}' not found" }, statusCode: 404);
            running[model] = DateTime.UtcNow.AddMinutes(5);
            var loaded = clock.Elapsed;

            var messages = request.GetProperty("messages").EnumerateArray()
                .Select(m => (Role: m.GetProperty("role").GetString(), Content: m.GetProperty("content").GetString() ?? "")).ToList();
            var prompt = messages.LastOrDefault(m => m.Role == "user").Content ?? "";
            // These are whitespace-split word counts, where Ollama counts tokenizer tokens.
            var promptTokens = messages.Sum(m => Words(m.Content));
            var evaluated = clock.Elapsed;

            var content = $"{prompt}\n\n({model} echoed {Words(prompt)} words, having read {messages.Count} messages)";
            if (Find(model)!.Thinking)
                content = $"<think>The user wrote {Words(prompt)} words in message {messages.Count}.</think>\n" + content;
            var total = clock.Elapsed;

            return Results.Json(new
            {
                model, created_at = DateTime.UtcNow, message = new { role = "assistant", content },
                done = true, done_reason = "stop",
                total_duration = Nanoseconds(total), load_duration = Nanoseconds(loaded),
                prompt_eval_count = promptTokens, prompt_eval_duration = Nanoseconds(evaluated - loaded),
                eval_count = Words(content), eval_duration = Nanoseconds(total - evaluated)
            });
        });

        app.MapPost("/api/pull", async (JsonElement request, HttpResponse response) =>
        {
            var model = FullName(request.GetProperty("model").GetString());
            response.ContentType = "application/x-ndjson";
            async Task Line(object line)
            {
                await response.WriteAsync(JsonSerializer.Serialize(line) + "\n");
                await response.Body.FlushAsync();
            }

            await Line(new { status = "pulling manifest" });
            if (Find(model) is null)
            {
                await Line(new { error = "pull model manifest: file does not exist" });
                return;
            }
            var digest = "sha256:" + Digest(model);
            for (var part = 1; part <= 4; part++)
            {
                await Task.Delay(100);
                await Line(new { status = "downloading " + digest, digest, total = Size(model), completed = Size(model) * part / 4 });
            }
            installed[model] = DateTime.UtcNow;
            await Line(new { status = "success" });
        });

        app.MapGet("/library", () => Page("", catalogue.Library.Select(m => m.Name)));
        app.MapGet("/library/{name}/tags", (string name) => catalogue.Library.FirstOrDefault(m => m.Name == name) is { } m
            ? Page($"<meta name=\"description\" content=\"{WebUtility.HtmlEncode(m.Description)}\">", m.Tags.Keys.Select(tag => $"{name}:{tag}"))
            : Results.NotFound());

        return app;
    }

    private static string FullName(string? model) => model!.Contains(':') ? model : model + ":latest";

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static long Nanoseconds(TimeSpan time) => time.Ticks * 100;

    private static IResult Page(string head, IEnumerable<string> links) => Results.Content(
        $"<html><head>{head}</head><body>{string.Concat(links.Select(l => $"<a href=\"/library/{l}\">{l}</a>\n"))}</body></html>",
        "text/html");
}
