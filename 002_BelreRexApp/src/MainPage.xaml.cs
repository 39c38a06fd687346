/*
 * Points the page's Blazor web view at the bundled host HTML and mounts the Routes component
 * inside it.
 */
using BelreRex.UI;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace BelreRex.App;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        // Runs first because it builds BlazorView from the XAML, which the lines below configure.
        InitializeComponent();

        BlazorView.HostPage = "wwwroot/index.html";
        BlazorView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Routes) });
    }
}
