/*
 * Runs CsvValidationService's three parsers (members, sites and folders) on CSV text held in
 * in-memory UTF-8 streams, then checks each returned row's IsValid flag, its Errors strings and
 * its parsed Record. The member CSVs use commas and the site and folder CSVs use semicolons, so
 * the same parser must pick the delimiter itself. One test feeds identical member text with and
 * without a UTF-8 byte order mark.
 */
using System.IO;
using System.Text;
using SharepointToolbox.Services;
using Xunit;

namespace SharepointToolbox.Tests.Services;

public class CsvValidationServiceTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own service;
    /// the BOM test calls it twice.
    /// </summary>
    private readonly CsvValidationService _service = new();

    /// <summary>
    /// Encoding.UTF8.GetBytes never writes a preamble, so this stream has no byte order mark.
    /// </summary>
    private static Stream ToStream(string content)
        => new MemoryStream(Encoding.UTF8.GetBytes(content));

    private static Stream ToStreamWithBom(string content)
    {
        // The UTF-8 preamble is the three-byte byte order mark that GetBytes leaves out.
        var preamble = Encoding.UTF8.GetPreamble();
        var textBytes = Encoding.UTF8.GetBytes(content);
        // The buffer holds the preamble followed by the text, so the mark comes first in the
        // stream, as it does in a file saved with a BOM.
        var withBom = new byte[preamble.Length + textBytes.Length];
        preamble.CopyTo(withBom, 0);
        textBytes.CopyTo(withBom, preamble.Length);
        return new MemoryStream(withBom);
    }

    [Fact]
    public void ParseAndValidateMembers_ValidCsv_ReturnsValidRows()
    {
        var csv = "GroupName,GroupUrl,Email,Role\nTeam A,https://site,user@test.com,Member\n";
        // The input is a header line and one data line, and a single result is expected, so the
        // header is not returned as a row.
        var result = _service.ParseAndValidateMembers(ToStream(csv));
        Assert.Single(result);
        Assert.True(result[0].IsValid);
        // Record is nullable, so it is dereferenced only after IsValid has been confirmed.
        Assert.Equal("user@test.com", result[0].Record!.Email);
    }

    [Fact]
    public void ParseAndValidateMembers_InvalidEmail_ReturnsErrors()
    {
        var csv = "GroupName,GroupUrl,Email,Role\nTeam A,https://site,not-an-email,Member\n";
        var result = _service.ParseAndValidateMembers(ToStream(csv));
        Assert.Single(result);
        Assert.False(result[0].IsValid);
        // Errors are matched by substring, so the message may carry more text around the quoted
        // words.
        Assert.Contains(result[0].Errors, e => e.Contains("Invalid email"));
    }

    [Fact]
    public void ParseAndValidateMembers_MissingGroup_ReturnsError()
    {
        // Both group columns are empty but the email is valid, so the expected error is the one
        // message naming both columns.
        var csv = "GroupName,GroupUrl,Email,Role\n,,user@test.com,Member\n";
        var result = _service.ParseAndValidateMembers(ToStream(csv));
        Assert.Single(result);
        Assert.False(result[0].IsValid);
        Assert.Contains(result[0].Errors, e => e.Contains("GroupName or GroupUrl"));
    }

    [Fact]
    public void ParseAndValidateSites_TeamWithoutOwner_ReturnsError()
    {
        // Teams sites require at least one Owner.
        var csv = "Name;Alias;Type;Template;Owners;Members\nSite A;site-a;Team;;;\n";
        var result = _service.ParseAndValidateSites(ToStream(csv));
        Assert.Single(result);
        Assert.False(result[0].IsValid);
        Assert.Contains(result[0].Errors, e => e.Contains("owner"));
    }

    [Fact]
    public void ParseAndValidateSites_ValidTeam_ReturnsValid()
    {
        // One owner and one member make the Team row valid, in contrast to the row above that has
        // no owner.
        var csv = "Name;Alias;Type;Template;Owners;Members\nSite A;site-a;Team;;admin@test.com;user@test.com\n";
        var result = _service.ParseAndValidateSites(ToStream(csv));
        Assert.Single(result);
        Assert.True(result[0].IsValid);
        Assert.Equal("Site A", result[0].Record!.Name);
    }

    [Fact]
    public void ParseAndValidateFolders_ValidCsv_ReturnsValidRows()
    {
        var csv = "Level1;Level2;Level3;Level4\nAdmin;HR;;\n";
        var result = _service.ParseAndValidateFolders(ToStream(csv));
        Assert.Single(result);
        Assert.True(result[0].IsValid);
        Assert.Equal("Admin", result[0].Record!.Level1);
        Assert.Equal("HR", result[0].Record!.Level2);
    }

    [Fact]
    public void ParseAndValidateFolders_MissingLevel1_ReturnsError()
    {
        // Level1 is empty while Level2 is filled, so a deeper level does not make up for a missing
        // first level.
        var csv = "Level1;Level2;Level3;Level4\n;SubFolder;;\n";
        var result = _service.ParseAndValidateFolders(ToStream(csv));
        Assert.Single(result);
        Assert.False(result[0].IsValid);
        Assert.Contains(result[0].Errors, e => e.Contains("Level1"));
    }

    [Fact]
    public void ParseAndValidate_BomDetection_WorksWithAndWithoutBom()
    {
        var csv = "GroupName,GroupUrl,Email,Role\nTeam A,https://site,user@test.com,Member\n";
        var withoutBom = ToStream(csv);
        var withBom = ToStreamWithBom(csv);

        var resultNoBom = _service.ParseAndValidateMembers(withoutBom);
        // Both streams hold the same text, so any difference in the result can come only from the
        // three leading bytes.
        var resultWithBom = _service.ParseAndValidateMembers(withBom);

        Assert.Single(resultNoBom);
        Assert.Single(resultWithBom);
        Assert.True(resultNoBom[0].IsValid);
        Assert.True(resultWithBom[0].IsValid);
    }

    [Fact]
    public void ParseAndValidate_SemicolonDelimiter_DetectedAutomatically()
    {
        // A Communication row with empty owners. Only the delimiter detection is checked through
        // Name and Type, not validity.
        var csv = "Name;Alias;Type;Template;Owners;Members\nSite A;site-a;Communication;;;;\n";
        var result = _service.ParseAndValidateSites(ToStream(csv));
        Assert.Single(result);
        Assert.Equal("Site A", result[0].Record!.Name);
        Assert.Equal("Communication", result[0].Record!.Type);
    }
}
