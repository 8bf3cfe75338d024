/*
 * Static front for modal message boxes: each method passes its message, optional callback and a
 * default title for its kind straight to the matching RhMessageBox call. Question differs from the
 * other four in that its callback takes a bool.
 */
namespace DesktopClient.Logic
{
    using System;
    using DesktopClient.View;
    #region public static class Messages
    public static class Messages
    {
        public static void Notification(string message,
		                                string title = "Notification", 
		                                Action callback = null)
        {
            RhMessageBox.ShowNotification(message, title, callback);
        }

        public static void Exclamation(string message,
		                               string title = "Exclamation", 
		                               Action callback = null)
        {
            RhMessageBox.ShowExclamation(message, title, callback);
        }
        public static void Warning(string message,
		                           string title = "Warning", 
		                           Action callback = null)
        {
            RhMessageBox.ShowWarning(message, title, callback);
        }

        /// <summary>
        /// The Action&lt;bool&gt; callback is handed to RhMessageBox.ShowQuestion unchanged, so any
        /// caller passing a plain Action must wrap it.
        /// </summary>
        public static void Question(string message,
		                            string title = "Question", 
		                            Action<bool> callback = null)
        {
            RhMessageBox.ShowQuestion(message, title, callback);
        }

        public static void Error(string message, 
		                         string title = "Error", 
		                         Action callback = null)
        {
            RhMessageBox.ShowError(message, title, callback);
        }
    }
    #endregion
}
