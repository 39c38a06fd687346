/*
 * Renders the chat sidebar from three parts: a logo header, a ChatHistoryList that shares the
 * current session with the parent, and a footer button that asks the parent to open the settings
 * modal. The sidebar keeps no state of its own. It passes the session value down, and it passes
 * selection changes and the settings request up through its callbacks.
 */
using System;
using System.Threading.Tasks;
using BelreRex.UI.Services.Implementation.Models.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BelreRex.UI.Pages.Chat
{
    public class Sidebar : ComponentBase
    {
        [Parameter] public EventCallback OpenSettingsModalRequested { get; set; }

        [Parameter] public ChatSession CurrentSession { get; set; }

        [Parameter] public EventCallback<ChatSession> CurrentSessionChanged { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "aside");
            // OperatingSystem.IsWindows is checked on every render against the machine running
            // this code, and windowsos is added only there.
            builder.AddAttribute(1, "class", "sidebar " + (OperatingSystem.IsWindows() ? "windowsos" : ""));
            builder.AddMarkupContent(2, "<div class=\"sidebar-logo\"><a href><img src=\"_content/BelreRex.UI/img/logo.png\" id=\"chat-logo-main\">\n            <span id=\"sidebarText\">BelreRex</span></a></div>\n\n    ");

            builder.OpenElement(3, "nav");
            builder.AddAttribute(4, "class", "sidebar-nav");
            builder.OpenComponent<ChatHistoryList>(5);
            builder.AddComponentParameter(6, "CurrentSession", CurrentSession);
            // The parent's callback is forwarded to ChatHistoryList, so a selection made in the
            // list goes straight up to the parent.
            builder.AddComponentParameter(7, "CurrentSessionChanged", EventCallback.Factory.Create<ChatSession>(this, CurrentSessionChanged));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n\n    ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sidebar-footer");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-sidebar-footer");
            // The sidebar opens nothing itself: the click only invokes OpenSettingsModalRequested,
            // and if no parent set it, the invocation does nothing.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSettingsModalRequested.InvokeAsync()));
            builder.AddMarkupContent(14, "<i class=\"fi fi-br-settings\" title=\"Folder containing your model JSON definitions.\"></i>\n\t\t\t   Advanced Settings\n\t\t");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
