using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharepointToolbox.Core.Models;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// Tests the duplicate grouping key, using a local copy of the key rule rather than a call into the
/// service.
/// </summary>
public class DuplicatesServiceTests
{
    /// <summary>
    /// The key is the lower-cased name followed by one "|"-separated part per enabled option that
    /// has a value. An option whose value is null adds nothing, so the key does not record it was
    /// requested.
    /// </summary>
    private static string MakeKey(DuplicateItem item, DuplicateScanOptions opts)
    {
        var parts = new List<string> { item.Name.ToLowerInvariant() };
        if (opts.MatchSize && item.SizeBytes.HasValue) parts.Add(item.SizeBytes.Value.ToString());
        // Only the date part of the timestamp goes into the key, so two files created at different
        // times on the same day still match.
        if (opts.MatchCreated && item.Created.HasValue) parts.Add(item.Created!.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchModified && item.Modified.HasValue) parts.Add(item.Modified!.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchSubfolderCount && item.FolderCount.HasValue) parts.Add(item.FolderCount.Value.ToString());
        if (opts.MatchFileCount && item.FileCount.HasValue) parts.Add(item.FileCount.Value.ToString());
        return string.Join("|", parts);
    }

    [Fact]
    public void MakeKey_NameOnly_ReturnsLowercaseName()
    {
        var item = new DuplicateItem { Name = "Report.docx", SizeBytes = 1000 };
        // The six flags after the scope string are, in order, size, created, modified, subfolder
        // count, file count, and one more that MakeKey never reads.
        var opts = new DuplicateScanOptions("Files", false, false, false, false, false, false, null);
        Assert.Equal("report.docx", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_WithSizeMatch_AppendsSizeToKey()
    {
        var item = new DuplicateItem { Name = "Report.docx", SizeBytes = 1024 };
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        Assert.Equal("report.docx|1024", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_WithCreatedAndModified_AppendsDateStrings()
    {
        var item = new DuplicateItem
        {
            Name = "file.pdf",
            SizeBytes = 500,
            Created = new DateTime(2024, 3, 15),
            Modified = new DateTime(2024, 6, 1)
        };
        var opts = new DuplicateScanOptions("Files", false, true, true, false, false, false, null);
        Assert.Equal("file.pdf|2024-03-15|2024-06-01", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_SameKeyForSameItems_GroupsCorrectly()
    {
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        var item1 = new DuplicateItem { Name = "Budget.xlsx", SizeBytes = 2048 };
        // The names differ only in case, and ToLowerInvariant makes them compare equal.
        var item2 = new DuplicateItem { Name = "BUDGET.xlsx", SizeBytes = 2048 };
        Assert.Equal(MakeKey(item1, opts), MakeKey(item2, opts));
    }

    [Fact]
    public void MakeKey_DifferentSize_ProducesDifferentKeys()
    {
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        var item1 = new DuplicateItem { Name = "file.docx", SizeBytes = 100 };
        var item2 = new DuplicateItem { Name = "file.docx", SizeBytes = 200 };
        Assert.NotEqual(MakeKey(item1, opts), MakeKey(item2, opts));
    }

    [Fact(Skip = "Requires live CSOM context — covered by Plan 03-04 implementation")]
    public Task ScanDuplicatesAsync_Files_GroupsByCompositeKey() => Task.CompletedTask;

    [Fact(Skip = "Requires live CSOM context — covered by Plan 03-04 implementation")]
    public Task ScanDuplicatesAsync_Folders_UsesCamlFSObjType1() => Task.CompletedTask;
}
