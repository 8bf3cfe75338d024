/*
 * A shared registry of named callbacks that run only while Intercepting is true. Errors in those
 * callbacks are logged. CreationInteceptors holds a single hook that is called when a chat view is
 * created, and it shows any error in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DesktopClient.Model;
using DesktopClient.Views.Controls.ChatTab;

namespace DesktopClient.Logic
{
    public class InterceptorHelper
    {
        public static readonly InterceptorHelper Instance = new InterceptorHelper();

        public CreationInteceptors Creation = new CreationInteceptors();

        private readonly Dictionary<string, MulticastDelegate> _callbacks = new Dictionary<string, MulticastDelegate>();

        protected InterceptorHelper()
        {
        }

        /// <summary>
        /// Reading an unknown key returns null. Setting a key replaces any callback already stored
        /// under it.
        /// </summary>
        public MulticastDelegate this[string key]
        {
            get
            {
                MulticastDelegate callback;
                _callbacks.TryGetValue(key, out callback);
                return callback;
            }
            set { _callbacks[key] = value; }
        }

        public bool Intercepting { get; set; }

        public void Invoke(string key, params object[] args)
        {
            // Intercepting starts as false, so no callback runs until it is set.
            if (!Intercepting)
            {
                return;
            }

            try
            {
                var callback = this[key];
                if (callback == null)
                {
                    return;
                }

                // DynamicInvoke passes args positionally. A wrong count or type, or an exception
                // inside the callback, is caught and logged below.
                callback.DynamicInvoke(args);
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "InterceptorHelper", "Error in interceptor for " + key);

            }
        }
    }

    public class CreationInteceptors
    {
        public Action<ChatViewControl> Chat;

        public void OnChat(ChatViewControl chat)
        {
            try
            {
                if (Chat != null)
                {
                    Chat(chat);
                }
            }
            catch (Exception ex)
            {
                // Unlike Invoke, errors from this hook are shown to the user rather than logged.
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
