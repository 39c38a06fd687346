/*
 * Renders a one-line summary of a ChatResponse: the model id, the token counts when usage is
 * present, and up to three timings read from the response's additional properties.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Pages.Chat;

/// <summary>The model, token usage and durations of the last response; nothing before the first one.</summary>
public class ChatCompletionInfo : ComponentBase
{
    /// <summary>
    /// Each key is looked up in AdditionalProperties and is shown under its label only when it is
    /// present; the order here is the display order.
    /// </summary>
    private static readonly (string Key, string Label)[] Durations =
        [("total_duration", "Ollama"), ("tool_duration", "Tools"), ("total_duration_all", "Total")];

    [Parameter] public ChatResponse? ChatResponse { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ChatResponse is null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "completion-info");
        builder.OpenElement(2, "span");
        builder.AddContent(3, "Model: " + ChatResponse.ModelId);
        builder.CloseElement();

        if (ChatResponse.Usage is { } usage)
        {
            builder.OpenElement(4, "span");
            builder.AddContent(5, $"Tokens: {usage.InputTokenCount} in, {usage.OutputTokenCount} out, {usage.TotalTokenCount} total");
            builder.CloseElement();
        }

        foreach (var (key, label) in Durations)
        {
            // A null AdditionalProperties makes the lookup yield null, which is not true, so that
            // timing is skipped just like a missing key.
            if (ChatResponse.AdditionalProperties?.TryGetValue(key, out var value) != true)
                continue;
            builder.OpenElement(6, "span");
            // A TimeSpan is shown in seconds with two decimals, so 1.2345 s becomes "1.23 s"; any
            // other value is printed as it is.
            builder.AddContent(7, $"{label}: {(value is TimeSpan time ? $"{time.TotalSeconds:F2} s" : value)}");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
