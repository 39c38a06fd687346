// Stand-in for MAUI's BlazorWebView (assembly Microsoft.AspNetCore.Components.WebView.Maui), which
// needs the MAUI workload that these machines lack. It holds the host page and root components that
// the app sets; it shows nothing itself. examples/BelreRex.Web does the web view's part here.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>A view that would show Blazor components in a native web view.</summary>
public class BlazorWebView : View
{
    /// <summary>The path of the host page, relative to the app's files.</summary>
    public string? HostPage { get; set; }

    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
}

/// <summary>A component that the web view renders at the element that <see cref="Selector"/> matches.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the services of the Blazor web view, handing on to the served WebView package.</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
}
