using AlmeTia;
using Avalonia;
using Avalonia.Headless;
using LorriLia.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The tests set process-wide variables (XDG_DATA_HOME, DALRATRA_WINE, PATH) and stop client processes by name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorriLia.Tests;

/// <summary>
/// The launcher's App on Avalonia's headless platform.
/// </summary>
public sealed class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
