using System.ComponentModel;
using System.Globalization;
using SharepointToolbox.Localization;
using Xunit;

namespace SharepointToolbox.Tests.Localization;

/// <summary>
/// TranslationSource.Instance is shared by every test, so each test here starts from en-US and the
/// culture held before the class ran is put back in Dispose. The class runs alone, so no other test
/// reads text while the culture is French.
/// </summary>
[Trait("Category", "Unit")]
[Collection(nameof(TranslationSourceTests))]
public class TranslationSourceTests : IDisposable
{
    private readonly CultureInfo _originalCulture;

    public TranslationSourceTests()
    {
        // Captured before switching so Dispose can restore it and later test classes see the
        // culture they expect.
        _originalCulture = TranslationSource.Instance.CurrentCulture;
        TranslationSource.Instance.CurrentCulture = new CultureInfo("en-US");
    }

    public void Dispose()
    {
        TranslationSource.Instance.CurrentCulture = _originalCulture;
    }

    [Fact]
    public void Instance_IsSameInstance_OnMultipleAccesses()
    {
        var instance1 = TranslationSource.Instance;
        var instance2 = TranslationSource.Instance;
        Assert.Same(instance1, instance2);
    }

    [Fact]
    public void Indexer_ReturnsEnString_ForEnCulture()
    {
        TranslationSource.Instance.CurrentCulture = new CultureInfo("en-US");
        var result = TranslationSource.Instance["app.title"];
        Assert.Equal("SharePoint Toolbox", result);
    }

    [Fact]
    public void Indexer_ReturnsFrOrFallback_AfterSwitchToFrFR()
    {
        // Either a French string or the English fallback passes; the test only requires that a
        // bracketed missing-key marker is never returned.
        TranslationSource.Instance.CurrentCulture = new CultureInfo("fr-FR");
        var result = TranslationSource.Instance["app.title"];
        // Depending on Strings.fr.resx content: either a French translation (no brackets) or the English fallback
        Assert.NotNull(result);
        Assert.NotEmpty(result);
        Assert.DoesNotContain("[", result); // Neither a format string nor bracketed missing key
    }

    [Fact]
    public void Indexer_ReturnsBracketedKey_ForMissingKey()
    {
        // A key absent from every resource comes back wrapped in square brackets rather than as
        // null or empty.
        var result = TranslationSource.Instance["key.does.not.exist"];
        Assert.Equal("[key.does.not.exist]", result);
    }

    [Fact]
    public void ChangingCurrentCulture_FiresPropertyChanged_WithEmptyPropertyName()
    {
        string? capturedPropertyName = null;
        PropertyChangedEventHandler handler = (sender, args) =>
        {
            capturedPropertyName = args.PropertyName;
        };
        TranslationSource.Instance.PropertyChanged += handler;

        // The constructor set en-US, so switching to fr-FR is a real change and must raise the
        // event.
        TranslationSource.Instance.CurrentCulture = new CultureInfo("fr-FR");
        // The handler is removed from the shared instance before the test ends.
        TranslationSource.Instance.PropertyChanged -= handler;
        // An empty property name tells bindings that every indexed string may have changed, not
        // just one property.
        Assert.Equal(string.Empty, capturedPropertyName);
    }

    [Fact]
    public void SettingSameCulture_DoesNotFirePropertyChanged()
    {
        // Set before subscribing, so only the second assignment is counted.
        TranslationSource.Instance.CurrentCulture = new CultureInfo("en-US");

        int fireCount = 0;
        PropertyChangedEventHandler handler = (sender, args) => fireCount++;
        TranslationSource.Instance.PropertyChanged += handler;

        // A new CultureInfo object with an equal name must count as the same culture and raise
        // nothing.
        TranslationSource.Instance.CurrentCulture = new CultureInfo("en-US");
        TranslationSource.Instance.PropertyChanged -= handler;
        Assert.Equal(0, fireCount);
    }
}

[CollectionDefinition(nameof(TranslationSourceTests), DisableParallelization = true)]
public class TranslationSourceCollection { }
