using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NVR.App.ViewModels;
using NVR.Core.Entities;

namespace NVR.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        _refreshTimer.Tick += (_, _) => _viewModel.RefreshSlots();
        _refreshTimer.Start();
    }

    /// <summary>Gives the slot grid GridSize rows and columns, now and whenever the size changes.</summary>
    private void OnSlotGridLoaded(object sender, RoutedEventArgs e)
    {
        var grid = (Grid)sender;
        void Layout()
        {
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            for (var i = 0; i < _viewModel.GridSize; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
        }

        Layout();
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.GridSize)) Layout();
        };
    }

    private async void OnSlotCameraSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: ViewSlotViewModel slot, SelectedItem: Camera camera } comboBox)
        {
            comboBox.SelectedItem = null;
            await _viewModel.AssignCameraAsync(slot, camera);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _refreshTimer.Stop();
        base.OnClosed(e);
    }
}
