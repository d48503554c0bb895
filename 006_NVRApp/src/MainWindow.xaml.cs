/*
 * Shows the dashboard for MainViewModel. A two-second DispatcherTimer asks the view model to
 * refresh its slots. The slot Grid is rebuilt to GridSize rows and columns whenever GridSize
 * changes. Picking a camera in a slot's ComboBox hands it to the view model.
 */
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
    private Grid? _slotGrid;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        _refreshTimer.Tick += (_, _) => _viewModel.RefreshSlots();
        _refreshTimer.Start();
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.GridSize)) LayoutSlotGrid();
        };
    }

    /// <summary>Gives the slot grid GridSize rows and columns, now and whenever the size changes.</summary>
    private void OnSlotGridLoaded(object sender, RoutedEventArgs e)
    {
        _slotGrid = (Grid)sender;
        LayoutSlotGrid();
    }

    private void LayoutSlotGrid()
    {
        // A GridSize change that arrives before the grid loads is skipped here; OnSlotGridLoaded
        // lays the grid out once it exists.
        if (_slotGrid is null) return;
        _slotGrid.RowDefinitions.Clear();
        _slotGrid.ColumnDefinitions.Clear();
        // For example, a GridSize of 3 gives 3 rows and 3 columns, which makes 9 cells.
        for (var i = 0; i < _viewModel.GridSize; i++)
        {
            _slotGrid.RowDefinitions.Add(new RowDefinition());
            _slotGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }
    }

    private async void OnSlotCameraSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: ViewSlotViewModel slot, SelectedItem: Camera camera } comboBox)
        {
            // Clearing the selection makes the ComboBox a one-shot picker, so the same camera can
            // be chosen again. The SelectionChanged this raises carries no Camera, so the pattern
            // above skips it.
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
