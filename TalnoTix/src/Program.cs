using Avalonia;
using System;

namespace TalnoTix;

/// <summary>
/// Entry point for the desktop build. The STA attribute on Main sets the thread apartment that
/// platform UI and clipboard APIs on Windows expect.
/// </summary>
internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-dependent code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<src.Desktop.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
