/*
 * Code-behind that hooks the view model's EditRequested event on each data context change, opens a
 * container-resolved add/edit user dialog per request, and reloads through LoadCommand on load and
 * after an accepted dialog.
 */
using NVR.App.ViewModels;
using NVR.Core.Entities;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace NVR.App.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from opening dialogs for this view.
        if (e.OldValue is UsersViewModel oldVm)
        {
            oldVm.EditRequested -= OnEditRequested;
        }

        if (e.NewValue is UsersViewModel newVm)
        {
            newVm.EditRequested += OnEditRequested;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is UsersViewModel vm)
        {
            // The returned task is discarded, so this handler does not wait for the load to
            // finish.
            _ = vm.LoadCommand.ExecuteAsync(null);
        }
    }

    private void OnEditRequested(object? sender, User? user)
    {
        var window = App.Services.GetRequiredService<AddEditUserWindow>();
        
        // A null user selects add mode; otherwise the dialog is prefilled for that user.
        if (user == null)
        {
            window.ViewModel.InitializeForAdd();
        }
        else
        {
            window.ViewModel.InitializeForEdit(user);
        }
        
        window.Owner = Window.GetWindow(this);
        
        // Only an explicit true result reloads; cancelling or closing leaves the list unchanged.
        if (window.ShowDialog() == true)
        {
            if (DataContext is UsersViewModel vm)
            {
                _ = vm.LoadCommand.ExecuteAsync(null);
            }
        }
    }
}
