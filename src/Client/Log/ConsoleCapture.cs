/*
 * Turns written text into log events. Each WriteLine goes to the wrapped stream and then raises
 * LogEventHandler with an App-type LogEvent, carrying the level fixed at construction and an empty
 * source. LogEvent holds the type, message, level, time and source for subscribers.
 */
using System.IO;

namespace Belmetra.Client.Log;

using System;
using System.Collections.Generic;

public class ConsoleCapture : StreamWriter
{
    public ConsoleCapture(Stream stream, LogLevel level) : base(stream)
    {
        this.level = level;
    }

    private readonly LogLevel level;

    public override void WriteLine(string? value)
    {
        base.WriteLine(value);
        // Each line is flushed only in debug mode; otherwise output stays in the StreamWriter
        // buffer until it flushes itself.
        if (App.IsDebug()) Flush();
        OnLogUpdated(new LogEvent(LogEventType.App, value!, level, DateTime.Now, ""));
    }

    public event EventHandler<LogEvent> LogEventHandler;

    public void OnLogUpdated(LogEvent e)
    {
        // Update logs or notify subscribers
        LogEventHandler?.Invoke(this, e);
    }
}

public class LogEvent
{
    public LogEventType Type { get; set; }
    public string Message { get; set; }
    public LogLevel Level { get; set; }
    public DateTime Time { get; set; }
    public string Source { get; set; }
    public List<string>? Stack { get; set; }

    public LogEvent(LogEventType eventType, string message, LogLevel level, DateTime time, string? source)
    {
        this.Type = eventType;
        this.Message = message;
        this.Level = level;
        this.Time = time;
        this.Source = source;
    }
}
