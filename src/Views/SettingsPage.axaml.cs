/*
 * Avalonia user control whose layout comes entirely from its markup.
 */
using Avalonia.Controls;

namespace BelvaDor.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Builds controls from the markup; they don't exist before this.
        InitializeComponent();
    }
}
