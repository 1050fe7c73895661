/*
 * Starts the Avalonia app on the detected platform, with the Inter font and ReactiveUI, under the
 * classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace GUI;

class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI();
}
