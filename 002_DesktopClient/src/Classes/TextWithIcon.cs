using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopClient.Model
{
	/// <summary>
	/// A visitor column value shown as text with an optional icon (operating system, browser,
	/// search engine). IconSource is the image loaded from the given path, or null.
	/// </summary>
	public struct TextWithIcon
	{
		public static readonly TextWithIcon Empty = Get("");

		public string Text { get; private set; }
		public ImageSource IconSource { get; private set; }

		public static TextWithIcon Get(string text, string icon = null)
		{
			ImageSource source = null;
			if (!String.IsNullOrEmpty(icon))
			{
				try
				{
					source = new BitmapImage(new Uri(icon, UriKind.RelativeOrAbsolute));
				}
				catch (Exception exception)
				{
					Log.Error(exception, "TextWithIcon", "Cannot load image " + icon);
				}
			}
			return new TextWithIcon { Text = text, IconSource = source };
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
