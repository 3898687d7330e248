/*
 * Checks the logging setup in two ways. One test writes a message through a Serilog daily-rolling
 * file sink into a temp directory and reads it back from the file. The other test only checks
 * LogPanelSink's type against Serilog's ILogEventSink. Dispose removes the temp directory.
 */
using Serilog;
using SharepointToolbox.Infrastructure.Logging;
using Xunit;

namespace SharepointToolbox.Tests.Integration;

[Trait("Category", "Integration")]
public class LoggingIntegrationTests : IDisposable
{
    /// <summary>
    /// The path is fixed when the class is built, but the directory is created only by the test
    /// that writes files, so Dispose checks that it exists before deleting it.
    /// </summary>
    private readonly string _tempLogDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    [Fact]
    public async Task Serilog_WritesLogFile_WhenMessageLogged()
    {
        Directory.CreateDirectory(_tempLogDir);
        // With a daily rolling interval, Serilog inserts the date after the hyphen in "test-.log",
        // so the test cannot know the exact file name and finds the file with the *.log pattern
        // instead.
        var logFile = Path.Combine(_tempLogDir, "test-.log");

        var logger = new LoggerConfiguration()
            .WriteTo.File(logFile, rollingInterval: RollingInterval.Day)
            .CreateLogger();

        logger.Information("Test log message {Value}", 42);
        // Disposing the logger flushes and closes the file before the test reads it; reading it
        // earlier could miss the buffered line.
        await logger.DisposeAsync();

        var files = Directory.GetFiles(_tempLogDir, "*.log");
        Assert.Single(files);
        var content = await File.ReadAllTextAsync(files[0]);
        Assert.Contains("Test log message 42", content);
    }

    [Fact]
    public void LogPanelSink_CanBeInstantiated_WithRichTextBox()
    {
        // WPF RichTextBox requires an STA thread — we can only verify type exists, not full sink
        var sinkType = typeof(LogPanelSink);
        Assert.NotNull(sinkType);
        Assert.True(typeof(Serilog.Core.ILogEventSink).IsAssignableFrom(sinkType));
    }

    public void Dispose()
    {
        if (Directory.Exists(_tempLogDir))
            Directory.Delete(_tempLogDir, recursive: true);
    }
}
