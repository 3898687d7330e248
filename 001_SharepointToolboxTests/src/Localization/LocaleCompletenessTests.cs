using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using Xunit;

namespace SharepointToolbox.Tests.Localization;

/// <summary>
/// Verifies that every key defined in the default (English) Strings.resx also carries a
/// non-empty, non-fallback translation in Strings.fr.resx.
///
/// A missing FR translation becomes a silent English leak in the French UI.
/// This test catches that class of defect before it ships.
///
/// Strategy: enumerate all keys from the invariant (default/English) ResourceSet,
/// then look each key up in the French ResourceSet WITHOUT parent-culture fallback,
/// so that a missing key returns null instead of the English value.
/// </summary>
[Trait("Category", "Unit")]
public class LocaleCompletenessTests
{
    [Fact]
    public void AllEnKeys_HaveNonEmptyFrTranslation()
    {
        // Strings are read through a ResourceManager over the Strings resources in the assembly
        // that holds the Strings type.
        var rm = new ResourceManager(
            "SharepointToolbox.Localization.Strings",
            typeof(SharepointToolbox.Localization.Strings).Assembly);

        // Load the neutral (default/English) resource set explicitly.
        var enSet = rm.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true);
        Assert.NotNull(enSet);

        var frCulture = new CultureInfo("fr");
        // tryParents is false so a key missing in French comes back null instead of the English
        // text; frSet may itself be null when no French set exists.
        var frSet = rm.GetResourceSet(frCulture, createIfNotExists: true, tryParents: false);
        var missing = new List<string>();

        foreach (System.Collections.DictionaryEntry entry in enSet!)
        {
            string? key = entry.Key?.ToString();
            // Null or empty keys are skipped; they cannot be looked up.
            if (string.IsNullOrEmpty(key)) continue;

            // Look up the FR value without parent-chain fallback so we can detect
            // missing keys rather than silently falling back to EN.
            string? frValue = frSet?.GetString(key);

            // Blank values count as missing, as does a value starting with "[", which is treated
            // as a placeholder and not a translation.
            if (string.IsNullOrWhiteSpace(frValue))
            {
                missing.Add($"  [{key}]: null or whitespace");
            }
            else if (frValue.StartsWith("[", StringComparison.Ordinal))
            {
                // The project uses a "[key]" fallback convention for genuinely missing keys.
                missing.Add($"  [{key}]: bracketed fallback — '{frValue}'");
            }
        }

        // Every failure is gathered first, so one run reports all missing keys instead of stopping
        // at the first.
        Assert.True(
            missing.Count == 0,
            $"The following {missing.Count} key(s) are missing or invalid in Strings.fr.resx:\n"
            + string.Join("\n", missing));
    }

    /// <summary>
    /// Spot-checks a sample of keys whose FR values MUST contain diacritics.
    /// </summary>
    [Fact]
    public void FrStrings_ContainExpectedDiacritics()
    {
        var rm = new ResourceManager(
            "SharepointToolbox.Localization.Strings",
            typeof(SharepointToolbox.Localization.Strings).Assembly);

        var frCulture = new CultureInfo("fr");
        var failures = new List<string>();

        // Helper: fetch FR value and record a failure if it lacks the expected char.
        void AssertDiacritic(string key, char expectedChar)
        {
            // GetString here does fall back to parent cultures, so a key missing in French returns
            // the English text, which normally lacks the accent and fails.
            string? value = rm.GetString(key, frCulture);
            // A null value is recorded as a failure rather than throwing, so the remaining keys
            // are still checked.
            if (value is null || !value.Contains(expectedChar))
            {
                failures.Add($"  [{key}] = '{value ?? "(null)"}' — expected to contain '{expectedChar}'");
            }
        }

        // Each key needs one specific accented letter; this is a sample check, not full validation
        // of the French text.
        AssertDiacritic("transfer.mode.move",   'é');
        AssertDiacritic("bulksites.execute",     'é');
        AssertDiacritic("templates.list",        'è');
        AssertDiacritic("bulk.result.success",   'é');
        AssertDiacritic("folderstruct.library",  'è');

        Assert.True(
            failures.Count == 0,
            $"The following {failures.Count} key(s) are missing expected diacritics in Strings.fr.resx:\n"
            + string.Join("\n", failures));
    }
}
