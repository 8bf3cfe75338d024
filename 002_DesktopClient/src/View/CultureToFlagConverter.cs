/*
 * Maps a culture name to a flag image for bindings. A converter parameter of exactly "colored"
 * picks colored images, and any other parameter picks grayed ones. All four bitmaps are loaded
 * once in the static constructor from relative URIs and shared by every instance.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopClient.View
{
	public class CultureToFlagConverter : GenericValueConverter<string, ImageSource, string>
	{
		public CultureToFlagConverter()
		{
		}

		public CultureToFlagConverter(string parameter) : base(parameter)
		{
		}

		private static readonly BitmapImage En;
		private static readonly BitmapImage EnColored;
		private static readonly BitmapImage Ru;
		private static readonly BitmapImage RuColored;

		static CultureToFlagConverter()
		{
			En = new BitmapImage(new Uri("/Media/Images/MainMenu/grayed/US.png", UriKind.RelativeOrAbsolute));
			Ru = new BitmapImage(new Uri("/Media/Images/MainMenu/grayed/RU.png", UriKind.RelativeOrAbsolute));

			EnColored = new BitmapImage(new Uri("/Media/Images/MainMenu/colored/US.png", UriKind.RelativeOrAbsolute));
			RuColored = new BitmapImage(new Uri("/Media/Images/MainMenu/colored/RU.png", UriKind.RelativeOrAbsolute));			
		}

		/// <summary>
		/// Only an exact "ru-RU" gives the Russian flag; every other value, including null, gives
		/// the US flag.
		/// </summary>
		protected override ImageSource Convert(string value)
		{
			if (Parameter == "colored")
			{
				if (value == "ru-RU") return RuColored;
				return EnColored;
			}
			if (value == "ru-RU") return Ru;
			return En;
		}
	}
}
