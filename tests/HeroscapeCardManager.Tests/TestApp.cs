/*
 * Builds the program's own App on the headless platform with real Skia drawing and ReactiveUI, and
 * runs tests one at a time because they share static state.
 */
using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia.Reactive;
using HeroscapeCardManager.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeroscapeCardManager.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .UseReactiveUI(_ => { });
}
