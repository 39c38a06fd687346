/*
 * Shows a modal for the app-wide settings: the Ollama URL, the models folder and the library URL.
 * Open copies the current settings into `edited`, and the inputs write only into that copy, so
 * closing discards the changes. Save stores the copy and reloads the assistant state from the
 * first definition of the possibly new folder and server. The modal always stays in the render
 * tree; only the "show" class toggles whether it is visible.
 */
using BelreRex.Factories;
using BelreRex.UI.Services;
using BelreRex.UI.Services.Implementation.Config;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BelreRex.UI.Pages.Chat;

/// <summary>
/// Advanced settings: the Ollama URL, the folder of model JSON definitions and the model library
/// URL. Saving stores them and reloads the assistant; closing leaves them as they were.
/// </summary>
public class GlobalSettingsModal : ComponentBase
{
    [Inject] private IAppConfigStore ConfigStore { get; set; } = null!;
    [Inject] private ChatClientState ClientState { get; set; } = null!;

    private bool isOpen;
    /// <summary>
    /// A placeholder until Open runs; the inputs are bound to this copy, not to
    /// ConfigStore.Current.
    /// </summary>
    private AppConfig edited = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop blur  " + (isOpen ? "show" : ""));
        builder.CloseElement();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "id", "global-settings-modal");
        builder.AddAttribute(4, "class", "custom-modal " + (isOpen ? "show" : ""));
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "custom-modal-content");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "custom-modal-header");
        builder.AddMarkupContent(9, "<h3>Advanced Settings</h3>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "close-btn");
        // Closing only hides the modal; `edited` keeps the discarded values until the next Open
        // replaces them.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => isOpen = false));
        builder.AddMarkupContent(13, "<i class=\"fi-br-cross\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "custom-modal-body");
        AddField(builder, "Ollama URL", edited.OllamaUrl, value => edited.OllamaUrl = value);
        AddField(builder, "Folder of model JSON definitions", edited.ModelsFolder, value => edited.ModelsFolder = value);
        AddField(builder, "Model library URL", edited.LibraryUrl, value => edited.LibraryUrl = value);
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-primary");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(19, "Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds one labelled text input whose setter runs on change, when the field loses focus, and
    /// writes into `edited`.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, string label, string value, Action<string> setter)
    {
        builder.OpenElement(20, "label");
        builder.AddContent(21, label);
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "value", value);
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.CloseElement();
        builder.CloseElement();
    }

    public void Open()
    {
        // The with-expression creates a new record with the same property values, so the edits do
        // not touch Current before Save.
        edited = ConfigStore.Current with { };
        isOpen = true;
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        await ConfigStore.SaveAsync(edited);
        isOpen = false;
        // ChangeModelAsync reads the saved URL and folder, and "" selects the first definition
        // found there.
        await ClientState.ChangeModelAsync("");
    }
}
