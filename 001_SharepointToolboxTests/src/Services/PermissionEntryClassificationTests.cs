/*
 * Checks three static classification helpers on PermissionEntryHelper with fixed inputs and no
 * shared state. IsExternalUser is checked on a guest-style login and a member login.
 * FilterPermissionLevels is checked on lists that include "Limited Access". IsSharingLinksGroup is
 * checked on SharingLinks-prefixed names, the Limited Access System Group and an ordinary group.
 */
using SharepointToolbox.Core.Helpers;

namespace SharepointToolbox.Tests.Services;

public class PermissionEntryClassificationTests
{
    // --- IsExternalUser tests ---

    [Xunit.Fact]
    public void IsExternalUser_WithExtHashInLoginName_ReturnsTrue()
    {
        // A guest login carries #EXT# ahead of the tenant domain; this shape must count as
        // external.
        var result = PermissionEntryHelper.IsExternalUser(
            "ext_user_domain.com#EXT#@contoso.onmicrosoft.com");

        Xunit.Assert.True(result);
    }

    [Xunit.Fact]
    public void IsExternalUser_WithNormalLoginName_ReturnsFalse()
    {
        // A claims-encoded member login with no #EXT# marker must not count as external.
        var result = PermissionEntryHelper.IsExternalUser(
            "i:0#.f|membership|alice@contoso.com");

        Xunit.Assert.False(result);
    }

    // --- Limited Access filtering tests ---

    [Xunit.Fact]
    public void PermissionEntry_FiltersOutLimitedAccess_WhenOnlyPermissionIsLimitedAccess()
    {
        // A permission entry with only "Limited Access" level produces no meaningful output
        var result = PermissionEntryHelper.FilterPermissionLevels(
            new[] { "Limited Access" });

        // Assert.Empty fails on null, so the result must be an empty collection that callers can
        // enumerate directly.
        Xunit.Assert.Empty(result);
    }

    [Xunit.Fact]
    public void FilterPermissionLevels_RetainsOtherLevels_WhenMixedWithLimitedAccess()
    {
        // If a user has both "Limited Access" AND "Contribute", only "Contribute" is kept
        var result = PermissionEntryHelper.FilterPermissionLevels(
            new[] { "Limited Access", "Contribute" });

        // Assert.Equal compares sequences in order, so the surviving levels must keep their input
        // order.
        Xunit.Assert.Equal(new[] { "Contribute" }, result);
    }

    // --- IsSharingLinksGroup tests ---

    [Xunit.Fact]
    public void IsSharingLinksGroup_WithSharingLinksPrefix_ReturnsTrue()
    {
        var result = PermissionEntryHelper.IsSharingLinksGroup("SharingLinks.abc123.Edit");

        Xunit.Assert.True(result);
    }

    [Xunit.Fact]
    public void IsSharingLinksGroup_WithLimitedAccessSystemGroup_ReturnsTrue()
    {
        // This name has no SharingLinks prefix but must be classified the same way as a
        // sharing-links group.
        var result = PermissionEntryHelper.IsSharingLinksGroup("Limited Access System Group");

        Xunit.Assert.True(result);
    }

    [Xunit.Fact]
    public void IsSharingLinksGroup_WithNormalGroup_ReturnsFalse()
    {
        var result = PermissionEntryHelper.IsSharingLinksGroup("Owners");

        Xunit.Assert.False(result);
    }
}
