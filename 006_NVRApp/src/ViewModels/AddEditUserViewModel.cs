using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NVR.Core.Entities;
using NVR.Core.Enums;
using NVR.Core.Interfaces;

namespace NVR.App.ViewModels;

/// <summary>
/// The add/edit user dialog. A new user gets a username and a password (and starts enabled); an
/// existing one keeps its username, and an empty password keeps the current one.
/// </summary>
public partial class AddEditUserViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private int? _userId;

    public AddEditUserViewModel(IAuthService authService)
    {
        _authService = authService;
    }

    public bool IsNew => _userId is null;

    public string Title => IsNew ? "Add User" : "Edit User";

    public IReadOnlyList<Role> Roles { get; } = Enum.GetValues<Role>();

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private Role _role = Role.User;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>Raised once the user was saved, so the dialog closes with DialogResult true.</summary>
    public event EventHandler? Saved;

    public void InitializeForAdd() => Initialize(null, string.Empty, Role.User, true);

    public void InitializeForEdit(User user) => Initialize(user.Id, user.Username, user.Role, user.IsEnabled);

    private void Initialize(int? userId, string username, Role role, bool isEnabled)
    {
        _userId = userId;
        Username = username;
        Password = string.Empty;
        Role = role;
        IsEnabled = isEnabled;
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsNew && string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = "Enter a username.";
            return;
        }
        if (IsNew && string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Enter a password.";
            return;
        }

        try
        {
            if (_userId is int userId)
                await _authService.UpdateUserAsync(userId, Role, IsEnabled, Password);
            else
                await _authService.CreateUserAsync(Username, Password, Role);
        }
        catch (InvalidOperationException ex)
        {
            // Duplicate usernames and the last-Admin guard are refused by the service.
            ErrorMessage = ex.Message;
            return;
        }

        ErrorMessage = null;
        Saved?.Invoke(this, EventArgs.Empty);
    }
}
