namespace SharepointToolbox.Tests.Services;

/// <summary>
/// PermissionsServiceTests — interface and behavior tests for IPermissionsService.
/// </summary>
public class PermissionsServiceTests
{
    /// <summary>
    /// Both tests are skipped because they need a live client context; their bodies only return a
    /// completed task.
    /// </summary>
    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 02 implementation")]
    public async Task ScanSiteAsync_ReturnsPermissionEntries_ForMockedSite()
    {
        // This test requires a live ClientContext.
        await Task.CompletedTask;
    }

    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 02 implementation")]
    public async Task ScanSiteAsync_WithIncludeInheritedFalse_SkipsItemsWithoutUniquePermissions()
    {
        // This test requires a live ClientContext.
        await Task.CompletedTask;
    }
}
