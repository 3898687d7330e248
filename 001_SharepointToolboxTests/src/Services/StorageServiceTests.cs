namespace SharepointToolbox.Tests.Services;

public class StorageServiceTests
{
    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 03-02 implementation")]
    public Task CollectStorageAsync_ReturnsLibraryNodes_ForDocumentLibraries() => Task.CompletedTask;

    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 03-02 implementation")]
    public Task CollectStorageAsync_WithFolderDepth1_ReturnsSubfolderNodes() => Task.CompletedTask;

    [Xunit.Fact]
    public void StorageNode_VersionSizeBytes_IsNonNegative()
    {
        // VersionSizeBytes is TotalSizeBytes minus FileStreamSizeBytes, floored at zero: 1000 -
        // 1200 would be -200 and is reported as 0.
        var node = new SharepointToolbox.Core.Models.StorageNode
        {
            TotalSizeBytes = 1000,
            FileStreamSizeBytes = 1200
        };

        Xunit.Assert.Equal(0L, node.VersionSizeBytes);
    }

    [Xunit.Fact]
    public void StorageNode_VersionSizeBytes_IsCorrectWhenPositive()
    {
        // When the difference is positive it is used as is: 5000 - 3000 = 2000.
        var node = new SharepointToolbox.Core.Models.StorageNode
        {
            TotalSizeBytes = 5000,
            FileStreamSizeBytes = 3000
        };

        Xunit.Assert.Equal(2000L, node.VersionSizeBytes);
    }
}
