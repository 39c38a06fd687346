/*
 * Renders a loading-spinner div holding a spinner span and the message as text, or nothing when
 * Visible is false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BelreRex.UI.Shared;

/// <summary>A spinner with a message; shown unless Visible is set to false.</summary>
public class LoadingSpinner : ComponentBase
{
    [Parameter] public bool Visible { get; set; } = true;

    [Parameter] public string Message { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
            return;

        // The sequence numbers are fixed literals, so the renderer can diff each frame against the
        // last.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "loading-spinner");
        builder.AddMarkupContent(2, "<span class=\"spinner\"></span>");
        builder.AddContent(3, Message);
        builder.CloseElement();
    }
}
