/*
 * Main window that connects its view model to the UI. It loads the XAML, stores the named
 * controls, and on each activation registers handlers for the view model's interactions: the
 * firmware file picker, the burn confirmation dialog and the info dialog. On activation it also
 * gives the view model the named controls and the window's buttons.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using GUI.ViewModels;
using ReactiveUI;

namespace GUI.Views
{
    public class MainWindow : ReactiveWindow<MainWindowViewModel>
    {
        internal Image scanCompletedImg;
        internal DataGrid dataGrid;
        internal TextBlock infoBlock;
        internal TextBlock warningInfoBlock;
        internal ProgressBar progressBar;

        public MainWindow()
        {
            InitializeComponent();
            // The disposable handed to d removes this handler registration when the window
            // deactivates, so handlers do not pile up across activations.
            this.WhenActivated(d => d(ViewModel!.FirmwarePath.RegisterHandler(async interaction =>
            {
                var storageProvider = GetTopLevel(this)?.StorageProvider;

                var result = await storageProvider!.OpenFilePickerAsync( new FilePickerOpenOptions()
                {
                    Title             = Application.Current.Resources["wndChoseFirmwareTitle"].ToString(),
                    AllowMultiple     = false,
                    FileTypeFilter    = new[] { new FilePickerFileType("ABAR пакет") { Patterns = new[] { "*.acbf" } } }
                });

                // FirstOrDefault gives the view model null when the picker returns no file, as on
                // cancel.
                interaction.SetOutput(result.FirstOrDefault());
            })));


            this.WhenActivated(d => { ViewModel.InfoBlock        = this.FindControl<TextBlock>("infoBlock"); });        // passing initialized control to view model
            this.WhenActivated(d => { ViewModel.WarningInfoBlock = this.FindControl<TextBlock>("warningInfoBlock"); }); // passing initialized control to view model
            this.WhenActivated(d => { ViewModel.ScanCompletedImg = this.FindControl<Image>("scanCompletedImg"); });       // passing initialized control to view model
            this.WhenActivated(d => { ViewModel.ProgressBar      = this.FindControl<ProgressBar>("progressBar"); });     // passing initialized control to view model

            // The LINQ query is lazy, so the visual tree is walked each time the view model
            // enumerates it, not here.
            this.WhenActivated(d => { ViewModel.CriticalInputs = this.GetVisualDescendants().OfType<Button>(); }); //passing the all buttons from main window to viewmodel

            this.WhenActivated(d => { d(ViewModel!.BurnAlert.RegisterHandler(async interaction =>
            {
                var dialog = new BurnAlertWindow();
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                var result = await dialog.ShowDialog<bool>(this); // open a new window

                // The bool the dialog closed with becomes the answer the view model awaits.
                interaction.SetOutput(result);
            })); });

            this.WhenActivated(d => { d(ViewModel!.ChooseFirmwareAlert.RegisterHandler(async interaction =>
            {
                var dialog = new InfoWindow { Message = interaction.Input};
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                await dialog.ShowDialog(this); // open a new window

                // Unit only tells the waiting view model that the dialog has been closed.
                interaction.SetOutput(System.Reactive.Unit.Default);
            })); });
        }

        /// <summary>
        /// With loadXaml false the lookups use whatever name scope already exists; each field is
        /// null when no scope or match is found.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            scanCompletedImg = this.FindNameScope()?.Find<Image>("scanCompletedImg");
            dataGrid         = this.FindNameScope()?.Find<DataGrid>("dataGrid");
            infoBlock        = this.FindNameScope()?.Find<TextBlock>("infoBlock");
            warningInfoBlock = this.FindNameScope()?.Find<TextBlock>("warningInfoBlock");
            progressBar      = this.FindNameScope()?.Find<ProgressBar>("progressBar");
        }
    }
}
