/*
 * Keeps one prebuilt chat tab ready so opening a chat does not wait for a ChatViewControl to be
 * constructed. PrepareCache schedules a tab to be built at application-idle priority; GetContainer
 * hands out the cached tab, or builds one synchronously when none is ready, schedules a
 * replacement, and initializes the tab with the chat and visitor display name. The static fields
 * hold the shared cache state. Each built tab is inserted into the tab collection immediately and
 * kept unfocusable while it waits in the cache.
 */
using System.Collections.ObjectModel;
using DesktopClient.Views.Controls.ChatTab;

namespace DesktopClient.View
{
    static class ChatCache
    {
        private static bool _cacheLaunched;

        /// <summary>
        /// The single ready tab, or null when the cache is empty or a refill is still pending.
        /// </summary>
        private static TabItemContainer TabContainer;

        private static void CacheContainer(ObservableCollection<TabItemContainer> tabs)
        {
            _log("CacheContainer(): Caching new tab");
            // Deferred to idle priority so building the heavy control does not compete with input
            // or rendering.
            DesktopClient.Model.App.Miscalenious.DoOnUIThreadAsync(()=>
            {
                TabContainer = CreateContainer(tabs);
            }, 
            System.Windows.Threading.DispatcherPriority.ApplicationIdle, 200);
        }

        private static TabItemContainer CreateContainer(ObservableCollection<TabItemContainer> tabs)
        {
            _log("CreateContainer()");
            var chat = new ChatViewControl();
            chat.Focusable = false;

            if (DesktopClient.Model.App.Chat.ChatPreloadHolder != null)
            {
                DesktopClient.Model.App.Chat.ChatPreloadHolder.Content = chat; // to ensure that full load process will not start while being in cache
            }
            var container = new TabItemContainer(chat, TabItemContainer.Types.Chat);
            // Inserted at index 2, so the collection must already hold at least two tabs or Insert
            // throws ArgumentOutOfRangeException.
            tabs.Insert(2, container);
            return container;
        }


        internal static TabItemContainer GetContainer(DesktopClient.Model.Chat chat, ObservableCollection<TabItemContainer> tabs)
        {
            _log("GetContainer()");
            var result = GetCache(tabs);
            result.Initialize(chat, chat.Visitor.DisplayName);
            return result;
        }

        private static void _log(string message)
        {
            Log.Information(nameof(ChatCache), message);
        }

        private static TabItemContainer GetCache(ObservableCollection<TabItemContainer> tabs)
        {
            _log("GetCache()");
            var result = TabContainer;

            if (result == null)
            {
                _log("Cache is empty. Creating new chat tab");
                result = CreateContainer(tabs);

                // On the empty-cache path a refill is scheduled only the first time; afterwards
                // refills come from the cached-tab branch.
                if (!_cacheLaunched)
                {
                    _cacheLaunched = true;
                    
                    CacheContainer(tabs); // next one
                }
            }
            else
            {
                _log("Using cached tab");
                // Cleared before the refill is scheduled so the same container is never handed out
                // twice.
                TabContainer = null;

                if (DesktopClient.Model.App.Chat.ChatPreloadHolder != null)
                {
                    // Detaches the cached control from the preload holder now that it becomes a
                    // live chat.
                    DesktopClient.Model.App.Chat.ChatPreloadHolder.Content = null;
                }

                CacheContainer(tabs); // next one
            }

            // Restores the focusability that CreateContainer turned off while the tab sat in the
            // cache.
            if (result.Content is System.Windows.FrameworkElement)
            {
                (result.Content as System.Windows.FrameworkElement).Focusable = true;
            }

            return result;
        }

        public static void PrepareCache(ObservableCollection<TabItemContainer> tabs)
        {
            CacheContainer(tabs);
        }
    }
}
