/*
 * Runs GraphUserDirectoryService.MapUser over in-memory SDK users with different fields left null.
 * The shown rules are: DisplayName falls back to UserPrincipalName and then to an empty string,
 * and a null UserPrincipalName becomes an empty string. Mail, Department, JobTitle and UserType
 * are copied as they are, and null stays null. Each test builds one User, maps it and checks the
 * properties. The four GetUsersAsync tests are skipped and their bodies only return completed
 * tasks.
 */
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Moq;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// Unit tests for GraphUserDirectoryService — covers the user mapping helper
/// and documents the intended GetUsersAsync behaviour.
///
/// MapUser(User sdkUser) is a static helper that maps an SDK user to the model.
/// Tests pass raw Microsoft.Graph.Models.User objects into it.
///
/// GetUsersAsync tests (filter string, PageIterator behaviour, cancellation)
/// cannot be verified without a real Graph client, so they are marked
/// [Fact(Skip = "...")].
/// </summary>
[Trait("Category", "Unit")]
public class GraphUserDirectoryServiceTests
{
    // ------------------------------------------------------------------------
    // MapUser — static mapping helper tests (no Graph client required)
    // ------------------------------------------------------------------------

    [Fact]
    public void MapUser_AllFieldsPresent_MapsCorrectly()
    {
        // Every field is filled, so each one should come through unchanged.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = "Alice Smith",
            UserPrincipalName = "alice@contoso.com",
            Mail = "alice@contoso.com",
            Department = "Engineering",
            JobTitle = "Senior Developer",
            UserType = "Member"
        };

        // MapUser is static, so it is called on the type without a Graph client.
        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        Assert.Equal("Alice Smith", result.DisplayName);
        Assert.Equal("alice@contoso.com", result.UserPrincipalName);
        Assert.Equal("alice@contoso.com", result.Mail);
        Assert.Equal("Engineering", result.Department);
        Assert.Equal("Senior Developer", result.JobTitle);
        Assert.Equal("Member", result.UserType);
    }

    [Fact]
    public void MapUser_NullDisplayName_FallsBackToUserPrincipalName()
    {
        // The display name is missing while the principal name is present, which triggers the
        // first fallback.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = null,
            UserPrincipalName = "bob@contoso.com",
            Mail = null,
            Department = null,
            JobTitle = null,
            UserType = "Guest"
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        // The principal name fills the display name and also stays in its own property.
        Assert.Equal("bob@contoso.com", result.DisplayName);
        Assert.Equal("bob@contoso.com", result.UserPrincipalName);
        // The optional fields stay null rather than becoming empty strings, unlike the display
        // name and principal name.
        Assert.Null(result.Mail);
        Assert.Null(result.Department);
        Assert.Null(result.JobTitle);
        // Guest is kept as given, so the mapping does not treat external users differently.
        Assert.Equal("Guest", result.UserType);
    }

    [Fact]
    public void MapUser_NullDisplayNameAndNullUPN_FallsBackToEmptyString()
    {
        // UserType is not set and so is null; both links of the display name chain are null.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = null,
            UserPrincipalName = null,
            Mail = null,
            Department = null,
            JobTitle = null
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        // With nothing to fall back on, the display name becomes an empty string, so callers get a
        // string rather than null.
        Assert.Equal(string.Empty, result.DisplayName);
        Assert.Equal(string.Empty, result.UserPrincipalName);
    }

    [Fact]
    public void MapUser_NullUPN_ReturnsEmptyStringForUPN()
    {
        // The principal name is missing while Mail is set, to see whether the principal name
        // borrows from another field.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = "Carol Jones",
            UserPrincipalName = null,
            Mail = "carol@contoso.com",
            Department = "Marketing",
            JobTitle = "Manager"
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        Assert.Equal("Carol Jones", result.DisplayName);
        // The principal name becomes an empty string even though Mail is present, so the fallback
        // runs only from the display name toward the principal name.
        Assert.Equal(string.Empty, result.UserPrincipalName);
        Assert.Equal("carol@contoso.com", result.Mail);
    }

    [Fact]
    public void MapUser_OptionalFieldsNull_ProducesNullableNullProperties()
    {
        // Both names are present while the three optional fields are null.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = "Dave Brown",
            UserPrincipalName = "dave@contoso.com",
            Mail = null,
            Department = null,
            JobTitle = null,
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        // The optional fields are not given defaults when the names are present.
        Assert.Null(result.Mail);
        Assert.Null(result.Department);
        Assert.Null(result.JobTitle);
    }

    [Fact]
    public void MapUser_PopulatesUserType()
    {
        // Every field is filled; this test looks only at UserType.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = "Eve Wilson",
            UserPrincipalName = "eve@contoso.com",
            Mail = "eve@contoso.com",
            Department = "Sales",
            JobTitle = "Account Executive",
            UserType = "Member"
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        // UserType is copied from the SDK user without change.
        Assert.Equal("Member", result.UserType);
    }

    [Fact]
    public void MapUser_NullUserType_ReturnsNull()
    {
        // UserType is set to null explicitly while both names are present.
        var sdkUser = new Microsoft.Graph.Models.User
        {
            DisplayName = "Frank Lee",
            UserPrincipalName = "frank@contoso.com",
            Mail = null,
            Department = null,
            JobTitle = null,
            UserType = null
        };

        GraphDirectoryUser result = GraphUserDirectoryService.MapUser(sdkUser);

        // A missing UserType is not replaced by a default value such as Member.
        Assert.Null(result.UserType);
    }

    // ------------------------------------------------------------------------
    // GetUsersAsync — PageIterator-dependent tests skipped (require real Graph client)
    // ------------------------------------------------------------------------

    [Fact(Skip = "Requires integration test with real Graph client — PageIterator.CreatePageIterator " +
                 "uses internal GraphServiceClient request execution that cannot be mocked via Moq. " +
                 "Intended behaviour: returns all users matching filter across all pages, " +
                 "correctly mapping all 5 fields per user.")]
    public Task GetUsersAsync_SinglePage_ReturnsMappedUsers()
        => Task.CompletedTask;

    /// <summary>
    /// The Skip reason keeps xUnit from running the body, which does nothing, and the reason shows
    /// in the test report.
    /// </summary>
    [Fact(Skip = "Requires integration test with real Graph client. " +
                 "Intended behaviour: IProgress<int>.Report is called once per user " +
                 "with an incrementing count (1, 2, 3, ...).")]
    public Task GetUsersAsync_ReportsProgressWithIncrementingCount()
        => Task.CompletedTask;

    /// <summary>
    /// The body only returns a completed task, so this test checks nothing until the skip is
    /// lifted.
    /// </summary>
    [Fact(Skip = "Requires integration test with real Graph client. " +
                 "Intended behaviour: when CancellationToken is cancelled during iteration, " +
                 "the callback returns false and iteration stops, returning partial results " +
                 "(or OperationCanceledException if cancellation fires before first page).")]
    public Task GetUsersAsync_CancelledToken_StopsIteration()
        => Task.CompletedTask;

    /// <summary>
    /// The body is empty like the other skipped tests; the Skip reason is the only record of the
    /// intended behaviour.
    /// </summary>
    [Fact(Skip = "Requires integration test with real Graph client. " +
                 "Intended behaviour: when Graph returns null response, " +
                 "GetUsersAsync returns an empty IReadOnlyList without throwing.")]
    public Task GetUsersAsync_NullResponse_ReturnsEmptyList()
        => Task.CompletedTask;
}
