using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace BelreRex.Services.Extensions;

public static class ChatMessageExtensions
{
    /// <summary>A &lt;think&gt; block, or an unclosed last one up to the end; group 1 holds its content.</summary>
    internal static readonly Regex ThinkBlock = new(@"<think>(.*?)(?:</think>|$)", RegexOptions.Singleline);

    /// <summary>Drops the think blocks and trims the rest.</summary>
    public static string RemoveThinkTags(this string text) => ThinkBlock.Replace(text ?? "", "").Trim();

    /// <summary>
    /// Removes reasoning contents and think blocks from the messages in place, and drops the
    /// messages left empty.
    /// </summary>
    public static void RemoveThinkMessages(this List<ChatMessage> messages)
    {
        foreach (var message in messages)
        {
            message.Contents = message.Contents.Where(c => c is not TextReasoningContent).ToList();
            foreach (var text in message.Contents.OfType<TextContent>().Where(t => t.Text.Contains("<think>")))
                text.Text = text.Text.RemoveThinkTags();
            message.Contents = message.Contents.Where(c => c is not TextContent { Text: "" }).ToList();
        }

        messages.RemoveAll(m => m.Contents.Count == 0);
    }
}
