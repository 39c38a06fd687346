/*
 * Renders a form over the AssistantConfig parameter: its system prompt, the PersistThoughtHistory
 * flag and the assistant model's temperature. Each input writes straight into that object when it
 * changes, so the edits are live in memory before Apply. Apply then writes the definition through
 * the config store and raises OnStateChange so the parent can react.
 */
using BelreRex.UI.Services;
using BelreRex.UI.Services.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BelreRex.UI.Pages.Chat;

/// <summary>Edits the assistant definition; applying saves it and raises OnStateChange.</summary>
public class ChatOptionsSidebar : ComponentBase
{
    [Inject] private IAppConfigStore ConfigStore { get; set; } = null!;

    [Parameter] public AssistantConfig AssistantConfig { get; set; }

    [Parameter] public EventCallback OnStateChange { get; set; }

    [Parameter] public string Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // AssistantConfig must be set before the first render, because its AssistantModel is read
        // here and edited in place through options.
        var options = AssistantConfig.AssistantModel;

        builder.OpenElement(0, "aside");
        // Class is appended after a space, so "open" gives "options-sidebar open".
        builder.AddAttribute(1, "class", "options-sidebar " + Class);
        builder.AddMarkupContent(2, "<h3>Chat options</h3>");

        builder.OpenElement(3, "label");
        builder.AddContent(4, "System prompt");
        builder.OpenElement(5, "textarea");
        builder.AddAttribute(6, "rows", "8");
        builder.AddAttribute(7, "value", AssistantConfig.SystemPrompt);
        // Bound to onchange rather than oninput, so the prompt is stored when the box loses focus,
        // not on every keystroke.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, value => AssistantConfig.SystemPrompt = value, AssistantConfig.SystemPrompt));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "label");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "checkbox");
        builder.AddAttribute(12, "checked", AssistantConfig.PersistThoughtHistory);
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, value => AssistantConfig.PersistThoughtHistory = value, AssistantConfig.PersistThoughtHistory));
        builder.CloseElement();
        builder.AddContent(14, " Persist thought history");
        builder.CloseElement();

        builder.OpenElement(15, "label");
        builder.AddContent(16, "Temperature");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "number");
        builder.AddAttribute(19, "step", "0.1");
        // BindConverter formats the stored temperature as the input's text, and the binder below
        // parses the typed text back onto options.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(options.Temperature));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => options.Temperature = value, options.Temperature));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-primary");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        builder.AddContent(25, "Apply");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task ApplyAsync()
    {
        // Saved before OnStateChange is raised, so a parent that reloads the definitions reads the
        // edited file.
        await ConfigStore.SaveAssistantConfigAsync(AssistantConfig);
        await OnStateChange.InvokeAsync();
    }
}
