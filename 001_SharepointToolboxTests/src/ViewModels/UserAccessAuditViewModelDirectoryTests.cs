/*
 * Unit tests exercise the directory-browsing side of the user access audit view model, using Moq
 * substitutes for every service it takes. Each test gets a fresh view model from CreateViewModel,
 * which makes the directory service mock return a fixed user list and presets the tenant profile
 * field so a load goes ahead. Load tests await TestLoadDirectoryAsync and then read DirectoryUsers
 * and the status properties. The view tests fill DirectoryUsers directly and read
 * DirectoryUsersView to check guest filtering, text filtering, sorting and DirectoryUserCount. The
 * tenant-switch test reaches the view model only through the default messenger, which the
 * constructor resets before every test.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using Microsoft.Extensions.Logging;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using Xunit;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// Tests for the browse directory feature in <see cref="UserAccessAuditViewModel"/>.
/// Covers: IsBrowseMode toggle, directory load/cancel, filtering, sorting,
/// guest filtering, directory selection integration.
/// </summary>
[Trait("Category", "Unit")]
[Collection("StandInTenant")] // resets the process-wide messenger, as other view-model tests do
public class UserAccessAuditViewModelDirectoryTests
{
    /// <summary>
    /// xUnit creates a new instance of the test class for every test method, so this reset runs
    /// once before each test rather than once for the whole class.
    /// </summary>
    public UserAccessAuditViewModelDirectoryTests()
    {
        // Reset the singleton WeakReferenceMessenger to prevent registration leaks
        // between tests.
        WeakReferenceMessenger.Default.Reset();
    }

    /// <summary>
    /// Builds a Member user whose principal name comes from the display name, lowercased with
    /// spaces removed and given the fixed member domain; for example "Alice" gives "alice@" plus
    /// that domain, which the selection tests assert on. Department and job title default to values
    /// the filter tests override.
    /// </summary>
    private static GraphDirectoryUser MakeMember(string name = "Alice", string dept = "IT", string jobTitle = "Engineer") => new(
        DisplayName: name,
        UserPrincipalName: name.ToLower().Replace(" ", "") + "@contoso.com",
        Mail: null,
        Department: dept,
        JobTitle: jobTitle,
        UserType: "Member");

    /// <summary>
    /// Builds a user whose UserType is "Guest", which the IncludeGuests filter keys on. Department
    /// and job title are null, so any text-filter test that includes a guest runs the filter over a
    /// user with missing fields.
    /// </summary>
    private static GraphDirectoryUser MakeGuest(string name = "Bob External") => new(
        DisplayName: name,
        UserPrincipalName: name.ToLower().Replace(" ", "") + "@external.com",
        Mail: null,
        Department: null,
        JobTitle: null,
        UserType: "Guest");

    /// <summary>
    /// Only the view model and the directory and audit mocks are returned. The search and session
    /// mocks stay unconfigured, and Moq's default loose behaviour makes any call on them return
    /// default values.
    /// </summary>
    private static (UserAccessAuditViewModel vm, Mock<IGraphUserDirectoryService> mockDir, Mock<IUserAccessAuditService> mockAudit) CreateViewModel(
        IReadOnlyList<GraphDirectoryUser>? directoryResult = null)
    {
        var mockAudit = new Mock<IUserAccessAuditService>();
        var mockSearch = new Mock<IGraphUserSearchService>();
        var mockSession = new Mock<ISessionManager>();
        var mockDir = new Mock<IGraphUserDirectoryService>();

        // The setup matches any arguments, so whatever URL, flag, progress or token the view model
        // passes, the call returns the given list. A null directoryResult becomes an empty array,
        // so a load with no users supplied still completes with an empty list.
        mockDir.Setup(s => s.GetUsersAsync(
                It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<IProgress<int>?>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync(directoryResult ?? Array.Empty<GraphDirectoryUser>());

        // The directory service is passed by name, and it is the same mock instance returned to
        // the caller, so Verify on mockDir would see the view model's calls.
        var vm = new UserAccessAuditViewModel(
            mockAudit.Object,
            mockSearch.Object,
            mockSession.Object,
            NullLogger<FeatureViewModelBase>.Instance,
            branding: null,
            directory: mockDir.Object);

        // Set a profile so LoadDirectoryAsync doesn't bail early
        vm._currentProfile = new TenantProfile { Name = "Test", TenantUrl = "https://contoso.sharepoint.com", ClientId = "test-client-id" };

        return (vm, mockDir, mockAudit);
    }

    // ------------------------------------------------------------------
    // 1. IsBrowseMode defaults to false
    // ------------------------------------------------------------------

    [Fact]
    public void IsBrowseMode_defaults_to_false()
    {
        var (vm, _, _) = CreateViewModel();
        Assert.False(vm.IsBrowseMode);
    }

    // ------------------------------------------------------------------
    // 2. DirectoryUsers starts empty
    // ------------------------------------------------------------------

    [Fact]
    public void DirectoryUsers_empty_by_default()
    {
        var (vm, _, _) = CreateViewModel();
        Assert.Empty(vm.DirectoryUsers);
    }

    // ------------------------------------------------------------------
    // 3. LoadDirectoryCommand and CancelDirectoryLoadCommand are not null
    // ------------------------------------------------------------------

    [Fact]
    public void LoadDirectoryCommand_and_CancelDirectoryLoadCommand_not_null()
    {
        var (vm, _, _) = CreateViewModel();
        Assert.NotNull(vm.LoadDirectoryCommand);
        Assert.NotNull(vm.CancelDirectoryLoadCommand);
    }

    // ------------------------------------------------------------------
    // 4. LoadDirectoryAsync populates DirectoryUsers
    // ------------------------------------------------------------------

    [Fact]
    public async Task LoadDirectoryAsync_populates_DirectoryUsers()
    {
        var users = new List<GraphDirectoryUser>
        {
            MakeMember("Alice", "IT", "Engineer"),
            MakeMember("Charlie", "IT", "Engineer"),
        };
        var (vm, _, _) = CreateViewModel(users);

        // ReturnsAsync hands back an already completed task, so once this await finishes,
        // DirectoryUsers already holds the mocked users.
        await vm.TestLoadDirectoryAsync();

        // Both users are expected, and neither is a guest, so a guest filter could not explain a
        // missing entry here.
        Assert.Equal(2, vm.DirectoryUsers.Count);
        Assert.Contains(vm.DirectoryUsers, u => u.DisplayName == "Alice");
        Assert.Contains(vm.DirectoryUsers, u => u.DisplayName == "Charlie");
    }

    // ------------------------------------------------------------------
    // 5. LoadDirectoryAsync sets DirectoryLoadStatus to "{n} users loaded"
    // ------------------------------------------------------------------

    [Fact]
    public async Task LoadDirectoryAsync_sets_DirectoryLoadStatus_on_completion()
    {
        var users = new List<GraphDirectoryUser> { MakeMember("Alice", "IT", "Engineer") };
        var (vm, _, _) = CreateViewModel(users);

        await vm.TestLoadDirectoryAsync();

        // The status text pairs the count with a fixed "users" suffix, so a single user gives "1
        // users loaded", and the expected string must match that exactly.
        Assert.Equal("1 users loaded", vm.DirectoryLoadStatus);
    }

    // ------------------------------------------------------------------
    // 6. LoadDirectoryAsync with no profile sets StatusMessage
    // ------------------------------------------------------------------

    [Fact]
    public async Task LoadDirectoryAsync_with_no_profile_sets_StatusMessage()
    {
        var (vm, _, _) = CreateViewModel();
        // Setting the field back to null after CreateViewModel undoes the preset profile, so the
        // load takes its no-profile path.
        vm._currentProfile = null;

        await vm.TestLoadDirectoryAsync();

        Assert.Equal("No tenant profile selected. Please connect first.", vm.StatusMessage);
        Assert.Empty(vm.DirectoryUsers);
    }

    // ------------------------------------------------------------------
    // 7. CancelDirectoryLoad cancels in-flight load
    // ------------------------------------------------------------------

    [Fact]
    public async Task CancelDirectoryLoad_cancels_inflight_load()
    {
        // The test builds its own mock instead of calling CreateViewModel because it needs a
        // service call that stays pending until cancellation rather than one that completes at
        // once.
        var mockDir = new Mock<IGraphUserDirectoryService>();

        // The returned task only completes when the token passed to the service is cancelled.
        mockDir.Setup(s => s.GetUsersAsync(
                It.IsAny<string>(), It.IsAny<bool>(), It.IsAny<IProgress<int>?>(), It.IsAny<CancellationToken>()))
            .Returns<string, bool, IProgress<int>?, CancellationToken>((_, _, _, ct) =>
            {
                // A new completion source is made on every call, so each load waits on its own
                // task tied to its own token.
                var localTcs = new TaskCompletionSource<IReadOnlyList<GraphDirectoryUser>>();
                // TrySetCanceled(ct) finishes the task as cancelled with the same token. The Try
                // form does nothing if the task has already completed.
                ct.Register(() => localTcs.TrySetCanceled(ct));
                return localTcs.Task;
            });

        var vm = new UserAccessAuditViewModel(
            new Mock<IUserAccessAuditService>().Object,
            new Mock<IGraphUserSearchService>().Object,
            new Mock<ISessionManager>().Object,
            NullLogger<FeatureViewModelBase>.Instance,
            branding: null,
            directory: mockDir.Object);
        vm._currentProfile = new TenantProfile { Name = "Test", TenantUrl = "https://contoso.sharepoint.com", ClientId = "test-client-id" };

        // The load is started but not awaited. The mocked service task never completes on its own,
        // so the load is still pending when the cancel command runs on the next line.
        var loadTask = vm.TestLoadDirectoryAsync();
        vm.CancelDirectoryLoadCommand.Execute(null);

        // The await must not throw, which requires the load to absorb the cancellation itself; the
        // asserts then check the status text it sets and that the loading flag has been cleared.
        await loadTask;

        Assert.Equal("Load cancelled.", vm.DirectoryLoadStatus);
        Assert.False(vm.IsLoadingDirectory);
    }

    // ------------------------------------------------------------------
    // 8. IncludeGuests=false filters out guest users
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void IncludeGuests_false_filters_out_guest_users()
    {
        var (vm, _, _) = CreateViewModel();
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeGuest("Bob External"));
        vm.DirectoryUsers.Add(MakeMember("Charlie", "IT", "Engineer"));
        // IncludeGuests is set after the users are added, so the view has to re-apply its filter
        // when the flag changes, not only when items are added.
        vm.IncludeGuests = false;

        // Cast enumerates the collection view, not the source list, so the result reflects the
        // view's current filter and sort order.
        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Equal(2, visible.Count);
        // Of the three users, only the guest is dropped, leaving the two Member entries.
        Assert.All(visible, u => Assert.Equal("Member", u.UserType));
    }

    // ------------------------------------------------------------------
    // 9. IncludeGuests=true shows all users
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void IncludeGuests_true_shows_all_users()
    {
        var (vm, _, _) = CreateViewModel();
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeGuest("Bob External"));
        // With guests included, both the member and the guest remain visible, so the count equals
        // the size of the source list.
        vm.IncludeGuests = true;

        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Equal(2, visible.Count);
    }

    // ------------------------------------------------------------------
    // 10. DirectoryFilterText filters by DisplayName
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void DirectoryFilterText_filters_by_DisplayName()
    {
        var (vm, _, _) = CreateViewModel();
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeMember("Charlie", "IT", "Engineer"));
        // Guests are included so that only the text filter decides what is visible.
        vm.IncludeGuests = true;

        // "Ali" is a substring of "Alice" only, so exactly one user should remain.
        vm.DirectoryFilterText = "Ali";

        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Single(visible);
        Assert.Equal("Alice", visible[0].DisplayName);
    }

    // ------------------------------------------------------------------
    // 11. DirectoryFilterText filters by Department
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void DirectoryFilterText_filters_by_Department()
    {
        var (vm, _, _) = CreateViewModel();
        vm.DirectoryUsers.Add(MakeMember("Alice", "Engineering", "Engineer"));
        vm.DirectoryUsers.Add(MakeMember("Charlie", "Marketing", "Engineer"));
        vm.IncludeGuests = true;

        // Neither display name contains "Market", so the single match can only come from the
        // department field.
        vm.DirectoryFilterText = "Market";

        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Single(visible);
        Assert.Equal("Charlie", visible[0].DisplayName);
    }

    // ------------------------------------------------------------------
    // 12. DirectoryUsersView is sorted ascending by DisplayName
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void DirectoryUsersView_sorted_by_DisplayName_ascending()
    {
        var (vm, _, _) = CreateViewModel();
        // Users are added in the order Charlie, Alice, Bob, so the ascending order asserted below
        // can only come from the view's sort.
        vm.DirectoryUsers.Add(MakeMember("Charlie", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeMember("Bob", "IT", "Engineer"));
        vm.IncludeGuests = true;

        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Equal("Alice", visible[0].DisplayName);
        Assert.Equal("Bob", visible[1].DisplayName);
        Assert.Equal("Charlie", visible[2].DisplayName);
    }

    // ------------------------------------------------------------------
    // 13. OnTenantSwitched clears directory state
    // ------------------------------------------------------------------

    [Fact]
    public async Task OnTenantSwitched_clears_directory_state()
    {
        var users = new List<GraphDirectoryUser> { MakeMember("Alice", "IT", "Engineer") };
        var (vm, _, _) = CreateViewModel(users);

        // The directory is loaded first so that the reset after the tenant switch has something to
        // clear.
        await vm.TestLoadDirectoryAsync();

        Assert.NotEmpty(vm.DirectoryUsers);

        // Each property is set away from its default, so every reset assertion below detects a
        // real change; IncludeGuests is set to true so that its expected false proves it was
        // reset.
        vm.IsBrowseMode = true;
        vm.DirectoryFilterText = "test";
        vm.IncludeGuests = true;

        var newProfile = new TenantProfile { Name = "NewTenant", TenantUrl = "https://newtenant.sharepoint.com", ClientId = "new-client-id" };
        // WeakReferenceMessenger.Send delivers to registered recipients synchronously, so the
        // asserts that follow already see the handler's effect. The view model stays alive as a
        // local variable, so its weak registration still holds.
        WeakReferenceMessenger.Default.Send(new TenantSwitchedMessage(newProfile));

        Assert.Empty(vm.DirectoryUsers);
        Assert.False(vm.IsBrowseMode);
        Assert.Empty(vm.DirectoryFilterText);
        Assert.Empty(vm.DirectoryLoadStatus);
        Assert.False(vm.IsLoadingDirectory);
        Assert.False(vm.IncludeGuests);
    }

    // ------------------------------------------------------------------
    // 14. DirectoryUserCount reflects filtered count
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void DirectoryUserCount_reflects_filtered_count()
    {
        var (vm, _, _) = CreateViewModel();
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Engineer"));
        vm.DirectoryUsers.Add(MakeGuest("Bob External"));
        vm.DirectoryUsers.Add(MakeMember("Charlie", "IT", "Engineer"));
        vm.IncludeGuests = false;

        // Three users with one guest gives 2 when guests are excluded.
        Assert.Equal(2, vm.DirectoryUserCount);

        vm.IncludeGuests = true;
        // Including guests raises the count to all 3.
        Assert.Equal(3, vm.DirectoryUserCount);

        vm.DirectoryFilterText = "Ali";
        // Adding the "Ali" filter on top of included guests leaves only Alice, so the count is 1;
        // the guest with null fields is evaluated and excluded.
        Assert.Equal(1, vm.DirectoryUserCount);
    }

    // ------------------------------------------------------------------
    // 15. Search mode SelectedUsers still works
    // ------------------------------------------------------------------

    [Fact]
    public void Search_mode_SelectedUsers_still_works()
    {
        var (vm, _, _) = CreateViewModel();
        // SelectedUsers starts empty, so the single item asserted below is the one added next.
        Assert.Empty(vm.SelectedUsers);

        // A search-mode result is added directly to the collection, without going through the
        // directory path.
        vm.SelectedUsers.Add(new GraphUserResult("Alice Smith", "alice@contoso.com", "alice@contoso.com"));
        Assert.Single(vm.SelectedUsers);
        // The label reads the collection count with a fixed "user(s) selected" suffix, so one item
        // gives "1 user(s) selected".
        Assert.Equal("1 user(s) selected", vm.SelectedUsersLabel);
    }

    // ------------------------------------------------------------------
    // 16. DirectoryFilterText filters by JobTitle
    // ------------------------------------------------------------------

    [Fact]
    [Trait("Category", "WindowsOnly")] // DirectoryUsersView is a WPF collection view
    public void DirectoryFilterText_filters_by_JobTitle()
    {
        var (vm, _, _) = CreateViewModel();
        // Both users share the department "IT", so only the job title can tell them apart.
        vm.DirectoryUsers.Add(MakeMember("Alice", "IT", "Senior Developer"));
        vm.DirectoryUsers.Add(MakeMember("Charlie", "IT", "Product Manager"));
        vm.IncludeGuests = true;

        // "Developer" appears only in "Senior Developer", so Charlie's "Product Manager" is
        // filtered out.
        vm.DirectoryFilterText = "Developer";

        var visible = vm.DirectoryUsersView.Cast<GraphDirectoryUser>().ToList();
        Assert.Single(visible);
        Assert.Equal("Alice", visible[0].DisplayName);
    }

    // ------------------------------------------------------------------
    // 17. SelectDirectoryUserCommand adds user to SelectedUsers
    // ------------------------------------------------------------------

    [Fact]
    public void SelectDirectoryUserCommand_adds_user_to_SelectedUsers()
    {
        var (vm, _, _) = CreateViewModel();
        var member = MakeMember("Alice", "IT", "Engineer");

        // The command takes a directory user and adds an entry carrying its display name and
        // principal name; the expected principal name follows from MakeMember's lowercasing of
        // "Alice".
        vm.SelectDirectoryUserCommand.Execute(member);

        Assert.Single(vm.SelectedUsers);
        Assert.Equal("Alice", vm.SelectedUsers[0].DisplayName);
        Assert.Equal("alice@contoso.com", vm.SelectedUsers[0].UserPrincipalName);
    }

    // ------------------------------------------------------------------
    // 18. SelectDirectoryUserCommand skips duplicates
    // ------------------------------------------------------------------

    [Fact]
    public void SelectDirectoryUserCommand_skips_duplicates()
    {
        var (vm, _, _) = CreateViewModel();
        var member = MakeMember("Alice", "IT", "Engineer");

        vm.SelectDirectoryUserCommand.Execute(member);
        // Executing the command twice with the same user instance must still leave a single entry.
        vm.SelectDirectoryUserCommand.Execute(member);

        Assert.Single(vm.SelectedUsers);
    }

    // ------------------------------------------------------------------
    // 19. SelectDirectoryUserCommand with null does nothing
    // ------------------------------------------------------------------

    [Fact]
    public void SelectDirectoryUserCommand_with_null_does_nothing()
    {
        var (vm, _, _) = CreateViewModel();

        // Passing a null parameter must neither throw nor add an entry.
        vm.SelectDirectoryUserCommand.Execute(null);

        Assert.Empty(vm.SelectedUsers);
    }

    // ------------------------------------------------------------------
    // 20. SelectDirectoryUser → auditable user is added to SelectedUsers
    // ------------------------------------------------------------------

    [Fact]
    public void SelectDirectoryUser_adds_auditable_user_to_SelectedUsers()
    {
        var (vm, _, _) = CreateViewModel();
        var member = MakeMember("Alice", "IT", "Engineer");

        vm.SelectDirectoryUserCommand.Execute(member);

        // The entry added from the directory user carries the principal name that MakeMember
        // derived from "Alice".
        Assert.True(vm.SelectedUsers.Count > 0);
        Assert.Equal("alice@contoso.com", vm.SelectedUsers[0].UserPrincipalName);
    }
}
