/*
 * Exercises PermissionSummaryBuilder.Build and SimplifiedPermissionEntry.WrapAll on
 * PermissionEntry records from MakeEntry, which vary only in permission level and user. The tests
 * fix how levels map to risk: Full Control is High, Contribute is Medium, Read is Low and View
 * Only is ReadOnly. Build must return one summary per risk level, four in all, even for empty
 * input, and each summary carries an entry count and a distinct-user count.
 */
using SharepointToolbox.Core.Models;
using Xunit;

namespace SharepointToolbox.Tests.Models;

public class PermissionSummaryBuilderTests
{
    /// <summary>
    /// Every field except permission levels, display name and login is fixed, so each test varies
    /// only what it checks; by default all entries share one user and one login.
    /// </summary>
    private static PermissionEntry MakeEntry(string permLevels, string users = "User1", string logins = "user1@test.com")
        => new(
            ObjectType: "Site",
            Title: "Test",
            Url: "https://test.sharepoint.com",
            HasUniquePermissions: true,
            Users: users,
            UserLogins: logins,
            PermissionLevels: permLevels,
            GrantedThrough: "Direct Permissions",
            PrincipalType: "User");

    [Fact]
    public void Build_ReturnsAllFourRiskLevels()
    {
        var entries = SimplifiedPermissionEntry.WrapAll(new[]
        {
            MakeEntry("Full Control", "User1", "user1@test.com"),
            MakeEntry("Contribute", "User1", "user1@test.com"),
            MakeEntry("Read", "User1", "user1@test.com"),
            MakeEntry("View Only", "User1", "user1@test.com")
        });

        var summaries = PermissionSummaryBuilder.Build(entries);

        Assert.Equal(4, summaries.Count);
        Assert.Contains(summaries, s => s.RiskLevel == RiskLevel.High && s.Count == 1);
        Assert.Contains(summaries, s => s.RiskLevel == RiskLevel.Medium && s.Count == 1);
        Assert.Contains(summaries, s => s.RiskLevel == RiskLevel.Low && s.Count == 1);
        Assert.Contains(summaries, s => s.RiskLevel == RiskLevel.ReadOnly && s.Count == 1);
    }

    [Fact]
    public void Build_EmptyCollection_ReturnsZeroCounts()
    {
        // Even with no input, all four risk levels must come back, each with a zero count, so
        // callers get a fixed-size result.
        var summaries = PermissionSummaryBuilder.Build(Array.Empty<SimplifiedPermissionEntry>());

        Assert.Equal(4, summaries.Count);
        Assert.All(summaries, s => Assert.Equal(0, s.Count));
    }

    [Fact]
    public void Build_CountsDistinctUsers()
    {
        var entries = SimplifiedPermissionEntry.WrapAll(new[]
        {
            MakeEntry("Full Control", "Alice", "alice@test.com"),
            MakeEntry("Full Control", "Bob",   "bob@test.com"),
            MakeEntry("Full Control", "Alice", "alice@test.com")
        });

        var summaries = PermissionSummaryBuilder.Build(entries);

        // All three entries fall into High, and Alice appears twice with the same login, so Count
        // is 3 while DistinctUsers is 2.
        var high = summaries.Single(s => s.RiskLevel == RiskLevel.High);
        Assert.Equal(3, high.Count);
        Assert.Equal(2, high.DistinctUsers);
    }

    [Fact]
    public void SimplifiedPermissionEntry_WrapAll_PreservesInner()
    {
        var inner = MakeEntry("Contribute", "User1", "user1@test.com");
        var wrapped = SimplifiedPermissionEntry.WrapAll(new[] { inner });

        Assert.Single(wrapped);
        // Assert.Same checks reference identity, so WrapAll must hold the original entry. The
        // wrapper still exposes its PermissionLevels and derives a Medium risk and a "Can edit"
        // label from Contribute.
        Assert.Same(inner, wrapped[0].Inner);
        Assert.Equal("Contribute", wrapped[0].PermissionLevels);
        Assert.Equal(RiskLevel.Medium, wrapped[0].RiskLevel);
        Assert.Contains("Can edit", wrapped[0].SimplifiedLabels);
    }
}
