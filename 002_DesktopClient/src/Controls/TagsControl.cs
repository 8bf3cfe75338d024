/*
 * Displays a collection of VisitorTag items through a templated control, and offers commands that
 * edit that collection in place. The Tags dependency property holds the collection. AddCommand,
 * DeleteCommand and TagChangedCommand are built in the constructor and change whatever collection
 * Tags holds when they run, so Tags has to be set before any of them executes. OnApplyTemplate
 * looks up the template's "listTags" items control.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Logic;
using DesktopClient.Model;
using JetBrains.Annotations;
using Microsoft.Expression.Interactivity.Core;

namespace DesktopClient.Controls {

    /// <summary>
    /// Представляет визиальный контрол, отображающий тэги.
    /// </summary>
    [RelatedFile("TagsControl.xaml")]
    public class TagsControl : Control
    {
        private ItemsControl listTags;

        /// <summary>
        /// Создает <see cref="TagsControl" />
        /// </summary>
        public TagsControl() {
            // Makes the control pick up the default style keyed by its own type, which supplies
            // the template holding "listTags".
            DefaultStyleKey = typeof (TagsControl);

            // The parameter is added if it is a VisitorTag; otherwise a new empty VisitorTag is
            // added. It is inserted before the last item, and at index 0 when the list is empty.
            // For example, with three tags the new one goes to index 2, so the last tag stays
            // last.
            AddCommand = new ActionCommand(obj => {
                                               var tag = (obj as VisitorTag) ?? new VisitorTag();
                                               Tags.Insert(Math.Max(0, Tags.Count - 1), tag);
                                           });
            // The command parameter must be a Tuple whose first item is the tag being replaced and
            // whose second item is its replacement.
            TagChangedCommand = new RelayCommand<Tuple<object, object>>(TagChanged);

            // The parameter is cast straight to VisitorTag and removed from Tags; a tag not in the
            // list leaves Tags unchanged.
            DeleteCommand = new ActionCommand(
                obj => {
                    var tag = (VisitorTag) obj;
                    Tags.Remove(tag);
                });
        }

        /// <summary>
        /// Replaces the old tag with the new one at the same index, so the tag's position in the
        /// list is kept. For tags A, B, C, changing B to D gives A, D, C.
        /// </summary>
        private void TagChanged([NotNull] Tuple<object, object> tuple)
        {
            var oldTag = (VisitorTag)tuple.Item1;
            var newTag = (VisitorTag)tuple.Item2;
            int index = Tags.IndexOf(oldTag);
            Tags.RemoveAt(index);
            Tags.Insert(index, newTag);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Stays null if the template has no ItemsControl part with that name.
            listTags = GetTemplateChild("listTags") as ItemsControl;
        }

        private TagButtonBase GetTagButton([NotNull] object tag)
        {
            var presenter = (ContentPresenter) listTags.ItemContainerGenerator.ContainerFromItem(tag);
            if (presenter == null)
                return null;
            return presenter.ContentTemplate.FindName("cmdTag", presenter) as TagButtonBase;
        }

        /// <summary>
        /// Позволяет определить список тэгов
        /// </summary>
        public static readonly DependencyProperty TagsProperty =
            DependencyProperty.Register("Tags", typeof (NotifiableObservableCollection<VisitorTag>), typeof (TagsControl), 
            new PropertyMetadata(TagsCallback));

        /// <summary>
        /// Runs only when the Tags property gets a different collection, not when items are added
        /// to or removed from the current collection.
        /// </summary>
        private static void TagsCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TagsControl) d;
            control.TagsChanged();
        }

        /// <summary>
        /// The collection the three commands edit directly.
        /// </summary>
        public NotifiableObservableCollection<VisitorTag> Tags
        {
            get { return (NotifiableObservableCollection<VisitorTag>) GetValue(TagsProperty); }
            set { SetValue(TagsProperty, value); }
        }

        private void TagsChanged()
        {
        }

        /// <summary>
        /// Filled by the constructor with the insert-before-last behaviour, and can be replaced
        /// through a binding.
        /// </summary>
        public static readonly DependencyProperty AddCommandProperty =
            DependencyProperty.Register("AddCommand", typeof (ICommand), typeof (TagsControl), new PropertyMetadata(default(ICommand)));

        public ICommand AddCommand
        {
            get { return (ICommand) GetValue(AddCommandProperty); }
            set { SetValue(AddCommandProperty, value); }
        }

        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof (ICommand), typeof (TagsControl), new PropertyMetadata(default(ICommand)));

        public ICommand DeleteCommand
        {
            get { return (ICommand) GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public static readonly DependencyProperty ItemsToExcludeProperty = DependencyProperty.Register(
            "ItemsToExclude", typeof (ObservableCollection<VisitorTag>), typeof (TagsControl), new PropertyMetadata(default(PropertyChangedCallback)));

        public ObservableCollection<VisitorTag> ItemsToExclude
        {
            get
            {
                return (ObservableCollection<VisitorTag>) GetValue(ItemsToExcludeProperty);
            }
            set { SetValue(ItemsToExcludeProperty, value); }
        }

        /// <summary>
        /// Filled by the constructor with TagChanged, which expects a Tuple of old and new tag.
        /// </summary>
        public static readonly DependencyProperty TagChangedCommandProperty = DependencyProperty.Register(
            "TagChangedCommand", typeof (ICommand), typeof (TagsControl), new PropertyMetadata(default(ICommand)));

        public ICommand TagChangedCommand
        {
            get
            {
                return (ICommand) GetValue(TagChangedCommandProperty);
            }
            set { SetValue(TagChangedCommandProperty, value); }
        }
    }
}
