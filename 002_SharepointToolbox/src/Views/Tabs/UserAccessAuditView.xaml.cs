/*
 * Binds the injected view model and routes two list gestures to its commands: choosing a search
 * result adds that user, and double-clicking a directory row selects that user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class UserAccessAuditView : UserControl
{
    public UserAccessAuditView(UserAccessAuditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void SearchResultsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox listBox) return;
        if (listBox.SelectedItem is not GraphUserResult selected) return;
        var vm = (UserAccessAuditViewModel)DataContext;
        if (vm.AddUserCommand.CanExecute(selected))
            vm.AddUserCommand.Execute(selected);
        // Clearing the selection lets the same result be chosen again, because SelectionChanged
        // does not fire for an item that is already selected; this reassignment re-enters the
        // handler, which then returns at the type check.
        listBox.SelectedItem = null;
    }

    private void DirectoryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg) return;
        if (dg.SelectedItem is not GraphDirectoryUser user) return;
        var vm = (UserAccessAuditViewModel)DataContext;
        if (vm.SelectDirectoryUserCommand.CanExecute(user))
            vm.SelectDirectoryUserCommand.Execute(user);
    }
}
