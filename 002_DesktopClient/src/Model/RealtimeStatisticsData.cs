/*
 * Carries real-time operator statistics deserialized through DataContract. Because the members
 * carry no explicit names, the serialized keys are the lowercase property names.
 * RealtimeStatisticsData holds an overall progress plus day and month figures. Its Icon property
 * and the period's read-only properties turn the raw numbers into display text, brushes and icons.
 * The brushes and images are static, so every instance shares them.
 */
namespace DesktopClient.Model
{
    using System;
    using System.Runtime.Serialization;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using DesktopClient.Logic;

    [DataContract]
    public class RealtimeStatisticsData
    {
        public static readonly ImageSource BadIcon = new BitmapImage(new Uri("pack://application:,,,/Media/Images/RealtimeStatistics/bad_circle.png", UriKind.RelativeOrAbsolute));

        public static readonly ImageSource GoodIcon = new BitmapImage(new Uri("pack://application:,,,/Media/Images/RealtimeStatistics/good_circle.png", UriKind.RelativeOrAbsolute));

        [DataMember]
        public int progress
        {
            get; set;
        }

        [DataMember]
        public RealtimeStatisticsPeriodData day
        {
            get; set;
        }

        [DataMember]
        public RealtimeStatisticsPeriodData month
        {
            get; set;
        }

        /// <summary>
        /// For example, progress 5 gives the bad icon, progress 95 gives the good icon, and
        /// anything from 10 to 90 gives null, so no icon is shown.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                if (progress < 10)
                {
                    return BadIcon;
                }
                else if (progress > 90)
                {
                    return GoodIcon;
                }

                return null;
            }
        }
    }

    [DataContract]
    public class RealtimeStatisticsPeriodData
    {
        public static readonly Brush Black = new SolidColorBrush(Color.FromRgb(89, 89, 89));

        public static readonly Brush Red = new SolidColorBrush(Color.FromRgb(186, 39, 39));

        public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(119, 194, 124));

        /// <summary>
        /// -1 means there is no value and shows as "-". Otherwise the value counts seconds, so 75
        /// gives "1:15".
        /// </summary>
        public string ResponseTime
        {
            get
            {
                if (responseTime != -1)
                {
                    return (TimeSpan.FromSeconds(responseTime)).ToString(@"m\:ss");
                }
                return "-";
            }
        }

        /// <summary>
        /// totalTime is split into hours and minutes with the seconds fixed at zero. For example,
        /// 125 gives "2:05:00".
        /// </summary>
        public string TotalTime
        {
            get
            {
                return string.Format("{0}:{1:D2}:00", totalTime / 60, totalTime % 60);
            }
        }

        public Brush MissedForeground
        {
            get
            {
                // The brush stays black while missed calls are at most 1/300 of all calls. With 1
                // missed, 299 answered gives 300 <= 300, which is black, while 298 answered gives
                // red.
                if (300 * missed <= answered + missed)
                {
                    return Black;
                }

                return Red;
            }
        }

        /// <summary>
        /// For example, -1 gives black, 15 gives green, 75 gives red, and 20 to 60 falls through to
        /// black.
        /// </summary>
        public Brush ResponseForeground
        {
            get
            {
                if (responseTime == -1)
                {
                    return Black;
                }
                else if (responseTime < 20)
                {
                    return Green;
                }
                else if (responseTime > 60)
                {
                    return Red;
                }

                return Black;
            }
        }

        [DataMember]
        public int likes
        {
            get; set;
        }

        [DataMember]
        public int dislikes
        {
            get; set;
        }

        [DataMember]
        public int missed
        {
            get; set;
        }

        [DataMember]
        public int totalTime
        {
            get; set;
        }

        [DataMember]
        public int responseTime
        {
            get; set;
        }

        [DataMember]
        public int answered
        {
            get; set;
        }
    }
}
