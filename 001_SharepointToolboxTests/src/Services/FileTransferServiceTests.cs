using System;
using System.Threading.Tasks;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// Checks the transfer defaults and enum shapes that callers depend on.
/// </summary>
public class FileTransferServiceTests
{
    [Fact]
    public void FileTransferService_Implements_IFileTransferService()
    {
        var sut = new FileTransferService();
        Assert.IsAssignableFrom<IFileTransferService>(sut);
    }

    [Fact]
    public void TransferJob_DefaultValues_AreCorrect()
    {
        var job = new TransferJob();
        Assert.Equal(TransferMode.Copy, job.Mode);
        // A new job with no settings changed copies rather than moves and overwrites existing
        // targets.
        Assert.Equal(ConflictPolicy.Overwrite, job.ConflictPolicy);
    }

    [Fact]
    public void ConflictPolicy_HasAllValues()
    {
        var values = Enum.GetValues<ConflictPolicy>();
        // The exact count makes the test fail when a new policy is added, so every switch over
        // ConflictPolicy gets reviewed.
        Assert.Equal(3, values.Length);
        Assert.Contains(ConflictPolicy.Overwrite, values);
        Assert.Contains(ConflictPolicy.Skip, values);
        Assert.Contains(ConflictPolicy.Rename, values);
    }

    [Fact]
    public void TransferMode_HasAllValues()
    {
        var values = Enum.GetValues<TransferMode>();
        // The exact count makes the test fail when a third mode is added.
        Assert.Equal(2, values.Length);
        Assert.Contains(TransferMode.Copy, values);
        Assert.Contains(TransferMode.Move, values);
    }

    [Fact(Skip = "Requires live SharePoint tenant")]
    public async Task TransferAsync_CopyMode_CopiesFiles() { }

    [Fact(Skip = "Requires live SharePoint tenant")]
    public async Task TransferAsync_MoveMode_DeletesSourceAfterCopy() { }

    [Fact(Skip = "Requires live SharePoint tenant")]
    public async Task TransferAsync_SkipConflict_DoesNotOverwrite() { }
}
