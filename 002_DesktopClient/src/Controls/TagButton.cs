/*
 * Adapts the shared tag button to quick-response tags. An edit renames the tag through the
 * application-wide quick-response store. A colour change repaints the button from that store's
 * palette, which is keyed by MarkColor.
 */
using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Media;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
    public class TagButton : TagButtonBase
    {
        protected override void OnEdited(object tag, string text)
        {
            // Edits on anything other than a QuickResponseTag are ignored.
            QuickResponseTag qrTag = tag as QuickResponseTag;
            if (qrTag != null)
            {
                // The new label comes from GetUniqueLabel, given the typed text and this tag, not
                // from the text itself.
                qrTag.Label = App.QuickResponses.GetUniqueLabel(text, qrTag);
            }
        }

        protected override void ColorUpdate()
        {
            Brush background, border;

            // A MarkColor that is not in the palette falls back to a white background with a
            // ghost-white border.
            if (App.QuickResponses.Colors.ContainsKey(MarkColor))
            {
                Tuple<Brush, Brush> colors = App.QuickResponses.Colors[MarkColor];
                background = colors.Item1;
                border = colors.Item2;
            }
            else
            {
                background = Brushes.White;
                border = Brushes.GhostWhite;
            }

            this.Background = background;
            this.BorderBrush = border;
        }
    }
}
