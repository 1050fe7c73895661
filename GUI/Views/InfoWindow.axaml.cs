/*
 * Message dialog that keeps a string as its DataContext; the OK button closes it with result true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GUI.Views;

public partial class InfoWindow : Window
{
    public string Message
    {
        // Write-only setter: the string itself replaces any earlier DataContext, so only the
        // latest message is kept.
        set { DataContext = value; }
    }
    public InfoWindow()
    {
        InitializeComponent();
    }
    
    public void BtnOkClicked(object sender, RoutedEventArgs e){
        this.Close(true);
    }
}
