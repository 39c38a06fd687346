/*
 * Renders one chat message by its role. A user message is shown as plain text; an assistant
 * message is shown as Markdown HTML, with its reasoning gathered into a collapsible "Thoughts"
 * block above it.
 */
using BelreRex.Services.Extensions;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.AI;

namespace BelreRex.UI.Pages.Chat;

/// <summary>
/// One message: user text as text, assistant text as Markdown with its think content apart in a
/// collapsed block. System and tool messages show nothing.
/// </summary>
public class ChatMessageItem : ComponentBase
{
    /// <summary>
    /// Built once and shared by all instances, so the pipeline is not rebuilt on every render.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    [Parameter] public ChatMessage Message { get; set; }

    [Parameter] public bool InProgress { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Message.Role == ChatRole.User)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "user-message");
            builder.AddContent(2, Message.Text);
            builder.CloseElement();
        }
        else if (Message.Role == ChatRole.Assistant)
        {
            // Thoughts come from both the reasoning contents and the think blocks in the text,
            // including an unclosed last block. For example, "<think>plan</think>Answer" gives the
            // thoughts "plan" and the body "Answer".
            var thoughts = string.Join("\n", Message.Contents.OfType<TextReasoningContent>().Select(r => r.Text)
                .Concat(ChatMessageExtensions.ThinkBlock.Matches(Message.Text).Select(m => m.Groups[1].Value))).Trim();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "assistant-message" + (InProgress ? " in-progress" : ""));
            // After Trim, an empty string means no reasoning was found, so no details block is
            // rendered.
            if (thoughts != "")
            {
                builder.OpenElement(5, "details");
                builder.AddAttribute(6, "class", "think");
                builder.AddMarkupContent(7, "<summary>Thoughts</summary>");
                builder.OpenElement(8, "div");
                builder.AddContent(9, thoughts);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "assistant-text");
            // The text without its think blocks is converted to HTML and inserted as markup, while
            // the thoughts above are added as escaped plain text.
            builder.AddMarkupContent(12, Markdown.ToHtml(Message.Text.RemoveThinkTags(), Pipeline));
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
