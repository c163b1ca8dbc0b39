using System.Windows;
using System.Windows.Controls;
using Vigil.Core.ClosedLid;

namespace Vigil.App;

/// <summary>
/// A plain modal window owned by the panel. The panel counts its owned windows and stays open
/// while one is up.
/// </summary>
internal static class DisclosureDialog
{
    /// <summary>
    /// True only when the user presses the confirm button.
    /// </summary>
    public static bool Confirm(Window owner, Disclosure disclosure) => Open(owner, disclosure, confirm: true);

    public static void Show(Window owner, Disclosure disclosure) => Open(owner, disclosure, confirm: false);

    private static bool Open(Window owner, Disclosure disclosure, bool confirm)
    {
        var dialog = new Window
        {
            Title = disclosure.Title,
            Owner = owner,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.SourceInitialized += (_, _) => Theme.ApplyTitleBar(dialog);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        if (confirm)
        {
            var confirmButton = new Button { Content = disclosure.ConfirmLabel, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
            confirmButton.Click += (_, _) => dialog.DialogResult = true;
            buttons.Children.Add(confirmButton);
        }
        // IsCancel closes the dialog without a result, as Escape and the title bar's close do.
        buttons.Children.Add(new Button { Content = confirm ? "Cancel" : "Close", IsCancel = true, IsDefault = !confirm, MinWidth = 80 });

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(new TextBlock { Text = disclosure.Title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = disclosure.Text, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(buttons);
        dialog.Content = content;

        return dialog.ShowDialog() == true;
    }
}
