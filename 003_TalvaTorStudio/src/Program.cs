/*
 * Entry point: builds the service container, then hands control to Avalonia's desktop lifetime.
 */
using Avalonia;
using System;

using TalvaTor.Studio.Services;

namespace TalvaTor.Studio
{
    sealed class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Runs first so the container exists before any window is created.
            AppServices.Initialize();

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
