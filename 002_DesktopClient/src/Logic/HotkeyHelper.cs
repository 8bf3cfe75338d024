/*
 * Binds key combinations to actions and dispatches key presses to callbacks. Load reads the
 * bindings from the settings, adds the defaults and arranges for the bindings to be saved with the
 * settings. ListenTo hooks an element's preview key-down event, and OnKeyDown finds the pressed
 * key's action and calls every handler registered under that action's name, passing the action's
 * parameter. SetHotKey and ClearHotKey edit the bindings and raise OnHotkeyChanged. Dispatch stops
 * while the helper is frozen or the General feature is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DesktopClient.Classes;
using DesktopClient.Model;

namespace DesktopClient.Logic
{
    public class HotkeyHelper
    {
        /// <summary>
        /// When a binding is cleared, the key in the pair is Hotkey.None.
        /// </summary>
        public event EventHandler<EventArgs<Tuple<Hotkey, HotkeyAction>>> OnHotkeyChanged;

        /// <summary>
        /// The constructor is protected, so code uses this one shared instance.
        /// </summary>
        public static readonly HotkeyHelper Instance = new HotkeyHelper();

        private bool _isEnabled = true;
        
        /// <summary>
        /// Each key maps to one action. Load replaces the whole dictionary, which discards any
        /// binding made before it.
        /// </summary>
        private Dictionary<Hotkey, HotkeyAction> _actions = new Dictionary<Hotkey, HotkeyAction>();
        /// <summary>
        /// Handlers are keyed by the action name alone, so bindings of one action with different
        /// parameters share the same callbacks. Each callback gets the parameter of the binding
        /// that fired.
        /// </summary>
        private readonly Dictionary<string, List<Tuple<Action<string>, Func<bool>>>> _handlers = new Dictionary<string, List<Tuple<Action<string>, Func<bool>>>>();

        protected HotkeyHelper()
        {
        }

        /// <summary>
        /// There is no nesting count, so one Unfreeze undoes any number of Freeze calls.
        /// </summary>
        public void Freeze()
        {
            _isEnabled = false;
        }

        public void Unfreeze()
        {
            _isEnabled = true;
        }

        public void ListenTo(UIElement element)
        {
            WeakEventListener<HotkeyHelper, UIElement, KeyEventArgs> weakEventListener = new WeakEventListener<HotkeyHelper, UIElement, KeyEventArgs>(this, element);
            // With handledEventsToo set, keys reach the helper even after a control has already
            // handled them.
            element.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(weakEventListener.OnEvent), true);
            weakEventListener.OnEventAction = (i, s, e) => i.OnKeyDown(e);
        }

        /// <summary>
        /// Duplicates are kept, so registering the same callback twice makes it run twice on each
        /// press.
        /// </summary>
        public void RegisterActionCallback(HotkeyAction action, Action<string> callback, Func<bool> canExecute = null)
        {
            List<Tuple<Action<string>, Func<bool>>> handlers = GetHandlers(action.Action);
            handlers.Add(new Tuple<Action<string>, Func<bool>>(callback, canExecute));
        }

        public void UnregisterActionCallback(HotkeyAction action, Action<string> callback)
        {
            List<Tuple<Action<string>, Func<bool>>> handlers = GetHandlers(action.Action);
            // Removes every entry with that callback, whatever its canExecute.
            List<Tuple<Action<string>, Func<bool>>> handlersToRemove = handlers.Where(c => c.Item1 == callback).ToList();
            foreach (Tuple<Action<string>, Func<bool>> handlerToRemove in handlersToRemove)
                handlers.Remove(handlerToRemove);
        }

        /// <summary>
        /// An unknown action gets an empty list, which is stored, so callers always receive a list
        /// they can change.
        /// </summary>
        private List<Tuple<Action<string>, Func<bool>>> GetHandlers(string action)
        {
            List<Tuple<Action<string>, Func<bool>>> handlers;
            if (!_handlers.TryGetValue(action, out handlers))
            {
                handlers = new List<Tuple<Action<string>, Func<bool>>>();
                _handlers[action] = handlers;
            }
            return handlers;
        }

        private void OnKeyDown(KeyEventArgs e)
        {
            if (App.Features.General == null || !App.Features.General.IsEnabled)
                return;

            if (!_isEnabled)
                return;
            
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The hotkey takes the modifiers held now, as the hotkey editor's does.
            Hotkey hotkey = new Hotkey(key);

            HotkeyAction action;
            if (!_actions.TryGetValue(hotkey, out action))
                return;

            List<Tuple<Action<string>, Func<bool>>> handlers;
            if (!_handlers.TryGetValue(action.Action, out handlers) || handlers == null)
                return;

            // Iterates over a copy, so a callback may register or unregister handlers while
            // dispatch is running.
            foreach (Tuple<Action<string>, Func<bool>> handler in handlers.ToList())
            {
                Action<string> callback = handler.Item1;
                Func<bool> canExecute = handler.Item2;

                try
                {
                    // Handled is set before the callback runs, so the key stays handled even if
                    // the callback throws. If no canExecute passes, the key goes on to the
                    // controls. An exception is logged, and the remaining handlers still run.
                    if (canExecute == null || canExecute())
                    {
                        e.Handled = true;
                        callback(action.Parameter);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "HotkeyHelper", "Error while calling hotkey " + hotkey + " for action " + action);
                }
            }
        }

        public void Save()
        {
            string hotkeys = App.Serialization.Serialize(_actions, false);
            App.Settings.Hotkeys = hotkeys;
        }

        public void Load()
        {
            _actions = App.Serialization.Deserialize(App.Settings.Hotkeys, new Dictionary<Hotkey, HotkeyAction>(), false);

            // Defaults are applied after loading, so saved bindings and removals take precedence
            // over them.
            InitializeHardcodedHotkeys();

            // From now on the bindings are written into the settings each time these are saved.
            App.Settings.SettingsSaving -= OnSettingsSaving;
            // Removing the handler just above keeps a repeated Load from subscribing twice.
            App.Settings.SettingsSaving += OnSettingsSaving;
        }

        private void OnSettingsSaving(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Save();
        }

        private void SetDefaultHotkey(HotkeyAction action, Key key, bool ctrl, bool alt, bool shift)
        {
            // this hotkey is already set to something and should not be reset to default
            // we do not lock user hotkeys and allow them to be changed, but once deleted (e.g. set to None int the control),
            // we assume the user doesn't want to use it, so we don't set default hotkey when action doesn't have any shortcuts
            // nor when the user gave the default key to another action
            if (_actions.ContainsValue(new HotkeyAction(action.Action, string.Empty)) || _actions.ContainsKey(new Hotkey(key, ctrl, alt, shift)))
                return;

            // Defaults always carry an empty parameter. For example, GotoVisitorById gets Ctrl+G
            // unless Ctrl+G is taken or the action already has a key, including its removal key.
            SetHotKey(action.Action, string.Empty, new Hotkey(key, ctrl, alt, shift));
        }

        /// <summary>
        /// For example, giving key K to action A while K belongs to B clears A's old key, then
        /// clears B, then binds K to A. Each of these steps raises OnHotkeyChanged.
        /// </summary>
        public void SetHotKey(HotkeyAction action, Hotkey key)
        {
            // A removal is kept under a keyless entry of the action's own, so that every removed
            // default stays removed at the next start; an action without a key has none to remove.
            if (key.IsNone && Get(action).IsNone) return;
            if (key.IsNone) key = Hotkey.Removed(action);

            Hotkey current = Get(action);
            if (current.Equals(key)) return;

            HotkeyAction existingAction = GetHotkeyAction(key);
            if (existingAction.Equals(action)) return;

            ClearHotKey(action);
            // Freeing the key from the other action keeps every key bound to one action.
            if (!existingAction.IsNone && !existingAction.Equals(action))
                ClearHotKey(existingAction);

            _actions[key] = action;

            if (OnHotkeyChanged != null)
                OnHotkeyChanged(this, new EventArgs<Tuple<Hotkey, HotkeyAction>>(new Tuple<Hotkey, HotkeyAction>(key, action)));
        }

        public void SetHotKey(string action, string parameter, Hotkey key)
        {
            SetHotKey(new HotkeyAction(action, parameter), key);
        }

        /// <summary>
        /// Removes only the first key found for the action and reports it with Hotkey.None.
        /// </summary>
        public void ClearHotKey(HotkeyAction action)
        {
            if (!_actions.ContainsValue(action))
                return;

            Hotkey key = _actions.First(c => c.Value.Equals(action)).Key;
            _actions.Remove(key);

            if (OnHotkeyChanged != null)
                OnHotkeyChanged(this, new EventArgs<Tuple<Hotkey, HotkeyAction>>(new Tuple<Hotkey, HotkeyAction>(Hotkey.None, action)));
        }

        /// <summary>
        /// An unbound key gives HotkeyAction.None rather than null.
        /// </summary>
        public HotkeyAction GetHotkeyAction(Hotkey key)
        {
            HotkeyAction action;
            if (!_actions.TryGetValue(key, out action))
                return HotkeyAction.None;

            return action;
        }

        private void InitializeHardcodedHotkeys()
        {
            // The setting decides whether quick responses open with Ctrl+Space or Up, and whether
            // Up or Left edits the last message. Because SetDefaultHotkey skips actions that are
            // already bound, changing the setting later does not move existing bindings.
            if (App.Settings.QuickResponseHotkey)
            {
                SetDefaultHotkey(HotkeyAction.OpenQuickResponsesList, Key.Space, true, false, false);
                SetDefaultHotkey(HotkeyAction.EditLastMessage, Key.Up, false, false, false);
            }
            else
            {
                SetDefaultHotkey(HotkeyAction.OpenQuickResponsesList, Key.Up, false, false, false);
                SetDefaultHotkey(HotkeyAction.EditLastMessage, Key.Left, false, false, false);
            }

            SetDefaultHotkey(HotkeyAction.GotoVisitorById, Key.G, true, false, false);
            SetDefaultHotkey(HotkeyAction.OpenUnreadChatsList, Key.Tab, false, false, false);
            SetDefaultHotkey(HotkeyAction.CloseAllOfflineTabs, Key.W, true, true, false);
            SetDefaultHotkey(HotkeyAction.OpenClosedTab, Key.T, true, false, true);
        }

        /// <summary>
        /// Searches the values linearly and returns the first key in enumeration order. Returns
        /// Hotkey.None if the action is unbound.
        /// </summary>
        public Hotkey Get(HotkeyAction action)
        {
            if (!_actions.ContainsValue(action))
                return Hotkey.None;

            return _actions.First(c => c.Value.Equals(action)).Key;
        }

        public List<string> GetActionParameters(HotkeyAction action)
        {
            // Matches on the action name only and skips empty parameters, so default bindings add
            // nothing to the list.
            return _actions.Where(c => c.Value.Action == action.Action && !string.IsNullOrEmpty(c.Value.Parameter)).Select(c => c.Value.Parameter).ToList();
        }
    }
}
