/*
 * Maps the visitor list mode to its toolbar icon. The five bitmaps are loaded once in the static
 * constructor and shared by every converter instance. The parameter "colored" selects the colored
 * set and any other value, including none, selects the grayed set. Limited uses one image in both
 * sets, and a mode matched by neither switch falls back to the grayed Detailed image.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.View
{
    public class VisitorListModeIconConverter : GenericValueConverter<VisitorTemplates, ImageSource, string>
    {
        private static readonly BitmapImage Detailed;
        private static readonly BitmapImage DetailedColored;
        private static readonly BitmapImage Short;
        private static readonly BitmapImage ShortColored;
        private static readonly BitmapImage Limited;

        /// <summary>
        /// Runs once before first use, so the images are created a single time regardless of how
        /// many converters XAML instantiates.
        /// </summary>
        static VisitorListModeIconConverter()
        {
            Detailed = new BitmapImage(new Uri("/Media/Images/MainMenu/grayed/fulllist.png", UriKind.RelativeOrAbsolute));
            Short = new BitmapImage(new Uri("/Media/Images/MainMenu/grayed/shortlist.png", UriKind.RelativeOrAbsolute));
            DetailedColored = new BitmapImage(new Uri("/Media/Images/MainMenu/colored/fulllist.png", UriKind.RelativeOrAbsolute));
            ShortColored = new BitmapImage(new Uri("/Media/Images/MainMenu/colored/shortlist.png", UriKind.RelativeOrAbsolute));
            Limited = new BitmapImage(new Uri("/Media/Images/Ribbon/ModeLimited.png", UriKind.RelativeOrAbsolute));
        }

        public VisitorListModeIconConverter()
        { }

        public VisitorListModeIconConverter(string parameter)
            : base(parameter)
        { }


        protected override ImageSource Convert(VisitorTemplates value)
        {
            if (Parameter == "colored")
            {
                switch (value)
                {
                    case VisitorTemplates.Detailed:
                        return DetailedColored;
                    case VisitorTemplates.Short:
                        return ShortColored;
                    case VisitorTemplates.Limited:
                        // Limited has no separate colored variant and returns the same image as
                        // the grayed branch.
                        return Limited;
                }
            }
            else
            {
                switch (value)
                {
                    case VisitorTemplates.Detailed:
                        return Detailed;
                    case VisitorTemplates.Short:
                        return Short;
                    case VisitorTemplates.Limited:
                        return Limited;
                }
            }

            // Fallback for a mode value that no case above matched.
            return Detailed;
        }
    }
}
