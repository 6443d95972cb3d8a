/*
 * User control whose visual content is loaded from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FileSync.Client.Views
{
    public partial class FilesView : UserControl
    {
        public FilesView()
        {
            // Child controls declared in the markup exist only after this runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
