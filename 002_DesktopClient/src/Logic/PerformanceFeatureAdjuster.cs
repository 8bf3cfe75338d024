/*
 * Rates the machine's GPU, CPU and memory as PerformanceLevel values, and runs a first-launch step
 * that clears the IsFirstLaunch setting and saves. Errors in that step are logged, not thrown.
 */
using System.Diagnostics;
using System;
using System.Linq;

namespace DesktopClient.Logic
{
    using DesktopClient.Model;
    using System.Windows.Media;

    public class PerformanceFeatureAdjuster
    {
        public static readonly PerformanceFeatureAdjuster Instance =
            new PerformanceFeatureAdjuster();

        protected PerformanceFeatureAdjuster()
        {
        }

        /// <summary>
        /// After the first successful run the flag is false, so later calls return at once.
        /// </summary>
        public void Adjust()
        {
            try
            {
                if (!App.Settings.IsFirstLaunch) return;

                App.Settings.IsFirstLaunch = false;

                App.Settings.Save();
            }
            catch (Exception e)
            {
                Log.Information(e, "PerformanceAdjuster",
                                "Error while adjusting features");
            }
        }

        /// <summary>
        /// Compares the underlying int values; calling it with no arguments throws, because Min has
        /// nothing to compare.
        /// </summary>
        protected PerformanceLevel Min(params PerformanceLevel[] objs)
        {
            return (PerformanceLevel) objs.Cast<int>().Min();
        }
        
        public PerformanceLevel GPU()
        {
            // The shift keeps the high 16 bits of Tier, and the result is cast straight to
            // PerformanceLevel.
            return (PerformanceLevel) ((RenderCapability.Tier >> 16));
        }

        public PerformanceLevel CPU()
        {
            return PerformanceLevel.High;
        }
     
        /// <summary>
        /// Thresholds are in megabytes: 3000 free gives High, 1000 gives Medium, 400 gives Low. If
        /// the counter throws, for example because it cannot be read, the result is Medium.
        /// </summary>
        public PerformanceLevel Memory()
        {
            try
            {
                var availableRam = new PerformanceCounter("Memory", "Available MBytes");
                float value = availableRam.NextValue();
                if (value > 2000)
                    return PerformanceLevel.High;
                if (value > 500)
                    return PerformanceLevel.Medium;
                return PerformanceLevel.Low;
            }
            catch (Exception)
            {
            }
            return PerformanceLevel.Medium;
        }

    }
}
