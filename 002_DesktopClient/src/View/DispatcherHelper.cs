/*
 * Queues actions on the current application's UI dispatcher and pumps its queue. Dispatch posts
 * asynchronously and does nothing without a current application, and TryDispatch also swallows any
 * exception. DoEvents runs a nested frame until the queued work ahead of Background priority has
 * been processed.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DesktopClient.View
{
    public class DispatcherHelper
    {
        public static void Dispatch(Action action)
        {
            if (DesktopApplication.Current != null)
                DesktopApplication.Current.Dispatcher.BeginInvoke(action);
        }

        public static void TryDispatch(Action action)
        {
            try
            {
                if (DesktopApplication.Current != null && DesktopApplication.Current.Dispatcher != null)
                    Dispatch(action);
            }
            catch { }//Exception ignored.
        }

        public static void DoEvents()
        {
            DoEvents(DesktopApplication.Current.Dispatcher);
        }

        public static void DoEvents(Dispatcher dispatcher)
        {
            var frame = new DispatcherFrame();
            // The callback runs at Background priority, after pending higher-priority work, and
            // clearing Continue makes PushFrame return.
            dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate(object arg)
            {
                var f = arg as DispatcherFrame;
                f.Continue = false;
            }, frame);
            // Blocks here in a nested message loop until the callback above has run.
            Dispatcher.PushFrame(frame);
        }
    }
}
