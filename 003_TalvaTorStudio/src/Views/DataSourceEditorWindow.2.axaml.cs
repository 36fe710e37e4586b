/*
 * Saves a text box's contents through the caller's apply callback once typing pauses or focus
 * leaves, using one lazily created timer per box.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalvaTor.Studio.Views;

public partial class DataSourceEditorWindow : Window
{
    public static Action? OnAnyEdit;

    // Persists the text after focus leaves the box or after 400 ms without typing.
    public static void AttachPersist(TextBox tb, Action<string?> apply)
    {
        // Empty or null text reaches apply as null, so a cleared box stores no value.
        void Persist() => apply(string.IsNullOrEmpty(tb.Text) ? null : tb.Text);

        DispatcherTimer? timer = null;
        tb.TextChanged += (_, _) =>
        {
            timer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400),
                IsEnabled = false,
            };
            // Removing before adding keeps a single Tick handler attached, however many keystrokes
            // arrive.
            timer.Tick -= Tick;
            timer.Tick += Tick;
            void Tick(object? s, EventArgs a)
            {
                // Stopping and unhooking here makes each typing pause persist only once.
                timer!.IsEnabled = false;
                timer.Tick -= Tick;
                Persist();
            }
            // Turning the timer off and on restarts the 400 ms countdown, so saving waits for the
            // last keystroke.
            timer.IsEnabled = false;
            timer.IsEnabled = true;
        };
        tb.LostFocus += (_, _) => Persist();
    }

    public DataSourceEditorWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
