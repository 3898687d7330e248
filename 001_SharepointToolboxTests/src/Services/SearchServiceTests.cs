namespace SharepointToolbox.Tests.Services;

/// <summary>
/// SearchServiceTests — interface and behavior tests for ISearchService.
/// </summary>
public class SearchServiceTests
{
    /// <summary>
    /// These are placeholders for search behavior that needs a live tenant; the names record the
    /// expected rules, including a 50000-result pagination cap.
    /// </summary>
    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 03-04 implementation")]
    public Task SearchFilesAsync_WithExtensionFilter_BuildsCorrectKql() => Task.CompletedTask;

    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 03-04 implementation")]
    public Task SearchFilesAsync_PaginationStopsAt50000() => Task.CompletedTask;

    [Xunit.Fact(Skip = "Requires live CSOM context — covered by Plan 03-04 implementation")]
    public Task SearchFilesAsync_FiltersVersionHistoryPaths() => Task.CompletedTask;
}
