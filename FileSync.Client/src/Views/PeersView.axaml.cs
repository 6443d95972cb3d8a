/*
 * Code-behind of a user control that only loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FileSync.Client.Views;

public partial class PeersView : UserControl
{
    public PeersView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
