/*
 * Shows the locally installed Ollama models as a clickable dropdown. After the first render it
 * registers itself with page script through a .NET object reference and checks the Ollama health
 * entry. It then loads local and running models under a three-second limit, and any failure
 * becomes a message shown in place of the list. Picking a model writes its name into the shared
 * client state's config and client, then tells the parent through OnSelect. Script calls
 * HandleOutsideClick to close the list, and Dispose unregisters, cancels pending loads and
 * releases the reference.
 */
using BelreRex.Factories;
using BelreRex.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using OllamaSharp;
using OllamaSharp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelreRex.UI.Pages.Chat {
    public class ModelDropdown : ComponentBase, IDisposable{
        [Inject]
        private IAppHealthService Health { get; set; } = null!;

        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        private ChatClientState ClientState { get; set; } = null!;
        
        [Parameter]
        public string? SelectedModel { get; set; }

        [Parameter]
        public EventCallback<Model> OnSelect { get; set; }

        [Parameter]
        public EventCallback OpenModels { get; set; }

        /// <summary>Shown instead of a model list when Ollama can’t be reached.</summary>
        private string? _loadError;

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "chat-model-container");
            builder.AddAttribute(2, "b-yqbubsur5v");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "id", "current-model");
            builder.AddAttribute(5, "class", "model-selector");
            // The whole header toggles the list; ToggleDropdown ignores clicks until the script
            // reference is registered and while an error is shown.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDropdown));
            builder.AddAttribute(7, "b-yqbubsur5v");

            // Loading is checked first, then the error, then the list, so models from an earlier
            // load stay hidden while a refresh runs or after it fails.
            if (loading) {
                builder.AddMarkupContent(8, "<p b-yqbubsur5v>Loading models…</p>");
            }
            else if (!string.IsNullOrEmpty(_loadError)) {
                builder.OpenElement(9, "p");
                builder.AddAttribute(10, "class", "text-danger");
                builder.AddAttribute(11, "b-yqbubsur5v");
                builder.AddContent(12, _loadError);
                builder.CloseElement();
            }
            else if (models?.Count > 0) {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "model-dd-selected");
                builder.AddAttribute(15, "b-yqbubsur5v");
                builder.AddContent(16, SelectedModel);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n            ");

                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "arrow");
                builder.AddAttribute(20, "b-yqbubsur5v");
                if (dropdownOpen) {
                    builder.AddMarkupContent(21, "<i class=\"fi fi-br-angle-up\" b-yqbubsur5v></i>");
                }
                else {
                    builder.AddMarkupContent(22, "<i class=\"fi fi-br-angle-down\" b-yqbubsur5v></i>");
                }
                builder.CloseElement();

                builder.OpenElement(23, "div");
                // The list is always rendered; opening and closing only switch the class between
                // show and hidden.
                builder.AddAttribute(24, "class", "dropdown-container model-dropdown " + (dropdownOpen ? "show" : "hidden"));
                builder.AddAttribute(25, "b-yqbubsur5v");

                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "id", "import-new-ollama-btn");
                // The Bootstrap data attributes open the import modal in the browser, while the
                // click also raises OpenModels for the parent.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBrowseModelsClick()));
                builder.AddAttribute(30, "class", " btn btn-primary");
                builder.AddAttribute(31, "data-bs-toggle", "modal");
                builder.AddAttribute(32, "data-bs-target", "#ollama-import-modal");
                builder.AddAttribute(33, "b-yqbubsur5v");
                builder.AddMarkupContent(34, "\n                    Download New Model  <i class=\"fi-br-download\" b-yqbubsur5v></i>");
                builder.CloseElement();

                // Sorted by name on each render; the stored list keeps the order the API returned.
                foreach (var m in models.OrderBy(model => model.Name)) {
                    // A model counts as running only when a running entry matches both name and
                    // digest, so the same name with another digest is not marked. With no running
                    // list, nothing is marked.
                    bool isRunning = running_models?.Exists(x => m.Name == x.Name && x.Digest == m.Digest) == true;

                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "model-dropdown-item" + (isRunning ? " running" : ""));
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectModel(m)));
                    builder.AddAttribute(38, "b-yqbubsur5v");

                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "chat-model-name");
                    builder.AddAttribute(41, "b-yqbubsur5v");
                    builder.AddContent(42, m.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(43, "\n                        ");

                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "chat-model-description");
                    builder.AddAttribute(46, "b-yqbubsur5v");
                    // Uses decimal units from FormatBytes, e.g. 4_700_000_000 bytes shows as "4.70
                    // GB".
                    builder.AddContent(47, FormatBytes(m.Size));
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            else {
                builder.AddMarkupContent(48, "<p b-yqbubsur5v>No models found.</p>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender) {
            if (!firstRender) {
                return;
            }
            // The loading text is rendered before the script call and the network request start.
            loading = true;
            await InvokeAsync(StateHasChanged);
            try {
                try {
                    dotNetRef = DotNetObjectReference.Create(this);
                    await JSRuntime.InvokeVoidAsync("GLOBAL.SetDotnetReference", dropdownId, dotNetRef);
                    // Set only after the script call succeeds; if it throws, toggling stays
                    // disabled and the error text is shown.
                    isJsReferenceReady = true;

                    var h = Health.Get(HealthDomain.Ollama);
                    // Any level other than Healthy skips the request. The return still runs the
                    // finally block, so loading is cleared.
                    if (h.Level != HealthLevel.Healthy) {
                        _loadError = h.Error ?? "Ollama server not reachable.";
                        return;
                    }

                    using var shortCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // The linked token fires after three seconds or when Dispose cancels cts. Both
                    // cases end in the timed-out message.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, shortCts.Token);

                    await LoadModelsAsync(linked.Token);
                }
                catch (OperationCanceledException) {
                    _loadError = "Model list request timed out.";
                }
                catch (Exception ex) {
                    _loadError = "Couldn't fetch models: " + ex.Message;
                }
            }
            finally {
                loading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task ToggleDropdown() {
            if (!isJsReferenceReady || !string.IsNullOrEmpty(_loadError)) {
                return;
            }
            dropdownOpen = !dropdownOpen;
            await JSRuntime.InvokeVoidAsync("GLOBAL.SetOpenDropdownId", dropdownOpen ? dropdownId : null);
        }

        /// <summary>
        /// Closes the dropdown.
        /// Triggered by external JS if the user clicks outside the dropdown.
        /// </summary>
        [JSInvokable("HandleOutsideClick")]
        public void HandleOutsideClick(string dropdownId) {
            if (this.dropdownId == dropdownId) {
                dropdownOpen = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Shared by every load and cancelled only in Dispose.
        /// </summary>
        private readonly CancellationTokenSource cts = new();
        private DotNetObjectReference<ModelDropdown>? dotNetRef;
        private bool isJsReferenceReady;
        private bool dropdownOpen;

        private List<Model>? models;
        private List<RunningModel>? running_models;
        private bool loading;
        /// <summary>
        /// Matches the element id given to the header, and is the id exchanged with the page
        /// script.
        /// </summary>
        private string dropdownId => "current-model";

        private string FormatBytes(long bytes) {
            // Thresholds are powers of 1000, not 1024: 1_500_000 gives "1.50 MB", 999 gives "999
            // B".
            if (bytes >= 1_000_000_000) return $"{bytes / 1_000_000_000.0:F2} GB";
            if (bytes >= 1_000_000) return $"{bytes / 1_000_000.0:F2} MB";
            if (bytes >= 1_000) return $"{bytes / 1_000.0:F2} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Read from ClientState on every use, so a client replaced there is used by the next load.
        /// </summary>
        private IOllamaApiClient Client => ClientState.OllamaClient;

        private async Task LoadModelsAsync(CancellationToken token) {
            // Ask the Ollama API for the local and running models
            var modelsEnumerable = await Client.ListLocalModelsAsync(token);
            // The two requests run one after the other under the same token, so the three-second
            // limit covers both. Both finish before either field is assigned, so a failure leaves
            // the previous lists in place.
            var runningModelEnumerable = await Client.ListRunningModelsAsync(token);

            running_models = runningModelEnumerable.ToList();

            models = modelsEnumerable.ToList();

            // If the chosen name is missing, the first model in API order replaces it. For
            // example, "a" with models ["c", "b"] becomes "c". An empty list keeps the old name,
            // and a blank name is left as it is. The parent is not told of this change.
            if (!string.IsNullOrWhiteSpace(SelectedModel)
                && models.All(m => m.Name != SelectedModel)) {
                SelectedModel = models.FirstOrDefault()?.Name ?? SelectedModel;
            }
        }

        /// <summary>
        /// Explicitly refreshes the list of models.
        /// </summary>
        public async Task RefreshAsync() {
            // Reset state so the list is rebuilt from Ollama
            loading = true;
            // Clearing the error here also re-enables toggling. This path neither checks health
            // nor registers the script reference.
            _loadError = null;
            await InvokeAsync(StateHasChanged);

            try {
                using var shortCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, shortCts.Token);
                await LoadModelsAsync(linked.Token);
            }
            catch (OperationCanceledException) {
                _loadError = "Model list request timed out.";
            }
            catch (Exception ex) {
                _loadError = "Couldn't fetch models: " + ex.Message;
            }
            finally {
                loading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task SelectModel(Model m) {
            // Update your app config…
            ClientState.Config.AssistantModel.ModelId = m.Name;
            ClientState.OllamaClient.SelectedModel = m.Name;

            // Notify parent component to update whatever state it holds
            await OnSelect.InvokeAsync(m);

            // Re-render this dropdown to reflect the new selection
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnBrowseModelsClick() {
            await OpenModels.InvokeAsync();
        }

        public void Dispose() {
            // Not awaited, so Dispose does not wait for the script. Cancelling cts stops any list
            // request still running, and disposing the reference releases this component.
            JSRuntime.InvokeVoidAsync("GLOBAL.RemoveDotnetReference", dropdownId);
            // Any list request still running stops, and the disposed reference no longer lets
            // script call into this component.
            cts.Cancel();
            dotNetRef?.Dispose();
        }
    }
}
