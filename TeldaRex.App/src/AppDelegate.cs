/*
 * iOS application delegate, registered by name, whose MAUI app comes from
 * MauiProgram.CreateMauiApp.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace TeldaRex.App;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
