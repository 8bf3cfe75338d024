/*
 * Outlines document blocks under the pointer, gives them a tooltip, and on click shows the block's
 * data context in a message box and stores the block in App.Debug.Object. Blocks are wired once
 * each; a list of weak references records which ones already are, without keeping them alive
 * through that list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DesktopClient.Logic;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public static class Highlighter
    {
        private static readonly List<System.WeakReference> _hash = new List<System.WeakReference>();

        /// <summary>
        /// Wires every live Block that ObjectTracker still tracks; blocks already wired are skipped
        /// by TurnOnHighlight.
        /// </summary>
        public static void TurnOnForExistingElements()
        {
            foreach (Block element in ObjectTracker.GetAllLiveTrackedObjects().OfType<Block>())
            {
                TurnOnHighlight(element);
            }
        }

        public static void TurnOnHighlight(Block element)
        {
            // Collected entries fail IsAlive and never match, so only a still-living wired block
            // prevents a second set of handlers.
            if (_hash.Any(c => c.IsAlive && c.Target == element))
                return;

            _hash.Add(new System.WeakReference(element));
            element.MouseEnter += (s, e) => HighlightOn(element);
            if (element.DataContext is BaseNotification)
            {
                // Notifications supply their own Tooltip text; any other data context is used as
                // the tooltip directly.
                ToolTipService.SetToolTip(element, ((BaseNotification)element.DataContext).Tooltip);
            }
            else
            {
                ToolTipService.SetToolTip(element, element.DataContext);
            }
            element.PreviewMouseLeftButtonDown += (s, e) =>
                                                  {
                                                      var context = element.DataContext;
                                                      MessageBox.Show(context.ToString());
                                                      DesktopClient.Model.App.Debug.Object = element;
                                                  };
            element.MouseLeave += (s, e) => HighlightOff(element);
            element.IsEnabledChanged +=
                (s, e) =>
                    {
                        // Disabling a block clears its highlight so it does not remain outlined.
                        if (((bool) e.NewValue) == false)
                        {
                            HighlightOff(element);
                        }
                    };
        }

        private static void HighlightOn(Block element)
        {
            element.BorderBrush = Brushes.DodgerBlue;
            element.BorderThickness = new Thickness(1);
            element.Background = Brushes.LightSkyBlue;
        }

        private static void HighlightOff(Block element)
        {
            element.BorderBrush = Brushes.Transparent;
            element.BorderThickness = new Thickness(0);
            element.Background = Brushes.Transparent;
        }
    }
}
