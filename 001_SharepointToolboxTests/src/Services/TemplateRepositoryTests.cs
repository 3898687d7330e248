/*
 * Exercises TemplateRepository's save, get by id, list, rename and delete against a directory path
 * unique to each test instance, which Dispose removes with everything in it. CreateTestTemplate
 * gives every template a new Guid id, so several saves in one test never collide. GetByIdAsync is
 * expected to return null for an id it does not hold, and GetAllAsync to return an empty list when
 * nothing was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// TemplateRepositoryTests — tests TemplateRepository CRUD operations.
/// Uses temporary directory for test isolation.
/// </summary>
public class TemplateRepositoryTests : IDisposable
{
    private readonly string _tempDir;
    private readonly TemplateRepository _repo;

    public TemplateRepositoryTests()
    {
        // The "N" format yields the Guid without hyphens. The path is only built here; the test
        // class never creates the directory itself.
        _tempDir = Path.Combine(Path.GetTempPath(), $"sptoolbox_test_{Guid.NewGuid():N}");
        _repo = new TemplateRepository(_tempDir);
    }

    public void Dispose()
    {
        if (Directory.Exists(_tempDir))
            Directory.Delete(_tempDir, recursive: true);
    }

    /// <summary>
    /// Only Name varies by argument; Id and CapturedAt are new on each call.
    /// </summary>
    private static SiteTemplate CreateTestTemplate(string name = "Test Template") => new()
    {
        Id = Guid.NewGuid().ToString(),
        Name = name,
        SourceUrl = "https://contoso.sharepoint.com/sites/test",
        CapturedAt = DateTime.UtcNow,
        SiteType = "Team",
        Options = new SiteTemplateOptions(),
        Settings = new TemplateSettings
        {
            Title = "Test",
            Description = "Desc",
            Language = 1033
        },
        Libraries = new List<TemplateLibraryInfo>
        {
            new() { Name = "Documents", BaseType = "DocumentLibrary", BaseTemplate = 101 }
        }
    };

    [Fact]
    public async Task SaveAndLoad_RoundTrips_Correctly()
    {
        var template = CreateTestTemplate("Test Template");

        await _repo.SaveAsync(template);
        var loaded = await _repo.GetByIdAsync(template.Id);

        Assert.NotNull(loaded);
        Assert.Equal(template.Name, loaded.Name);
        Assert.Equal(template.SiteType, loaded.SiteType);
        Assert.Equal(template.SourceUrl, loaded.SourceUrl);
        // The nested Libraries list must round-trip, not just the top-level fields.
        Assert.Single(loaded.Libraries);
        Assert.Equal("Documents", loaded.Libraries[0].Name);
    }

    [Fact]
    public async Task GetAll_ReturnsAllSavedTemplates()
    {
        await _repo.SaveAsync(CreateTestTemplate("Template A"));
        await _repo.SaveAsync(CreateTestTemplate("Template B"));
        await _repo.SaveAsync(CreateTestTemplate("Template C"));

        var all = await _repo.GetAllAsync();

        Assert.Equal(3, all.Count);
    }

    [Fact]
    public async Task Delete_RemovesTemplate()
    {
        var template = CreateTestTemplate("Test Template");
        await _repo.SaveAsync(template);

        // Checking presence first means the null afterwards proves the delete, not a failed save.
        Assert.NotNull(await _repo.GetByIdAsync(template.Id));

        await _repo.DeleteAsync(template.Id);

        Assert.Null(await _repo.GetByIdAsync(template.Id));
    }

    [Fact]
    public async Task Rename_UpdatesTemplateName()
    {
        var template = CreateTestTemplate("Old Name");
        await _repo.SaveAsync(template);

        await _repo.RenameAsync(template.Id, "New Name");

        var loaded = await _repo.GetByIdAsync(template.Id);
        // Rename is looked up by id, so the id must be unchanged afterwards.
        Assert.Equal("New Name", loaded!.Name);
    }

    [Fact]
    public async Task GetAll_EmptyDirectory_ReturnsEmptyList()
    {
        var all = await _repo.GetAllAsync();
        Assert.Empty(all);
    }

    [Fact]
    public async Task GetById_NonExistent_ReturnsNull()
    {
        var result = await _repo.GetByIdAsync("nonexistent-id");
        Assert.Null(result);
    }
}
