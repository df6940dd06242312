using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace BelvaDor.Views;

public partial class SupportPage : Avalonia.Controls.UserControl
{
    public SupportPage()
    {
        InitializeComponent();
    }
}
