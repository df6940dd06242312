/*
 * Dialog that passes typed text to a caller's callback, closing on success and showing an error
 * otherwise.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BelvaDor.Views;

public partial class SendTextWindow : Window
{
    private readonly Func<string, bool>? _sendText;

    public SendTextWindow()
    {
        InitializeComponent();
        Opened += (_, _) => TextToSend.Focus();
        // Each edit enables Send only while the box holds text.
        TextToSend.TextChanged += (_, _) => SendButton.IsEnabled =
            !string.IsNullOrEmpty(TextToSend.Text);
    }

    public SendTextWindow(Func<string, bool> sendText) : this() => _sendText = sendText;

    private void OnSend(object? sender, RoutedEventArgs e)
    {
        var text = TextToSend.Text;
        if (string.IsNullOrEmpty(text)) return;
        // A false result or a missing callback leaves the window open with the error shown, so the
        // user can retry.
        if (_sendText?.Invoke(text) == true) { Close(); return; }
        SendError.IsVisible = true;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
