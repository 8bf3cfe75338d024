/*
 * Static helpers for the WPF client. They run work off the UI thread and log failures, set
 * one-shot UI-thread timers, gzip byte arrays, push bound values back to their sources across an
 * element tree, open links after filling in placeholder URLs, and call Win32 for window flashing,
 * foreground checks and idle time. The ExecuteAsync overloads differ in how results and failures
 * come back: the BackgroundWorker pair hands a result or an exception to a callback, while the
 * thread-pool overload only logs. Both UpdateBindingSources overloads recurse through visual
 * children. The parameterless one finds bound properties through EnumerateDependencyProperties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using DesktopClient.View;
using System.Windows.Threading;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;

namespace DesktopClient.Model
{
    public static class Utils
    {
        /// <summary>
        /// One shared instance, so callers draw from a single sequence instead of seeding new
        /// generators.
        /// </summary>
        public static Random Random = new Random();

        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hwnd, bool bInvert);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO layout. Size must hold the struct's byte size before the
        /// call.
        /// </summary>
        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }



        /// <summary>
        /// Adapts a void action to the result-returning overload below. The callback runs on
        /// completion whether or not the action threw; any error is logged there.
        /// </summary>
        public static void ExecuteAsync(Action action, Action callback)
        {
            ExecuteAsync(() =>
                             {
                                 action();
                                 return null;
                             }, a => callback());
        }

        /// <summary>
        /// The action runs on a BackgroundWorker thread. RunWorkerCompleted runs on the
        /// synchronization context of the starting thread, which is the UI thread when started from
        /// there.
        /// </summary>
        public static void ExecuteAsync(Func<object> action, Action<object> callback)
        {
            var bw = new BackgroundWorker();
            bw.DoWork += (obj, args) =>
            {
                args.Result = action();
            };
            bw.RunWorkerCompleted += (obj, args) =>
            {
                if (args.Error != null)
                {
                    Log.Information(args.Error, "Unhandled.BackgroundWorker");
                }
                // Result is read only when Error is null, because reading Result after a failure
                // throws. A failed action therefore passes its exception object to the callback in
                // place of a result.
                callback(args.Error ?? args.Result);
            };
            bw.RunWorkerAsync();
        }

        public static void ExecuteAsync(Action action)
        {
            // Fire-and-forget on the thread pool. Exceptions are caught and logged as critical so
            // they cannot end the process, and the caller never learns of them.
            ThreadPool.QueueUserWorkItem(a =>
                                             {
                                                 try
                                                 {
                                                     action();
                                                 }
                                                 catch (Exception e)
                                                 {
                                                     Log.Critical(e, "Unhandled.Thread");
                                                 }
                                             });
        }

        [DebuggerStepThrough]
        public static TimeoutAsyncOperation SetTimeout(Action act, int delay)
        {
            // Bound to the application dispatcher, so act runs on the UI thread at Background
            // priority whatever thread called SetTimeout.
            var timer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher) { Interval = TimeSpan.FromMilliseconds(delay) };
            timer.Tick += (_, __) =>
            {
                // Stopping before act makes the timer fire once. The returned operation wraps
                // timer.Stop, so cancelling before the delay elapses prevents act from running.
                timer.Stop();
                act();
            };
            timer.Start();
            return new TimeoutAsyncOperation(timer.Stop);
        }

        public static byte[] GZip(byte[] src)
        {

            using (MemoryStream inputStream = new MemoryStream(src))
            {
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // Disposing the GZipStream flushes the last compressed block and the gzip
                    // trailer. It also closes outputStream, and MemoryStream.ToArray still works
                    // after close.
                    using (GZipStream gZipOutput = new GZipStream(outputStream, CompressionMode.Compress)) // Close this before our ByteArray!
                    {
                        inputStream.CopyTo(gZipOutput);
                    } // gZipOutput needs closing here.

                    byte[] ByteArray = outputStream.ToArray();
                    return ByteArray;
                }
            }
        }

        /// <summary>
        /// Pushes the current target values of the listed properties back to their binding sources,
        /// on obj and then on every visual descendant, depth-first.
        /// </summary>
        public static void UpdateBindingSources(DependencyObject obj, params DependencyProperty[] properties)
        {
            foreach (var property in properties)
            {
                var binding = BindingOperations.GetBindingExpression(obj, property);
                if (binding != null)
                {
                    binding.UpdateSource();
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                DependencyObject childObject = VisualTreeHelper.GetChild(obj, i);
                UpdateBindingSources(childObject, properties);
            }
        }

        /// <summary>
        /// Updates only bindings whose UpdateSourceTrigger is Explicit, which would otherwise never
        /// write back. Recursion follows the visual tree as in the overload above.
        /// </summary>
        public static void UpdateBindingSources(DependencyObject obj)
        {
            IEnumerable lst = EnumerateDependencyProperties(obj);
            foreach (DependencyProperty property in lst)
            {
                var bind = BindingOperations.GetBinding(obj, property);
                // GetBinding returns only plain Binding objects, so MultiBinding and
                // PriorityBinding targets are skipped here.
                if (bind != null && bind.UpdateSourceTrigger == UpdateSourceTrigger.Explicit)
                {
                    var binding = BindingOperations.GetBindingExpression(obj, property);
                    if (binding != null)
                    {
                        binding.UpdateSource();
                    }
                }
            }

            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                DependencyObject childObject = VisualTreeHelper.GetChild(obj, i);
                UpdateBindingSources(childObject);
            }
        }

        /// <summary>
        /// Shows all the properties on the specified dependency object that have been set at a non-default value.
        /// </summary>
        public static IEnumerable EnumerateDependencyProperties(DependencyObject element)
        {
            // Despite the summary, this yields only locally set properties that are data-bound. It
            // is a lazy iterator, so results are produced as the caller enumerates.
            var lve = element.GetLocalValueEnumerator();
            while (lve.MoveNext())
            {
                LocalValueEntry entry = lve.Current;
                if (BindingOperations.IsDataBound(element, entry.Property))
                    yield return entry.Property;
            }
        }

        /// <summary>
        /// Walks the logical tree, not the visual one, pre-order: each child comes before its
        /// descendants. Non-DependencyObject logical children such as plain strings are skipped.
        /// </summary>
        public static IEnumerable<DependencyObject> GetVisuals(DependencyObject root)
        {
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;
                foreach (DependencyObject descendants in GetVisuals(child))
                    yield return descendants;
            }
        }


        public static void FlashWindow(Window wnd)
        {
            if (wnd == null) return;

            // Passing true inverts the title bar once. If the window has never been shown its
            // handle is zero.
            FlashWindow(new WindowInteropHelper(wnd).Handle, true);
        }

        /// <summary>
        /// Keeps a most-recently-used list, and mutates src in place when it is not null. With
        /// limit 3, [a,b,c] plus "b" gives [b,a,c]; adding "d" gives [d,b,a,c], then index 3 is
        /// removed, leaving [d,b,a]. A limit of 0 empties the list.
        /// </summary>
        public static StringCollection InsertCrop(StringCollection src, string str)
        {
            var result = src ?? new StringCollection();
            result.Remove(str);
            result.Insert(0, str);
            while (result.Count > App.Settings.AutocompleteListLength)
                result.RemoveAt(App.Settings.AutocompleteListLength);

            return result;
        }

        public static bool IsLink(this string link)
        {
            if (link == null) return false;
            return new[] { "http://", "https://", "mailto://", "www." }.Any(link.StartsWith);
        }

        public static void OpenLink(string link)
        {
            if (string.IsNullOrEmpty(link)) return;

            // Fallback base URL chosen by UI language, used when no session exists or a session
            // URL field is blank.
            var providerUrl = App.Language == SupportedLanguages.en ? "http://chatprovider.example" : "http://chatprovider-ru.example";
            if (App.Provider.CurrentSession != null)
            {
                var s = App.Provider.CurrentSession;
                // Replace substitutes every occurrence of each placeholder. Each session field
                // falls back to the language base URL on its own.
                link = link.Replace("provider_url", string.IsNullOrWhiteSpace(s.SiteUrl) ? providerUrl : s.SiteUrl);
                link = link.Replace("cabinet_url", string.IsNullOrWhiteSpace(s.CabinetUrl) ? providerUrl : s.CabinetUrl);
                link = link.Replace("help_url", string.IsNullOrWhiteSpace(s.HelpUrl) ? providerUrl : s.HelpUrl);
            }
            else
            {
                link = link.Replace("provider_url", providerUrl);
                // With no session the cabinet placeholder maps to the base URL plus "/my".
                link = link.Replace("cabinet_url", providerUrl + "/my");
                link = link.Replace("help_url", providerUrl);
            }
            // Checked after substitution, so a bare placeholder such as "help_url" becomes
            // launchable once filled in.
            if (!IsLink(link)) return;
            try
            {
                // Hands the string to the shell, which opens it with the default handler.
                Process.Start(link);
            }
            catch (Win32Exception e)
            {
                // A Win32Exception is logged only as information. Any other failure is reported as
                // an error with the link attached to the exception data.
                Log.Information(e, typeof(Utils).Name, "Cannot open link");
            }
            catch (Exception e)
            {
                e.Data.Add("Link", link);
                ExceptionManager.Error(e, typeof(Utils).Name, "Cannot open link");
            }
        }

        public static bool IsActive(Window wnd)
        {
            if (wnd == null) return false;

            // True only when this window's own handle is the system foreground window. An owned or
            // child window being active does not count.
            return GetForegroundWindow() == new WindowInteropHelper(wnd).Handle;
        }

        /// <summary>
        /// Time since the last keyboard or mouse input of the session, in any application.
        /// </summary>
        public static TimeSpan GetIdleTime()
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            GetLastInputInfo(ref info);
            // TickCount and the last-input time are both 32-bit millisecond counters that wrap.
            // Unsigned subtraction stays correct across one wrap: with Time 4294967000 and
            // TickCount 704, the result is 1000 ms.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
        }
    }
}
