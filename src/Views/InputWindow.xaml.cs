/*
 * Shows a modal text prompt: Ask fills in the prompt and the preselected initial text and returns
 * the text only when OK set DialogResult, otherwise null.
 */
using System.Windows;

namespace S3Explorer.Views;

/// <summary>Pide un texto; null si se cancela.</summary>
public partial class InputWindow : Window
{
    private InputWindow()
    {
        InitializeComponent();
    }

    public static string? Ask(Window owner, string title, string prompt, string initial)
    {
        var dialog = new InputWindow { Owner = owner, Title = title };
        dialog.TxtPrompt.Text = prompt;
        dialog.TxtValue.Text = initial;
        dialog.TxtValue.SelectAll();
        dialog.TxtValue.Focus();
        return dialog.ShowDialog() == true ? dialog.TxtValue.Text : null;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
