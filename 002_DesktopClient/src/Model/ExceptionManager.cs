/*
 * Routes application exceptions into the Gibraltar log and to user dialogs.
 * ConnectExceptionHandlers subscribes three static handlers. Dispatcher exceptions are logged and
 * marked handled. AppDomain unhandled exceptions are first appended to a text file in the temp
 * folder and then logged, and a dialog appears only when the runtime reports termination.
 * First-chance exceptions are logged while the public static flag is true. ConfigureGibraltar has
 * the shape of a log-initializing handler and turns off the agent's own exception catching and
 * user reporting, so the handlers here are the reporting path; the rest forwards to Log or
 * ExceptionDialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using Coversant.SoapBox.Core;
using DesktopClient.View;
using Gibraltar.Agent;

namespace DesktopClient.Model
{
    public class ExceptionManager
    {
        public delegate void LogDelegate(Exception exception, LogWriteMode writeMode, string detailsXml, string category, string caption,
                                         string description, params object[] args);

        /// <summary>
        /// Read on every first-chance exception; setting it false silences that logging without
        /// unsubscribing the handler.
        /// </summary>
        public static bool LogFirstChangeException = true;

        #region Exceptions logging

        /// <summary>
        /// A null message falls back to the exception's own Message, or "Unknown Exception"; the
        /// XML detail is null whenever building it fails.
        /// </summary>
        public static void LogException(Exception e, string category, string message = null)
        {
            Log.ErrorDetail(e, TryGetErrorXml(e), category, message ?? TryGetExceptionMessage(e));
        }

        /// <summary>
        /// Any exception while building the XML, including one from a null argument, is swallowed
        /// and yields null, so the result can go straight to the log.
        /// </summary>
        public static string TryGetErrorXml(Exception e)
        {
            try
            {
                return e.GetXml().ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes object because AppDomain handlers receive ExceptionObject as object; null, a
        /// non-Exception object and a null Message all give the fixed fallback text.
        /// </summary>
        public static string TryGetExceptionMessage(object exception)
        {
            var e = (exception as Exception);
            return e != null && e.Message != null ? e.Message : "Unknown Exception";
        }

        /// <summary>
        /// Application.Current must already exist when this runs; calling it twice subscribes each
        /// handler twice, so every exception would be logged twice.
        /// </summary>
        public static void ConnectExceptionHandlers()
        {
            Application.Current.DispatcherUnhandledException += Application_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
        }

        public static void ConfigureGibraltar(object sender, LogInitializingEventArgs e)
        {
            e.Configuration.SessionFile.MaxLocalFileAge = 7;
            e.Configuration.SessionFile.MaxFileSize = 7;
            e.Configuration.Publisher.ApplicationName = "TalneDor";
            e.Configuration.Publisher.ProductName = "TalneDor";

            e.Configuration.Server.Enabled = true;
            e.Configuration.Server.UseGibraltarService = true;
            e.Configuration.Server.CustomerName = "TalneDor";
            e.Configuration.Server.AutoSendSessions = false;
            e.Configuration.Server.PurgeSentSessions = true;
            // This check comes after the server settings, so in debug it overrides the Enabled =
            // true set above.
            if (App.Debug.IsActive)
                e.Configuration.Server.Enabled = false;

            e.Configuration.Listener.EnableDiskPerformance = false;
            e.Configuration.Listener.EnableMemoryPerformance = false;
            e.Configuration.Listener.EnableNetworkPerformance = false;
            e.Configuration.Listener.EnableProcessPerformance = false;
            e.Configuration.Listener.EnableSystemPerformance = false;

            // With the agent's own catching and user reporting off, errors reach the log and the
            // user only through the handlers wired in ConnectExceptionHandlers.
            e.Configuration.Listener.CatchUnhandledExceptions = false;
            e.Configuration.Listener.CatchApplicationExceptions = false;
            e.Configuration.Listener.ReportErrorsToUser = false;
        }

        #endregion

        #region Exception handlers

        private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Unhandled.Dispatcher");
            // Marking the exception handled keeps the dispatcher running instead of letting it end
            // the application.
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The file write comes first and does not go through Log, so this record does not
            // depend on the Log calls below succeeding.
            LogExceptionToFile(e.ExceptionObject);

            if (e.IsTerminating)
            {
                Log.Critical(e.ExceptionObject as Exception, "Unhandled.AppDomain", TryGetExceptionMessage(e.ExceptionObject),
                             "Type: {0}, IsTerminating: {1}", e.ExceptionObject == null ? "Unknown" : e.ExceptionObject.GetType().ToString(),
                             e.IsTerminating);
                // Passes false as the log flag, the one ExceptionManager.Show defaults to true,
                // after the exception was already written above.
                ExceptionDialog.Show(e.ExceptionObject as Exception, false);
            }
            else
            {
                // The description records the runtime type name, or "Unknown" when the object is
                // null, plus the terminating flag.
                Log.ErrorDetail(e.ExceptionObject as Exception, TryGetErrorXml(e.ExceptionObject as Exception), "Unhandled.AppDomain",
                          TryGetExceptionMessage(e.ExceptionObject),
                          "Type: {0}, IsTerminating: {1}", e.ExceptionObject == null ? "Unknown" : e.ExceptionObject.GetType().ToString(),
                          e.IsTerminating);
            }
        }

        static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            // First-chance notifications fire on every throw, including exceptions caught later,
            // so this flag gates a possibly large stream of entries.
            if(!LogFirstChangeException)
                return;

            Log.Error(e.Exception, "FirstChangeException", e.Exception.Message, "");
        }

        /// <summary>
        /// Handles three cases: a null object, a non-Exception object (only its type name is
        /// written) and an Exception (its Message, then its XML).
        /// </summary>
        private static void LogExceptionToFile(object e)
        {
            var exc = e as Exception;
            if (e == null)
            {
                TryWriteTextToLogFile("Exception object is null");
                return;
            }
            if (exc == null)
            {
                TryWriteTextToLogFile("Exception object is " + e.GetType());
                return;
            }
            TryWriteTextToLogFile(exc.Message);
            TryWriteTextToLogFile(exc.GetXml().ToString());
        }

        private static void TryWriteTextToLogFile(string text)
        {
            try
            {
                // Each entry is "[time] text" with a CRLF ending; the format puts argument 1, the
                // current time, before argument 0. Any IO failure is discarded, so logging cannot
                // throw from these handlers.
                File.AppendAllText(Path.GetTempPath() + "\\TalnedorErrorLog.txt",
                                   string.Format("[{1}] {0}\r\n", text, DateTime.Now));
            }
            catch { }
        }

        #endregion

        #region User Dialog interface

        public static void Show(Exception e, bool log = true)
        {
            ExceptionDialog.Show(e, log);
        }

        public static void ShowError(string message)
        {
            ExceptionDialog.ShowError(message);
        }

        public static void ShowInformation(string message)
        {
            ExceptionDialog.ShowInformation(message);
        }

        #endregion

        #region Logging delegate

        public static void Error(Exception exception, string category, string caption = null, string description = null, params object[] args)
        {
            Log.Error(exception, category, caption, description, args);
        }

        /// <summary>
        /// Unlike the overload taking an exception, this one also calls App.Debug.LogError after
        /// writing the entry.
        /// </summary>
        public static void Error(string category, string caption, string description = null, params object[] args)
        {
            Log.Error(category, caption, description, args);
            App.Debug.LogError();
        }

        #endregion
    }
}
