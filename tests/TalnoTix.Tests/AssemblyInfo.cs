using Avalonia;
using Avalonia.Headless;

// The screen tests point HOME and XDG_DATA_HOME at a folder of their own, so nothing runs in
// parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(TalnoTix.Tests.TestAppBuilder))]

namespace TalnoTix.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TalnoTix.src.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
