/*
 * Lists the visitors of open chats that have a last visitor message, newest first, and lets
 * App.Debug.LastVisitorChatIndex drive the selection. Update rebuilds the list and resets that
 * index to 0. A change of the index wraps it around the ends of the list, then selects and scrolls
 * to that entry. A selection change opens the chosen visitor's chat only while
 * App.Debug.LastVisitorChats is true.
 */
using DesktopClient.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace DesktopClient.Views.Controls.ChatTab
{
    /// <summary>
    /// Interaction logic for LastVisitorChats.xaml
    /// </summary>
    public partial class LastVisitorChats : UserControl
    {
        /// <summary>
        /// Snapshot from the last Update; the index handler wraps against its Count, so it has to
        /// stay the same list as list.ItemsSource.
        /// </summary>
        private List<Visitor> _visitors = new List<Visitor>();

        public LastVisitorChats()
        {
            InitializeComponent();

            // Fires on both show and hide, so the list is rebuilt each time the control's
            // visibility flips.
            IsVisibleChanged += (s, e) =>
            {
                Update();
            };

            App.Debug.PropertyChanged += (s, e) =>
                {
                    if (_visitors.Any() == false)
                    {
                        return;
                    }

                    if (e.PropertyName == "LastVisitorChatIndex")
                    {

                        // Wraps the index around both ends: with 3 visitors, -1 becomes 2 and 3
                        // becomes 0.
                        if (App.Debug.LastVisitorChatIndex < 0)
                        {
                            App.Debug.LastVisitorChatIndex = _visitors.Count - 1;
                        }
                        else if (App.Debug.LastVisitorChatIndex >= _visitors.Count)
                        {
                            App.Debug.LastVisitorChatIndex = 0;
                        }

                        try
                        {
                            list.SelectedIndex = App.Debug.LastVisitorChatIndex;
                            list.ScrollIntoView(list.SelectedItem);

                        }
                        catch (IndexOutOfRangeException)
                        {
                            App.Debug.LastVisitorChatIndex = 0;
                        }
                        catch (Exception)
                        {
                            App.Debug.CriticalError("Invalid index");
                        }
                    }
                };

            list.SelectionChanged += (s, e) =>
            {
                if (App.Debug.LastVisitorChats == false)
                {
                    return;
                }

                var visitor = list.SelectedItem as Visitor;
                if (visitor == null)
                {
                    return;
                }

                visitor.OpenChat();
            };
        }

        public void Update()
        {
            // It's important to check against OpenChats and not Chats
            // because we must not delete the reference in Chats for a closed chat!
            _visitors = App.Router.OpenChats.Select(c => c.Visitor).Where(c => !string.IsNullOrEmpty(c.LastVisitorMessage)).OrderByDescending(c => c.LastUpdate).ToList();
            list.ItemsSource = _visitors;

            txtNoChats.Visibility = _visitors.Any() ? Visibility.Collapsed : Visibility.Visible;
            // Setting the selection raises SelectionChanged, which opens the first visitor's chat
            // when the debug flag is on.
            list.SelectedIndex = 0;
            App.Debug.LastVisitorChatIndex = 0;
        }
    }
}
