using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NVR.Core.Entities;
using NVR.Core.Interfaces;

namespace NVR.App.ViewModels;

/// <summary>
/// The Users screen: lists users and deletes them; adding and editing happen in the dialog that
/// the view opens on EditRequested.
/// </summary>
public partial class UsersViewModel : ObservableObject
{
    private readonly IAuthService _authService;

    public UsersViewModel(IAuthService authService)
    {
        _authService = authService;
    }

    public ObservableCollection<User> Users { get; } = new();

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>Raised with the user to edit, or null to add one.</summary>
    public event EventHandler<User?>? EditRequested;

    [RelayCommand]
    private async Task LoadAsync()
    {
        var users = await _authService.GetAllUsersAsync();
        Users.Clear();
        foreach (var user in users)
        {
            Users.Add(user);
        }
    }

    [RelayCommand]
    private void Add() => EditRequested?.Invoke(this, null);

    [RelayCommand]
    private void Edit(User? user)
    {
        if (user is not null)
        {
            EditRequested?.Invoke(this, user);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(User? user)
    {
        if (user is null) return;

        ErrorMessage = null;
        try
        {
            await _authService.DeleteUserAsync(user.Id);
        }
        catch (InvalidOperationException ex)
        {
            // The service refuses to remove the last enabled Admin.
            ErrorMessage = ex.Message;
            return;
        }
        await LoadAsync();
    }
}
