/*
 * Shows a visitor tag whose colour is found by label. MarkColor comes from the entry in Tags whose
 * Label equals the button's Label, else from CurrentTag. Setting Tags, setting CurrentTag or a
 * label update all rerun _setColors, and ColorUpdate then paints from the quick-response palette,
 * falling back to white.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DesktopClient.Logic;
using DesktopClient.Model;
using System.Collections.ObjectModel;
using System.Linq;

namespace DesktopClient.Controls
{
    public class VisitorTagButton : TagButtonBase
    {
        public VisitorTagButton()
        {
            // Uses the base type's style key, so this button shares the TagButtonBase template.
            DefaultStyleKey = typeof(TagButtonBase);
        }

        #region VisitorTags

        public ObservableCollection<VisitorTag> Tags
        {
            get { return (ObservableCollection<VisitorTag>)GetValue(TagsProperty); }
            set { SetValue(TagsProperty, value); }
        }

        public VisitorTag CurrentTag
        {
            get { return (VisitorTag)GetValue(CurrentTagProperty); }
            set { SetValue(CurrentTagProperty, value); }
        }

        /// <summary>
        /// Tags and CurrentTag share the _updateColors callback, so replacing either one reselects
        /// the colour.
        /// </summary>
        public static readonly DependencyProperty TagsProperty = DependencyProperty.Register("Tags",
            typeof(ObservableCollection<VisitorTag>), typeof(VisitorTagButton),
            new PropertyMetadata(_updateColors));

        public static readonly DependencyProperty CurrentTagProperty = DependencyProperty.Register("CurrentTag",
            typeof(VisitorTag), typeof(VisitorTagButton),
            new PropertyMetadata(_updateColors));

        #endregion VisitorTags

        protected override void OnEdited(object tag, string text)
        {
            // A null tag means nothing to rename, and the edit is dropped.
            if (tag == null)
                return;

            // The typed text becomes the label as is.
            Label = text;
        }

        /// <summary>
        /// A new label can match a different entry in Tags, so the colour is chosen again.
        /// </summary>
        protected override void LabelUpdate()
        {
            _setColors();
        }

        private static void _updateColors(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VisitorTagButton button = (VisitorTagButton)d;
            button._setColors();
        }

        protected override void ColorUpdate()
        {
            Brush background, border;

            // Colours not in the palette fall back to a white background and a ghost-white border,
            // as in TagButton.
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

        private void _setColors()
        {
            // The colour is that of the listed tag with this label, else that of the current tag.
            VisitorTag tag = Tags != null ? Tags.FirstOrDefault(c => c.Label == Label) : null;
            // Example: Tags holds "A" with colour 2 and "B" with colour 5; Label "B" gives
            // MarkColor 5, while Label "X" takes CurrentTag's colour.
            if (tag == null)
                tag = CurrentTag;
            // With no match and no CurrentTag, MarkColor keeps its previous value.
            if (tag != null)
                MarkColor = (int)tag.MarkColor;
        }
    }
}
