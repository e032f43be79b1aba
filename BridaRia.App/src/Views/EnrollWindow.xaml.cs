/*
 * Binds the enrollment view model and routes window events to it. On load, a remote request
 * activates the window and starts capture at once; otherwise the search box takes focus and a
 * first search runs if there are no results yet. Escape does nothing during a capture, while the
 * close button and the Closing event cancel the capture before the window goes.
 */
using System.Windows;
using System.Windows.Input;
using BridaRia.App.ViewModels;

namespace BridaRia.App.Views;

public partial class EnrollWindow : Window
{
    private readonly EnrollViewModel _vm;

    public EnrollWindow(EnrollViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;

        Loaded += async (_, _) =>
        {
            // Un pedido remoto pone en marcha la captura solo; la ventana se
            // activa antes para tomar el foco.
            if (_vm.IsRemoteRequest)
            {
                Activate();
                if (_vm.StartCaptureCommand.CanExecute(null))
                {
                    _vm.StartCaptureCommand.Execute(null);
                }
                return;
            }

            SearchBox.Focus();
            if (_vm.Results.Count == 0)
            {
                await _vm.SearchAsync();
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_vm.IsCapturing)
            {
                Close();
            }
        };
        Closed += (_, _) => _vm.OnWindowClosed();
        Closing += (_, _) =>
        {
            if (_vm.IsCapturing)
            {
                _vm.CancelCaptureCommand.Execute(null);
            }
        };
    }

    private async void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Text changes before Loaded run no search, because the Loaded handler runs the first
        // search itself.
        if (IsLoaded)
        {
            await _vm.SearchAsync();
        }
    }

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.StartCaptureCommand.CanExecute(null))
        {
            _vm.StartCaptureCommand.Execute(null);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.IsCapturing)
        {
            _vm.CancelCaptureCommand.Execute(null);
        }
        Close();
    }
}
