using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelvaDor.Views {
    public class MainWindow : Window {
        public MainWindow() {
            InitializeComponent(true);
        }

        /// <summary>
        /// Passing false skips loading the markup; the constructor always loads it.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
