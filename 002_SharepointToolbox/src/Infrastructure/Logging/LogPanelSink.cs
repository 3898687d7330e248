using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Serilog.Core;
using Serilog.Events;

namespace SharepointToolbox.Infrastructure.Logging;

/// <summary>
/// A Serilog sink that writes log events to a <see cref="RichTextBox"/> on the UI thread.
/// Thread-safe: fires Emit on any background thread and dispatches to the UI thread.
/// </summary>
public class LogPanelSink : ILogEventSink
{
    private readonly RichTextBox _richTextBox;

    public LogPanelSink(RichTextBox richTextBox)
    {
        _richTextBox = richTextBox;
    }

    public void Emit(LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();
        var timestamp = logEvent.Timestamp.ToString("HH:mm:ss");
        // Level names are at least five characters, so the first four give a fixed-width tag, for
        // example "Information" becomes "INFO".
        var level = logEvent.Level.ToString().ToUpperInvariant().Substring(0, 4);
        var line = $"{timestamp} [{level}] {message}";
        var color = GetColor(logEvent.Level);

        // Emit can run on any thread; RichTextBox must only be touched on the UI thread. With no
        // running Application the event is dropped.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // A new brush per line, because the colour depends on the event level.
            var run = new Run(line) { Foreground = new SolidColorBrush(color) };
            var para = new Paragraph(run) { Margin = new Thickness(0) };
            _richTextBox.Document.Blocks.Add(para);
            _richTextBox.ScrollToEnd();
        });
    }

    /// <summary>
    /// Verbose, Debug and Information all fall to the default green.
    /// </summary>
    private static Color GetColor(LogEventLevel level) => level switch
    {
        LogEventLevel.Warning => Colors.Orange,
        LogEventLevel.Error or LogEventLevel.Fatal => Colors.Red,
        _ => Colors.LimeGreen
    };
}
