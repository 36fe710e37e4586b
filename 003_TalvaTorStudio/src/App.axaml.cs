/*
 * Starts the desktop UI by choosing, from saved configuration, between the connection window and
 * the main workspace, and swaps between them afterwards. Each swap makes the new window the
 * lifetime's main window, shows it, and only then closes the previous one. Both the reconnect
 * request and the connected callback post their window change to the UI thread, so it runs there
 * whichever thread raised them.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.ViewModels;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio
{
    public class App : Avalonia.Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime is handled; under any other lifetime no window is
            // opened here.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Escuchar si se pide reconexión
                AppSession.ReconnectRequested += () =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        OpenConnectWindow(desktop));
                };

                var cfg = StudioConfig.Load();
                // A saved configuration skips the connection screen and opens the workspace
                // directly.
                if (cfg.IsConfigured)
                    OpenMainWindow(desktop);
                else
                    OpenConnectWindow(desktop);
            }

            base.OnFrameworkInitializationCompleted();
        }

        private void OpenConnectWindow(IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm     = new ConnectViewModel();
            var window = new ConnectWindow { DataContext = vm };
            // Once connected, the workspace replaces this connection window.
            vm.OnConnected = () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    OpenMainWindow(desktop));
            // As in OpenMainWindow: the window being left (the workspace, after a logout) closes
            // once the connect window is shown.
            var old = desktop.MainWindow;
            desktop.MainWindow = window;
            window.Show();
            old?.Close();
        }

        private void OpenMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The current window is captured before replacement. Showing the new window before
            // closing the old one keeps a window open, so a shutdown triggered by the main or last
            // window closing does not fire.
            var old = desktop.MainWindow;
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel()
            };
            desktop.MainWindow.Show();
            old?.Close();
        }
    }
}
