/*
 * Confirmation dialog: the OK button closes it with result true and the Cancel button with false,
 * and that value becomes the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GUI.Views;

public partial class BurnAlertWindow : Window
{
    public BurnAlertWindow()
    {
        InitializeComponent();
    }
    
    public void BtnOkClicked(object sender, RoutedEventArgs e){
        this.Close(true);
    }

    public void BtnCancelClicked(object sender, RoutedEventArgs e){
        this.Close(false);
    }
}
