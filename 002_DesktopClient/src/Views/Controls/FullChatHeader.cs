/*
 * Renders the header of one chat notification, switching between incoming and outgoing styles
 * whenever Item changes. The notification used for resending comes from the private constructor or
 * the latest non-null Item, and Dispose clears it together with Tag and DataContext. Hovering over
 * an own, recent text message sets MouseOverVisibility to Visible, and leaving the header
 * collapses it. Clicking a resend image from the template passes the stored notification back to
 * App.Provider.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Model;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public sealed class FullChatHeader : ChatHeaderContainer, IDisposable
    {
        BaseNotification _notification;

        #region Click To Copy

        public Visibility MouseOverVisibility
        {
            get { return (Visibility)GetValue(MouseOverVisibilityProperty); }
            set { SetValue(MouseOverVisibilityProperty, value); }
        }

        public static readonly DependencyProperty MouseOverVisibilityProperty =
            DependencyProperty.Register("MouseOverVisibility", typeof(Visibility), typeof(FullChatHeader),
                                        new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Every early return leaves MouseOverVisibility unchanged; it turns Visible only for an
        /// outgoing text message with an id, in a conversation that can still send and is not
        /// supervised, with the general feature on.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (Item == null || Item.Visitor == null)
                return;
            if (Item.Visitor.IsSupervising)
                return;
            if (!(Item is TextMessage))
                return;
            if (!App.Features.General.IsEnabled)
                return;
            // The sender must begin with the last used login followed by @, so login op1 matches
            // op1@host but not op12@host.
            if (Item != null && !Item.IsIncoming && Item.Visitor.CanSendMessage && !String.IsNullOrEmpty(Item.MessageId)
                && Item.From != null && Item.From.StartsWith(App.Connection.LastUsedLogin + "@"))
            {
                // Only messages less than 24 hours old, measured against local time, qualify.
                if ((DateTime.Now - Item.TimeStamp).TotalHours < 24)
                {
                    MouseOverVisibility = Visibility.Visible;
                }
            }

        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Collapses only for leave events whose original source is the header itself, not one
            // of its parts.
            if (ReferenceEquals(e.OriginalSource, this))
            {
                MouseOverVisibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Item DP and ItemUpdate()

        private static void ItemCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var header = (FullChatHeader)d;
            header.ItemUpdate();
        }

        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register("Item", typeof(BaseNotification), typeof(FullChatHeader),
                                        new PropertyMetadata(ItemCallback));

        public BaseNotification Item
        {
            get { return (BaseNotification)GetValue(ItemProperty); }
            set { SetValue(ItemProperty, value); }
        }

        /// <summary>
        /// A null Item is ignored, so the previous notification and style stay in place.
        /// </summary>
        void ItemUpdate()
        {
            if (Item == null)
                return;
            _notification = Item;
            if (Item.IsIncoming)
            {
                ApplyIncomingVisualStyle();
            }
            else
            {
                ApplyOutcomingVisualStyle();
            }
        }

        #endregion

        public static ChatHeaderContainer Create(BaseNotification item)
        {
            return new FullChatHeader(item);
        }

        public FullChatHeader()
        {
            DefaultStyleKey = typeof(FullChatHeader);
        }

        private FullChatHeader(BaseNotification item)
            : this()
        {
            _notification = item;
        }

        #region resend on erorr

        /// <summary>
        /// Each named image is looked up in the new template and skipped when absent or not an
        /// Image.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            string[] resendButtons = new string[]
                                         {
                                             "imageResend1",
                                             "imageResend2",
                                             "imageResend3"
                                         };

            for (int i = 0; i < resendButtons.Length; i++)
            {
                string resendButton = resendButtons[i];

                var btn = GetTemplateChild(resendButton) as Image;
                if (btn != null)
                {
                    btn.PreviewMouseLeftButtonDown += ResendClick;
                }
            }
        }

        private void Resend()
        {
            App.Provider.Notify(_notification, true);
        }

        #endregion

        /// <summary>
        /// Reads DataContext rather than Item, and expects it to be a BaseNotification that also
        /// implements IUserMessage.
        /// </summary>
        public override string ToString()
        {
            BaseNotification notification = (BaseNotification)this.DataContext;
            return String.Format( "FullHeader [{0}]{1}:{2}", notification.TimeStamp.TimeOfDay,
                    notification.GetType().Name, ((IUserMessage)notification).Message);
        }

        void ResendClick(object sender, MouseButtonEventArgs e)
        {
            Resend();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Tag = null;
            DataContext = null;
            _notification = null;
        }

        #endregion
    }
}
