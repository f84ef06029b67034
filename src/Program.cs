/*
 * Starts the program: builds the Avalonia app with the Inter font and runs it with the classic
 * desktop lifetime, handing on the command-line arguments (an optional settings file path).
 */
using System;
using Avalonia;

namespace LINPixCtrlMulti;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
