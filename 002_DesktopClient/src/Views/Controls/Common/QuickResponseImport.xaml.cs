/*
 * Lets the user pick quick responses from other operators' lists and copy them into the current
 * set. Each operator is wrapped in a container that loads its responses lazily, the first time it
 * is selected, and a notice is shown when that operator has none. The Selected flags across all
 * containers decide whether Import is enabled; this is rechecked on a 300 ms timer and after
 * select-all or select-none. Import matches responses by text, adds missing tags to existing ones
 * or creates new ones, then commits, refreshes the display and raises Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls.Common
{
    public partial class QuickResponseImport : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Holds the tags created for responses that did not exist before the import. DoImport
        /// fills it, and it stays readable after Close is raised.
        /// </summary>
        public List<DesktopClient.Logic.QuickResponseTag> NewTags = new List<DesktopClient.Logic.QuickResponseTag>();

        /// <summary>
        /// Holds one wrapper per entry of App.Operators.List, built once in the constructor.
        /// Availability checks and the import scan every wrapper, not only the selected one.
        /// </summary>
        private readonly List<OperatorQuickResponsesContainer> _containers;
        public event Action Close;

        public QuickResponseImport()
        {
             InitializeComponent();
             
             _containers = App.Operators.List.Select(c => new OperatorQuickResponsesContainer(c)).ToList();
             listOperators.ItemsSource = _containers;

             listOperators.SelectionChanged += (s, e) =>
             {
                 // The notice is hidden first so that a stale notice from the previous operator
                 // does not stay up while the new one loads.
                 txtNoItems.Visibility = System.Windows.Visibility.Collapsed;

                 var op = listOperators.SelectedItem as OperatorQuickResponsesContainer;

                 if (op == null)
                     return;

                 if (op.Loaded)
                 {
                     if (!op.QuickResponses.Any())
                         txtNoItems.Visibility = System.Windows.Visibility.Visible;

                     return;
                 }

                 // The callback rechecks the selection because the user may have moved to another
                 // operator before loading finished. That operator's notice must not be
                 // overwritten.
                 op.Load(() =>
                         {
                             if (op != listOperators.SelectedItem)
                                 return;

                             txtNoItems.Visibility = op.QuickResponses.Any() ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                         });
             };

             // Polls so that Selected changes made outside SelectAll and SelectNone still reach
             // the Import button. The timer is never stopped here.
             var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
             updateTimer.Tick += (s, e) => UpdateImportAvailability();
             updateTimer.Start();
        }

       private void SelectAll(object sender, System.Windows.RoutedEventArgs e)
        {
            var op = listOperators.SelectedItem as OperatorQuickResponsesContainer;
            if (op == null)
                return;

            foreach (var response in op.QuickResponses)
                response.Selected = true;

            UpdateImportAvailability();
        }

       private void SelectNone(object sender, System.Windows.RoutedEventArgs e)
       {
           var op = listOperators.SelectedItem as OperatorQuickResponsesContainer;
           if (op == null)
               return;

           foreach (var response in op.QuickResponses)
               response.Selected = false;

          UpdateImportAvailability();
       }

       private void UpdateImportAvailability()
       {
           // Enabled when at least one response in any operator's list is selected, so choices
           // from several operators are imported together.
           cmdImport.IsEnabled = _containers.SelectMany(c => c.QuickResponses.Where(q => q.Selected)).Any();
       }

        private void DoImport(object sender, System.Windows.RoutedEventArgs e)
        {
            var responses = _containers.SelectMany(c => c.QuickResponses.Where(q => q.Selected)).Select(c => c.Response).ToList();

            // The creates and tag additions below join the transaction that the hosting quick
            // response window began when it opened, so the Commit below sends the edits made
            // there before the import too.

            foreach (var response in responses)
            {
                // Matches on exact text. For example, importing "Thanks!" tagged A and B when
                // "Thanks!" tagged A already exists adds only B, and no second response is
                // created.
                QuickResponse existing = App.QuickResponses.Items.FirstOrDefault(c => c.Text == response.Text);
                if (existing != null)
                {
                    foreach (var tag in response.Tags)
                        if (!existing.Tags.Any(c => c.Label == tag.Label))
                            existing.Tags.Add(App.QuickResponses.CreateTag(tag.Label, true));
                }
                else
                {
                    QuickResponse added = App.QuickResponses.CreateQuickResponse(response.Text, null);
                    foreach (var tag in response.Tags)
                    {
                        QuickResponseTag newTag = App.QuickResponses.CreateTag(tag.Label,true);
                        added.Tags.Add(newTag);
                        NewTags.Add(newTag);
                    }
                }
            }

            // The visual refresh runs only after the commit has been made.
            App.QuickResponses.Commit();
            App.QuickResponses.UpdateItemsVisual();

            UpdateImportAvailability();

            // Close is raised only when a handler is attached, as in Back.
            if (Close != null)
                Close();
        }

        private void Back(object sender, RoutedEventArgs e)
        {
            if (Close != null)
                Close();
        }
    }
}
