/*
 * Code-behind for the support view; it only loads its markup.
 */
namespace BelvaDor.Views;

public partial class SupportPage : Avalonia.Controls.UserControl
{
    public SupportPage()
    {
        InitializeComponent();
    }
}
