/*
 * Renders the chat header from the scoped ChatClientState: a model dropdown, an assistant select
 * filled from ClientState.Configs, and buttons for a new chat and for the options sidebar. Each
 * control only raises a parent callback, except the assistant select, which first reloads the
 * definition through ChangeModelAsync. Subscribing to the loader event keeps the header in step
 * with loads started anywhere in the scope, and Dispose removes that handler.
 */
using BelreRex.Factories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OllamaSharp.Models;

namespace BelreRex.UI.Pages.Chat;

/// <summary>
/// The chat's header: the model dropdown, the assistant definitions, a new-chat button and the
/// options sidebar's toggle.
/// </summary>
public class ChatHeader : ComponentBase, IDisposable
{
    [Inject] private ChatClientState ClientState { get; set; } = null!;

    [Parameter] public EventCallback OpenModalRequested { get; set; }
    [Parameter] public EventCallback OnStateChange { get; set; }
    [Parameter] public EventCallback OnNewChat { get; set; }
    [Parameter] public EventCallback OnStateSelected { get; set; }
    [Parameter] public EventCallback OnToggleSidebar { get; set; }
    [Parameter] public bool IsSidebarVisible { get; set; }

    /// <summary>
    /// Set by the reference capture once the dropdown has rendered; RefreshModelsAsync relies on
    /// it, so it can only be used after the first render.
    /// </summary>
    private ModelDropdown dropdown;

    // The definitions and the assistant model change when a definition loads, which no parameter
    // of this header tells.
    protected override void OnInitialized() => ClientState.OnLoaderMessage += OnLoaderMessage;

    /// <summary>
    /// The event can fire outside the renderer's context, so the re-render goes through
    /// InvokeAsync. It fires at both the start and the end of a load, and the render after the end
    /// picks up the new Configs and model.
    /// </summary>
    private void OnLoaderMessage(bool loading, string? message) => InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "chat-header");

        builder.OpenComponent<ModelDropdown>(2);
        // Config is null until the first definition has loaded, so the dropdown gets no selected
        // model until then.
        builder.AddComponentParameter(3, "SelectedModel", ClientState.Config?.AssistantModel.ModelId);
        // The chosen Model is ignored here; the parent is only told that the state changed.
        builder.AddComponentParameter(4, "OnSelect", EventCallback.Factory.Create<Model>(this, _ => OnStateChange.InvokeAsync()));
        builder.AddComponentParameter(5, "OpenModels", EventCallback.Factory.Create(this, () => OpenModalRequested.InvokeAsync()));
        builder.AddComponentReferenceCapture(6, value => dropdown = (ModelDropdown)value);
        builder.CloseComponent();

        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "assistant-select");
        builder.AddAttribute(9, "value", ClientState.Config?.Id);
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectAssistantAsync));
        foreach (var config in ClientState.Configs)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", config.Id);
            builder.AddContent(13, config.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn btn-new-chat");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNewChat.InvokeAsync()));
        builder.AddContent(17, "New chat");
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-options" + (IsSidebarVisible ? " active" : ""));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleSidebar.InvokeAsync()));
        builder.AddContent(21, IsSidebarVisible ? "Hide options" : "Chat options");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task SelectAssistantAsync(ChangeEventArgs e)
    {
        // A missing value becomes "", which ChangeModelAsync treats as the first definition.
        // OnStateSelected fires only after the load has finished.
        await ClientState.ChangeModelAsync(e.Value?.ToString() ?? "");
        await OnStateSelected.InvokeAsync();
    }

    /// <summary>Re-queries the installed models of the dropdown.</summary>
    public Task RefreshModelsAsync() => dropdown.RefreshAsync();

    /// <summary>
    /// ChatClientState lives as long as its scope, longer than this component, so the handler is
    /// removed to stop it from rendering a disposed header.
    /// </summary>
    public void Dispose() => ClientState.OnLoaderMessage -= OnLoaderMessage;
}
