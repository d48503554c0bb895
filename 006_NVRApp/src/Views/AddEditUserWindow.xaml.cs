using System.Windows;
using NVR.App.ViewModels;

namespace NVR.App.Views;

public partial class AddEditUserWindow : Window
{
    public AddEditUserWindow(AddEditUserViewModel viewModel)
    {
        InitializeComponent();
        DataContext = ViewModel = viewModel;
        ViewModel.Saved += (_, _) => DialogResult = true;
    }

    public AddEditUserViewModel ViewModel { get; }

    /// <summary>PasswordBox offers no binding, so the typed password is handed on here.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => ViewModel.Password = PasswordBox.Password;
}
