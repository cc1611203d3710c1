/*
 * Builds in code a small always-on-top WPF chat window with a read-only transcript above an input
 * box and a send button. Both the button and the Enter key go through SendAsync. SendAsync checks
 * the text with ChatWire.Message, calls the supplied send delegate, and appends to the transcript
 * only after the send succeeds. Received text is shown by calling Append. A user close only hides
 * the window; End closes it for good.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DokuView.Services;

namespace DokuView;

internal sealed class SessionChatWindow : Window
{
    readonly TextBox _transcript;
    readonly TextBox _input;
    /// <summary>
    /// Delivers the text; if it throws, SendAsync puts the message back into the input box.
    /// </summary>
    readonly Func<string, Task> _send;
    readonly List<string> _lines;
    bool _ending;

    internal SessionChatWindow(Func<string, Task> send)
    {
        _transcript = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.White,
            Foreground = Brushes.Black,
            BorderBrush = new SolidColorBrush(Color.FromRgb(215, 215, 215)),
            FontSize = 13,
            Padding = new Thickness(8),
        };
        _input = new TextBox
        {
            Background = Brushes.White,
            Foreground = Brushes.Black,
            BorderBrush = new SolidColorBrush(Color.FromRgb(165, 165, 165)),
            FontSize = 13,
            Padding = new Thickness(7, 4, 7, 4),
            MaxLength = ChatWire.MaxTextBytes,
        };
        _lines = [];
        _send = send;

        Title = "DokuView · Chat della sessione";
        Width = 330; Height = 225; MinWidth = 300; MinHeight = 190;
        Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        var grid = new Grid { Margin = new Thickness(12) };
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = new GridLength(40) });
        Grid.SetRow(_transcript, 0); grid.Children.Add(_transcript);

        var composer = new Grid { Margin = new Thickness(0, 9, 0, 0) };
        composer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        composer.ColumnDefinitions.Add(new() { Width = new GridLength(70) });
        Grid.SetColumn(_input, 0); composer.Children.Add(_input);
        var sendButton = new Button
        {
            Content = "Invia",
            Background = Red,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(sendButton, 1); composer.Children.Add(sendButton);
        sendButton.Click += async (_, _) => await SendAsync();
        _input.KeyDown += async (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Marking the key handled stops the TextBox from handling Enter itself.
            e.Handled = true;
            await SendAsync();
        };
        Grid.SetRow(composer, 1); grid.Children.Add(composer);
        Content = grid;
        // A close by the user is cancelled and the window is hidden, keeping the transcript for a
        // later Open; only End lets the close go through.
        Closing += (_, e) => { if (!_ending) { e.Cancel = true; Hide(); } };
    }

    internal void Open()
    {
        Show();
        Activate();
        _input.Focus();
    }

    internal void Append(string sender, string text)
    {
        // Only the latest 100 entries are kept; the whole text is rebuilt each time, with a blank
        // line between entries.
        _lines.Add($"{sender}: {text}");
        while (_lines.Count > 100) _lines.RemoveAt(0);
        _transcript.Text = string.Join("\n\n", _lines);
        _transcript.ScrollToEnd();
    }

    async Task SendAsync()
    {
        var message = _input.Text.Trim();
        // Text that is empty after trimming, or over 2048 UTF-8 bytes, is ignored silently and
        // left in the box.
        if (ChatWire.Message(message) is null) return;
        // Clearing before the await means a second Enter during sending finds an empty box and
        // does nothing.
        _input.Clear();
        try
        {
            await _send(message);
            // The message is shown as sent by "Tu" only after the delegate completes.
            Append("Tu", message);
        }
        catch (Exception ex)
        {
            _input.Text = message;
            MessageBox.Show(this, ex.Message, "Chat DokuView");
        }
        _input.Focus();
    }

    internal void End()
    {
        // Setting the flag before Close lets the Closing handler allow the close.
        _ending = true;
        Close();
    }

    static readonly SolidColorBrush Red = new(Color.FromRgb(184, 36, 43));
}
