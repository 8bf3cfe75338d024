/*
 * A text box that opens a hyperlink when the user clicks inside its text without selecting
 * anything. The links come from a TextBlock that callers place in Tag, and the click position is
 * matched against where each link's text appears in this box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
	public class _TextBoxWithHyperlinks : TextBox
	{
		public static readonly DependencyProperty IsSelectedProperty =
			DependencyProperty.Register("IsSelected", typeof (bool), typeof (_TextBoxWithHyperlinks), new PropertyMetadata(IsSelectedCallback));

		public _TextBoxWithHyperlinks()
		{
			PreviewMouseUp += DoMouseUp;
			// Focusing the box clears IsSelected.
			GotFocus += (s, o) => IsSelected = false;
		}

		private void DoMouseUp(object sender, MouseButtonEventArgs e)
		{
			// We're already doing a selection -- don't open.
			if (SelectionLength > 0)
			{
				return;
			}

			// Is the mouse over a link?
			var textBlock = (TextBlock) Tag;
			var links = textBlock.Inlines.OfType<Hyperlink>().Select(c => (string) c.Tag).ToList();

			// Find out if we clicked on a hyperlink.
			foreach (var link in links)
			{
				// Only the first occurrence of each link is found. For a 10-character link at
				// index 4, a caret from 4 through 14 opens it, so a click just after the link
				// still counts.
				var index = Text.IndexOf(link, System.StringComparison.Ordinal);
				if (index >= 0 && SelectionStart >= index && SelectionStart <= index + link.Length)
				{
					OpenLink(link);
					break;
				}
			}
		}

		private void OpenLink(string link)
		{
			Utils.OpenLink(link);
		}

		private static void IsSelectedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (_TextBoxWithHyperlinks) d;
			control.IsSelectedUpdate();
		}

		public bool IsSelected
		{
			get
			{
				return (bool) GetValue(IsSelectedProperty);
			}
			set
			{
				SetValue(IsSelectedProperty, value);
			}
		}

		private void IsSelectedUpdate()
		{
		}
	}
}
