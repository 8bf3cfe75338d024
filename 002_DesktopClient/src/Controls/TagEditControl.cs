/*
 * Edits the tag list of one QuickResponse. Commands bound from the control's template add, delete
 * and swap entries in QuickResponse.Tags. The control also keeps AvailableTags and the add and
 * delete button visibilities in step with that list and with the global tag list.
 * UpdateButtonsVisibility recomputes this state. It runs when the template is applied, when
 * QuickResponse changes, and when a watched tag collection raises CollectionChanged through the
 * listener held in the listener field.
 */
using DesktopClient.Classes;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
    public class TagEditControl : Control
    {
        public TagEditControl()
        {
            // The control's look comes from the style keyed by the TagEditControl type.
            DefaultStyleKey = typeof(TagEditControl);

            // Starts as a copy of every known tag; UpdateButtonsVisibility later replaces it with
            // only the tags not yet on the response.
            AvailableTags = new ObservableCollection<QuickResponseTag>(Model.App.QuickResponses.Tags);
            // Adding does nothing without a response or for a tag already present; a new tag goes
            // to the front, at index 0.
            AddTagCommand = new RelayCommand<QuickResponseTag>(tag =>
            {
                if (QuickResponse == null)
                    return;

                if (QuickResponse.Tags.Contains(tag))
                    return;

                QuickResponse.Tags.Insert(0, tag);
            });
            // ObservableCollection.Remove returns false and changes nothing when the tag is not in
            // the list.
            DeleteCommand = new RelayCommand<QuickResponseTag>(tag =>
                {
                    if (QuickResponse == null)
                        return;

                    QuickResponse.Tags.Remove(tag);
                });

            // The parameter is an (old tag, new tag) pair handled by TagChanged.
            TagChangedCommand = new RelayCommand<Tuple<object, object>>(TagChanged);

            // The listener hands this control back as i, so any change in the global tag list
            // reruns UpdateButtonsVisibility.
            listener = new CollectionChangedWeakListener<TagEditControl>(this, Model.App.QuickResponses.Tags);
            listener.OnEventAction = (i, s, e) => i.UpdateButtonsVisibility();
            Model.App.QuickResponses.Tags.CollectionChanged += listener.OnEvent;
        }

        #region QuickResponse

        /// <summary>
        /// Changing the value runs QuickResponseCallback, which rebinds DataContext, resubscribes
        /// and recomputes the buttons.
        /// </summary>
        public static readonly DependencyProperty QuickResponseProperty = DependencyProperty.Register("QuickResponse",
            typeof (QuickResponse), typeof (TagEditControl), new PropertyMetadata((QuickResponseCallback)));

        private static void QuickResponseCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editControl = (TagEditControl) d;
            editControl.QuickResponseUpdate();
        }

        private void QuickResponseUpdate()
        {
            // DataContext follows QuickResponse, so bindings inside the template resolve against
            // the response itself.
            DataContext = QuickResponse;

            // With null, no new subscription is made, and UpdateButtonsVisibility collapses both
            // buttons.
            if (QuickResponse != null)
                Subscribe(QuickResponse);
            UpdateButtonsVisibility();
        }

        public QuickResponse QuickResponse
        {
            get { return (QuickResponse) GetValue(QuickResponseProperty); }
            set { SetValue(QuickResponseProperty, value); }
        }

        #endregion QuickResponse

        #region Visibility

        public static readonly DependencyProperty DeleteVisibilityProperty =
            DependencyProperty.Register("DeleteVisibility", typeof (Visibility), typeof (TagEditControl), new PropertyMetadata(Visibility.Visible));
        public Visibility DeleteVisibility
        {
            get { return (Visibility) GetValue(DeleteVisibilityProperty); }
            set { SetValue(DeleteVisibilityProperty, value); }
        }

        public static readonly DependencyProperty AddVisibilityProperty =
            DependencyProperty.Register("AddVisibility", typeof (Visibility), typeof (TagEditControl), new PropertyMetadata(Visibility.Visible));
        public Visibility AddVisibility
        {
            get { return (Visibility) GetValue(AddVisibilityProperty); }
            set { SetValue(AddVisibilityProperty, value); }
        }

        #endregion Visibility

        #region Commands

        public static readonly DependencyProperty TagChangedCommandProperty = DependencyProperty.Register("TagChangedCommand",
                                                                                                          typeof(ICommand),
                                                                                                          typeof(TagEditControl),
                                                                                                          new PropertyMetadata(default(ICommand)));
        public ICommand TagChangedCommand
        {
            get { return (ICommand)GetValue(TagChangedCommandProperty); }
            set { SetValue(TagChangedCommandProperty, value); }
        }

        /// <summary>
        /// Swaps oldTag for newTag at the same position: with Tags [A, B, C] and the pair (B, D),
        /// index is 1; removing B leaves [A, C], and inserting D gives [A, D, C].
        /// </summary>
        private void TagChanged(Tuple<object, object> tuple)
        {
            if (QuickResponse == null)
                return;

            QuickResponseTag oldTag = (QuickResponseTag)tuple.Item1;
            QuickResponseTag newTag = (QuickResponseTag)tuple.Item2;
            // oldTag must be in the list; otherwise IndexOf gives -1 and Insert throws.
            int index = QuickResponse.Tags.IndexOf(oldTag);

            QuickResponse.Tags.Remove(oldTag);
            QuickResponse.Tags.Insert(index, newTag);
        }

        #endregion Commands

        #region AvailableTags

        public static readonly DependencyProperty AvailableTagsProperty =
            DependencyProperty.Register("AvailableTags", typeof (ObservableCollection<QuickResponseTag>),
                                        typeof (TagEditControl), new PropertyMetadata());

        public ObservableCollection<QuickResponseTag> AvailableTags
        {
            get { return (ObservableCollection<QuickResponseTag>) GetValue(AvailableTagsProperty); }
            set { SetValue(AvailableTagsProperty, value); }
        }

        #endregion
        #region IsReadOnly

        /// <summary>
        /// IsReadOnly only switches TagButtonEditMode. Button visibility picks up the new value on
        /// the next template apply, response change or tag change.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TagEditControl),
                new PropertyMetadata(IsReadOnlyCallback));

        private static void IsReadOnlyCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editControl = (TagEditControl)d;
            editControl.UpdateIsReadOnly();
        }

        private void UpdateIsReadOnly()
        {
            // True maps to ReadOnly, and false to Selector.
            TagButtonEditMode = IsReadOnly ? TagEditMode.ReadOnly : TagEditMode.Selector;
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        #endregion IsReadOnly

        /// <summary>
        /// Holds one listener at a time: first the one on the global tag list set up in the
        /// constructor, then one per assigned response.
        /// </summary>
        private CollectionChangedWeakListener<TagEditControl> listener;

        private void Subscribe(QuickResponse item)
        {
            // Detaches whatever listener the field holds, which before the first response is the
            // global-list listener from the constructor.
            if (listener != null)
                listener.Detach();

            listener = new CollectionChangedWeakListener<TagEditControl>(this, item.Tags);
            // Changes to the response's own tags reach TagsChanged through the listener, which
            // passes this control as i.
            listener.OnEventAction = (i, s, e) => i.TagsChanged();
            item.Tags.CollectionChanged += listener.OnEvent;
        }

        private void TagsChanged()
        {
            UpdateButtonsVisibility();
        }

        public override void OnApplyTemplate()
        {
            // Properties set before the template existed are reapplied here, so the initial
            // buttons and edit mode match them.
            base.OnApplyTemplate();
            UpdateButtonsVisibility();
            UpdateIsReadOnly();
        }

        private void UpdateButtonsVisibility()
        {
            // Without a response, or in read-only mode, neither button is offered.
            if (QuickResponse == null || IsReadOnly)
            {
                AddVisibility = Visibility.Collapsed;
                DeleteVisibility = Visibility.Collapsed;
            }
            else
            {
                // Delete shows only with two or more tags, so the last remaining tag cannot be
                // removed here.
                DeleteVisibility = QuickResponse.Tags.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                // The global tag list minus those already on the response, in global order.
                AvailableTags = new ObservableCollection<QuickResponseTag>(App.QuickResponses.Tags.Where(c => !QuickResponse.Tags.Contains(c)));
                // Add needs both a tag left to add and room under MaxItemTags: with MaxItemTags 3
                // and three tags on the response, it collapses even if AvailableTags is not empty.
                AddVisibility = AvailableTags.Any() && QuickResponse.Tags.Count < App.QuickResponses.MaxItemTags ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public ICommand AddTagCommand
        {
            get { return (ICommand) GetValue(AddTagCommandProperty); }
            set { SetValue(AddTagCommandProperty, value); }
        }

        public static readonly DependencyProperty AddTagCommandProperty =
            DependencyProperty.Register("AddTagCommand", typeof (ICommand), typeof (TagEditControl),
                                        new PropertyMetadata(null));

        public ICommand DeleteCommand
        {
            get { return (ICommand) GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof (ICommand), typeof (TagEditControl),
                                        new PropertyMetadata(null));

        public TagEditMode TagButtonEditMode
        {
            get { return (TagEditMode)GetValue(TagButtonEditModeProperty); }
            set { SetValue(TagButtonEditModeProperty, value); }
        }

        public static readonly DependencyProperty TagButtonEditModeProperty =
            DependencyProperty.Register("TagButtonEditMode", typeof(TagEditMode), typeof(TagEditControl),
                                        new PropertyMetadata(TagEditMode.Selector));
    }
}
