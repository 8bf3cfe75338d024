/*
 * Builds a two-column grid of property names and values for the Visitor set as DataContext,
 * rebuilding it whenever the DataContext changes, and lets the user edit and save that visitor's
 * comment in place. Rows come first from Visitor.Properties, then from the visitor's custom
 * fields. Rows 4 and 5 are held back for tag and comment panels, which are moved out of LayoutRoot
 * into the grid. The presenter classes at the end each place themselves into a row and column. The
 * value presenters read a static template selector that CreateList assigns before creating any of
 * them.
 */
namespace DesktopClient.View
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using DesktopClient.Classes;
    using DesktopClient.Controls;
    using DesktopClient.Logic;
    using DesktopClient.Model;

    public partial class VisitorDetailsView: UserControl, IDisposable
    {
        /// <summary>
        /// Grid row reserved for CommentPanel when the VisitorComment feature is on; property rows
        /// skip over it.
        /// </summary>
        const int commentRowNum = 5;
        /// <summary>
        /// Grid row reserved for TagsPanel when the General feature is on.
        /// </summary>
        const int tagsRowNum = 4;

        /// <summary>
        /// True between Comment_Edit and StopEditing; it suppresses the hover icon and repeated
        /// edit starts.
        /// </summary>
        bool _editing;
        /// <summary>
        /// Comment text captured when editing starts, written back on cancel.
        /// </summary>
        string _lastComment;
        /// <summary>
        /// Shared by every grid cell and the comment box; it is created anew on each CreateList.
        /// </summary>
        SolidColorBrush borderBrush;

        public VisitorDetailsView()
        {
            InitializeComponent();

            if (App.IsDesignMode) return;

            DataContextChanged += (obj, args) => CreateList();

            // Subscribes through a listener object rather than a handler on this view;
            // OnEventAction receives the view instance as its first argument.
            var listener = new WeakEventListener<VisitorDetailsView, VisitorHelper, EventArgs>(this, App.Visitors);
            App.Visitors.CurrentVisitorChanged += listener.OnEvent;
            listener.OnEventAction += (i, s, e) => i.OnCurrentVisitorChanged();

            // Showing or hiding the view re-evaluates the preview, because the preview state
            // depends on IsVisible.
            IsVisibleChanged += (param0, param1) => OnCurrentVisitorChanged();
        }

        private void OnCurrentVisitorChanged()
        {
            // The preview follows this view's visibility only while it displays the current
            // visitor. If it shows another visitor while a current one exists, the preview state
            // is left untouched.
            if (DataContext != null && DataContext == App.Visitors.Current)
            {
                App.Browser.PreviewVisible = IsVisible;
            }
            else if (App.Visitors.Current == null)
            {
                App.Browser.PreviewVisible = false;
            }
        }

        public void CreateList()
        {
            var visitor = DataContext as Visitor;
            if (visitor == null) return;

            // Clearing first lets repeated DataContext changes rebuild from scratch instead of
            // stacking rows.
            grid.Children.Clear();
            grid.RowDefinitions.Clear();

            // Must run before any value presenter is constructed, since their constructors copy
            // this static into each ContentPresenter.
            VisitorPropertyValuePresenter._templateSelector = (DataTemplateSelector)FindResource("templateSelector");
            VisitorPropertyCustomFieldValuePresenter._templateSelector = VisitorPropertyValuePresenter._templateSelector;

            var rowIndex = 0;

            var nameThick = new Thickness(12, 4, 24, 4);
            var valueThick = new Thickness(4);

            borderBrush = new SolidColorBrush(Color.FromArgb(100, 200, 200, 200));

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Trace with both features on: properties 0 to 3 take rows 0 to 3. At rowIndex 4 the
            // tags check bumps it to 5, then the comment check bumps it to 6, so property 4 lands
            // in row 6. Rows 4 and 5 stay empty for the panels added below.
            foreach (var property in Visitor.Properties)
            {
                if (rowIndex == tagsRowNum && App.Features.General.IsEnabled)
                {
                    rowIndex++;

                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                if (rowIndex == commentRowNum && App.Features.VisitorComment.IsEnabled)
                {
                    rowIndex++;

                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var namePresenter = new VisitorPropertyNamePresenter(GetString.Get(property.Value.Description), rowIndex);
                var valuePresenter = new VisitorPropertyValuePresenter(property, rowIndex);

                namePresenter.Padding = nameThick;
                valuePresenter.Padding = valueThick;

                namePresenter.BorderBrush = borderBrush;
                valuePresenter.BorderBrush = borderBrush;

                grid.Children.Add(namePresenter);
                grid.Children.Add(valuePresenter);

                rowIndex++;
            }

            if (App.Features.CustomFields.IsEnabled)
                foreach (var column in visitor.CustomFields)
                {
                    // The index is bumped before use. After five properties the loop leaves
                    // rowIndex at 7, so the first custom field goes to row 8.
                    rowIndex++;

                    {
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }

                    var namePresenter = new VisitorPropertyNamePresenter(column.Name, rowIndex);
                    var valuePresenter = new VisitorPropertyCustomFieldValuePresenter(column, rowIndex);

                    namePresenter.Padding = nameThick;
                    valuePresenter.Padding = valueThick;

                    namePresenter.BorderBrush = borderBrush;
                    valuePresenter.BorderBrush = borderBrush;

                    grid.Children.Add(namePresenter);
                    grid.Children.Add(valuePresenter);
                }

            {
                if (App.Features.VisitorComment.IsEnabled)
                {
                    // The label uses the fixed commentRowNum, matching the row the property loop
                    // skipped.
                    var namePresenter = new VisitorPropertyNamePresenter(GetString.Get("txt_VisitorComment"), commentRowNum);

                    namePresenter.Padding = nameThick;
                    namePresenter.BorderBrush = borderBrush;

                    grid.Children.Add(namePresenter);

                    // CommentPanel is declared under LayoutRoot, and a WPF element can have only
                    // one parent, so it must be detached before joining grid. On later rebuilds,
                    // grid.Children.Clear has already detached it.
                    LayoutRoot.Children.Remove(CommentPanel);

                    CommentPanel.BorderBrush = borderBrush;

                    {
                        Grid.SetRow(CommentPanel, commentRowNum);
                        Grid.SetColumn(CommentPanel, 1);
                    }

                    grid.Children.Add(CommentPanel);
                }

                // The tag row is reserved whenever General is on, but it is filled only when at
                // least one tag exists; otherwise it stays empty.
                if (App.Features.General.IsEnabled && App.Visitors.VisitorTags.Any())
                {
                    var namePresenter = new VisitorPropertyNamePresenter(GetString.Get("txt_VisitorTags"), tagsRowNum);

                    namePresenter.Padding = nameThick;
                    namePresenter.BorderBrush = borderBrush;

                    grid.Children.Add(namePresenter);

                    LayoutRoot.Children.Remove(TagsPanel);

                    TagsPanel.BorderBrush = borderBrush;

                    {
                        Grid.SetRow(TagsPanel, tagsRowNum);
                        Grid.SetColumn(TagsPanel, 1);
                        grid.Children.Add(TagsPanel);
                    }

                    TagsPanel.Visibility = Visibility.Visible;
                }

                // Queued on the UI thread at Normal priority, so the metadata update runs after
                // this layout pass returns.
                App.Miscalenious.DoOnUIThreadAsync(visitor.Meta.Update, DispatcherPriority.Normal);
            }
        }

        public void Dispose()
        {
            // Setting DataContext to null fires DataContextChanged, and CreateList returns early
            // on a non-Visitor.
            DataContext = null;
            grid.Children.Clear();
        }

        private void Comment_MousEnter(object sender, MouseEventArgs e)
        {
            // The pencil icon is offered only while not already editing.
            if (_editing) return;

            edit.Visibility = Visibility.Visible;
        }

        private void Comment_MouseLeave(object sender, MouseEventArgs e)
        {
            edit.Visibility = Visibility.Collapsed;
        }

        private void Comment_Edit(object sender, MouseButtonEventArgs e)
        {
            if (_editing) return;

            _editing = true;

            edit.Visibility = Visibility.Collapsed;

            PanelEdit.Visibility = Visibility.Visible;

            txtComment.BorderBrush = borderBrush;

            // Snapshot restored by Comment_CancelEdit.
            _lastComment = txtComment.Text;

            txtComment.Focus();
            // Places the caret after the existing text; a null Text counts as length 0.
            txtComment.CaretIndex = (txtComment.Text ?? "").Length;

            // Stops the click from bubbling to parent handlers.
            e.Handled = true;
        }

        private void Comment_CancelEdit(object sender, RoutedEventArgs e)
        {
            // SetCurrentValue keeps the binding to Meta.Comment, which a plain set would drop.
            txtComment.SetCurrentValue(TextBox.TextProperty, _lastComment);

            StopEditing();
        }

        private void StopEditing()
        {
            _editing = false;

            PanelEdit.Visibility = Visibility.Collapsed;

            txtComment.BorderBrush = Brushes.Transparent;

            // Clears logical focus within the box's focus scope and keyboard focus, so txtComment
            // stops looking active after the edit ends.
            var scope = System.Windows.Input.FocusManager.GetFocusScope(txtComment);

            System.Windows.Input.FocusManager.SetFocusedElement(scope, null);

            System.Windows.Input.Keyboard.Focus(null);
        }

        private void Comment_ConfirmEdit(object sender, RoutedEventArgs e)
        {
            // The new text becomes the cancel baseline; Meta is then assigned and saved
            // explicitly.
            _lastComment = txtComment.Text;
            var visitor = DataContext as Visitor;
            if (visitor != null) { visitor.Meta.Comment = txtComment.Text; visitor.Meta.Save(); }

            StopEditing();
        }

        private void Comment_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled here; confirming goes through Comment_ConfirmEdit.
            if (e.Key == Key.Escape)
                Comment_CancelEdit(sender, e);
        }
    }

    public sealed class VisitorPropertyNamePresenter : Border
    {
        public VisitorPropertyNamePresenter(string value, int row)
        {
            // Right and bottom edges draw the vertical divider and the row separator for the name
            // column.
            BorderThickness = new Thickness(0, 0, 1, 1);

            Grid.SetRow(this, row);

            Child = new TextBlock { Text = value };
        }
    }

    public sealed class VisitorPropertyValuePresenter : Border
    {
        public static DataTemplateSelector _templateSelector;
        private readonly Dictionary<Type, IValueConverter> _converters = new Dictionary<Type, IValueConverter>();

        public VisitorPropertyValuePresenter(KeyValuePair<string, PropertyDescriptionAttribute> value, int row)
        {
            BorderThickness = new Thickness(0, 0, 0, 1);

            Grid.SetRow(this, row);
            Grid.SetColumn(this, 1);

            // Fields disabled in VisitorDetails get "HiddenDataTemplate"; otherwise
            // SelectableStyle wins over Style when set. The chosen name is stored in Tag for the
            // selector.
            var templateName = App.Features.VisitorDetails.IsFieldEnabled(value.Key) ? value.Value.SelectableStyle ?? value.Value.Style : "HiddenDataTemplate";

            ContentPresenter p = new ContentPresenter
            {
                ContentTemplateSelector = _templateSelector,
                Tag = templateName
            };

            var binding = new Binding { StringFormat = value.Value.StringFormat };
            // A Direct property has no path, so it binds to the whole DataContext (the Visitor)
            // rather than to a member named by the key.
            if (!value.Value.Direct) binding.Path = new PropertyPath(value.Key);

            if (value.Value.Converter != null)
            {
                // The cache belongs to this presenter instance, so each presenter creates its own
                // converter object for its property.
                if (!_converters.ContainsKey(value.Value.Converter))
                    _converters[value.Value.Converter] = Activator.CreateInstance(value.Value.Converter) as IValueConverter;

                binding.Converter = _converters[value.Value.Converter];
                binding.ConverterParameter = value.Value.ConverterParameter;
            }

            p.SetBinding(ContentPresenter.ContentProperty, binding);

            Child = p;
        }
    }

    public sealed class VisitorPropertyCustomFieldValuePresenter : Border
    {
        public static DataTemplateSelector _templateSelector;

        public VisitorPropertyCustomFieldValuePresenter(CustomColumn column, int row)
        {
            BorderThickness = new Thickness(0, 0, 0, 1);

            Grid.SetRow(this, row);
            Grid.SetColumn(this, 1);

            ContentPresenter p = new ContentPresenter { ContentTemplateSelector = _templateSelector };

            {
                // Every custom field uses the same template name, whatever its type.
                p.Tag = "DetailsCustomFieldTemplate";
            }

            // Binds to the column object itself, not the DataContext, and only reads from it.
            p.SetBinding(ContentPresenter.ContentProperty, new Binding { Path = new PropertyPath("Value"), Source = column, Mode = BindingMode.OneWay });

            Child = p;
        }
    }
}
