/*
 * Binds the profile view model as DataContext, gives it a Yes/No message box owned by this window
 * for confirming app registration, and starts its loading once the window is shown.
 */
using System.Windows;
using SharepointToolbox.Localization;
using SharepointToolbox.ViewModels;

namespace SharepointToolbox.Views.Dialogs
{
    public partial class ProfileManagementDialog : Window
    {
        public ProfileManagementDialog(ProfileManagementViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Returns true only when the user clicks Yes.
            viewModel.ConfirmRegisterApp = msg =>
                MessageBox.Show(this, msg, TranslationSource.Instance["profile.register"],
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
            Loaded += async (_, _) => await viewModel.LoadAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
