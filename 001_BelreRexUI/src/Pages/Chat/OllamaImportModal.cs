/*
 * Renders a download dialog, reachable at /models, that lists the models returned by
 * OllamaImportService. A blurred backdrop and the modal itself both gain the show class while
 * isDownloadModalOpen is true, and only OpenDownloadModal and CloseDownloadModal change that flag.
 * The list is fetched once in OnInitializedAsync, and the body shows a loading line until it
 * arrives. Clicking a model's title flips its IsExpanded flag, and the next render adds that
 * model's description and version entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelreRex.UI.Services.Implementation.Ollama;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BelreRex.UI.Pages.Chat
{
    [Route("/models")]
    public class OllamaImportModal : ComponentBase
    {
        /// <summary>
        /// Stays null until OnInitializedAsync completes, and BuildRenderTree uses null, not an
        /// empty list, to choose the loading message. An empty result renders an empty list
        /// instead.
        /// </summary>
        private List<OllamaImportModel> models;
        private bool isDownloadModalOpen;

        [Inject]
        private OllamaImportService ModelService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Sequence numbers passed to the builder are fixed per source position and must not
            // depend on runtime values, because Blazor's diff matches nodes by them. Every model
            // in the loop below reuses 21 to 40, which is how repeated content is expected to be
            // numbered.
            builder.AddAttribute(1, "class", "modal-backdrop blur  " + (isDownloadModalOpen ? "show" : ""));
            builder.CloseElement();
            builder.AddMarkupContent(2, "\n\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "id", "ollama-import-modal");
            builder.AddAttribute(5, "class", "custom-modal " + (isDownloadModalOpen ? "show" : ""));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "custom-modal-content");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "custom-modal-header");
            builder.AddMarkupContent(10, "<h3 class=\"ollama-model-download-h\">Download Ollama Models</h3>\n            ");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "close-btn");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDownloadModal));
            builder.AddMarkupContent(14, "<i class=\"fi-br-cross\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n\n        ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "custom-modal-body");
            if (models == null)
            {
                builder.AddMarkupContent(18, "<p>Loading…</p>");
            }
            else
            {
                builder.OpenElement(19, "ul");
                builder.AddAttribute(20, "class", "model-list");
                foreach (var m in models)
                {
                    builder.OpenElement(21, "li");
                    builder.AddAttribute(22, "class", m.IsExpanded ? "isExpanded" : "");

                    builder.OpenElement(23, "span");
                    // The lambda captures this iteration's m, so each title toggles its own model.
                    // Because the EventCallback's receiver is this component, Blazor re-renders
                    // after the handler runs, so ToggleDropdown does not need to call
                    // StateHasChanged.
                    builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDropdown(m)));
                    builder.AddAttribute(25, "class", "model-title");
                    builder.OpenElement(26, "b");
                    builder.AddContent(27, m.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(28, "\n                                ");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "arrow");
                    builder.AddContent(31, (MarkupString)(m.IsExpanded ? "<i class='fi fi-br-angle-up'></i>" : "<i class='fi fi-br-angle-down'></i>"));
                    builder.CloseElement();
                    builder.CloseElement();

                    // A model whose Dropdowns is null or empty shows nothing extra when expanded,
                    // not even its description. Only its class and arrow change.
                    if (m.IsExpanded && m.Dropdowns?.Any() == true)
                    {
                        builder.OpenElement(32, "div");
                        builder.AddAttribute(33, "class", "model-desc");
                        builder.AddContent(34, m.Description);
                        builder.CloseElement();
                        builder.AddMarkupContent(35, "\n                                ");
                        builder.AddMarkupContent(36, "<h5 class=\"version-text\">Versions</h5>\n                                ");
                        builder.OpenElement(37, "ul");
                        builder.AddAttribute(38, "class", "dd-list");
                        foreach (var d in m.Dropdowns)
                        {
                            builder.OpenElement(39, "li");
                            // Each entry is cast to MarkupString, so it is inserted as HTML
                            // without encoding, unlike m.Name and m.Description above.
                            builder.AddContent(40, (MarkupString)d);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// This is public so a parent holding a reference can show the dialog. StateHasChanged is
        /// needed because a direct call from outside is not an event handler and would not trigger
        /// a render on its own.
        /// </summary>
        public void OpenDownloadModal()
        {
            isDownloadModalOpen = true;
            StateHasChanged();
        }

        public void CloseDownloadModal()
        {
            isDownloadModalOpen = false;
            StateHasChanged();
        }

        /// <summary>
        /// This mutates the model object itself, so the expanded state lives on the
        /// OllamaImportModel instance and lasts only as long as that list.
        /// </summary>
        private void ToggleDropdown(OllamaImportModel model)
        {
            model.IsExpanded = !model.IsExpanded;
        }

        /// <summary>
        /// Runs once at initialization. The first render happens before the await finishes and
        /// shows the loading text, and Blazor renders again when the task completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            models = await ModelService.GetModelsAsync();
        }
    }
}
