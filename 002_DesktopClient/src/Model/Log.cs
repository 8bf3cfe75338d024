using System;
using System.Globalization;
using System.IO;
using DesktopClient.RemoteDiagnostics;
using Gibraltar.Agent;
using RemoteDiagnostics.Types;

/// <summary>
/// The application's logger. It sits in the global namespace, so every file reaches it as Log, also
/// where Gibraltar.Agent is imported. Each message goes to the Gibraltar session log, to the file
/// that LogToFile names (the log= start argument) and, after App.InitializeRemoteDiagnostics, to
/// the remote diagnostics connection while it is connected. With args, description is a format
/// string.
/// </summary>
public static class Log
{
    private static readonly object FileLock = new object();
    private static string _file;

    public static bool SendToRemoteDiagnostics { get; set; }

    public static void LogToFile(string path)
    {
        // Null turns file output off again.
        _file = path;
    }

    public static void Verbose(string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Verbose, null, null, category, caption, description, args);
    }

    public static void Information(string caption)
    {
        Write(LogMessageSeverity.Information, null, null, null, caption, null, null);
    }

    public static void Information(string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Information, null, null, category, caption, description, args);
    }

    public static void Information(Exception exception, string category, string caption = null, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Information, exception, null, category, caption, description, args);
    }

    public static void Warning(string caption)
    {
        Write(LogMessageSeverity.Warning, null, null, null, caption, null, null);
    }

    public static void Warning(string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Warning, null, null, category, caption, description, args);
    }

    public static void Warning(Exception exception, string category, string caption = null, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Warning, exception, null, category, caption, description, args);
    }

    public static void Error(string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Error, null, null, category, caption, description, args);
    }

    public static void Error(Exception exception, string category, string caption = null, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Error, exception, null, category, caption, description, args);
    }

    /// <summary>
    /// An error with XML details, such as Exception.GetXml gives.
    /// </summary>
    public static void ErrorDetail(Exception exception, string detailsXml, string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Error, exception, detailsXml, category, caption, description, args);
    }

    public static void Critical(string category, string caption, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Critical, null, null, category, caption, description, args);
    }

    public static void Critical(Exception exception, string category, string caption = null, string description = null, params object[] args)
    {
        Write(LogMessageSeverity.Critical, exception, null, category, caption, description, args);
    }

    private static void Write(LogMessageSeverity severity, Exception exception, string detailsXml, string category,
                              string caption, string description, object[] args)
    {
        // The description is formatted only when args are given, so a description holding braces
        // but no args stays as written. A pattern that does not match its args also stays
        // unformatted rather than failing the call.
        if (description != null && args != null && args.Length > 0)
        {
            try
            {
                description = string.Format(description, args);
            }
            catch (FormatException)
            {
            }
        }
        // Exception overloads leave caption null by default, so the exception's message becomes
        // the caption.
        if (caption == null && exception != null)
            caption = exception.Message;

        Gibraltar.Agent.Log.Write(severity, exception, detailsXml, category, caption, description);

        // The severity is mapped by name, so LogItemType needs a member spelled like each severity
        // logged here, or Enum.Parse throws.
        if (SendToRemoteDiagnostics)
            RemoteDiagnosticsHelper.XmppLog.Log((LogItemType)Enum.Parse(typeof(LogItemType), severity.ToString()), exception,
                                                category, caption, description);

        // Read once into a local, so a LogToFile call from another thread cannot change the path
        // between the null check and the append.
        var file = _file;
        if (file == null)
            return;
        try
        {
            // The lock keeps lines from this process's threads whole. Each line is local time in
            // invariant culture, then severity, category, caption and description separated by
            // tabs, then the exception text on the lines below.
            lock (FileLock)
                File.AppendAllText(file, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}\r\n{5}",
                                                       DateTime.Now, severity, category, caption, description,
                                                       exception == null ? "" : exception + "\r\n"));
        }
        catch (Exception)
        {
            // A log file that cannot be written must not break the caller.
        }
    }
}
