/*
 * Times one named operation and reports the mean duration in Value. Start restarts the stopwatch
 * under an optional token, and Finish or Reset act only if a measurement is running and their
 * token equals the one passed to Start. Finish feeds the elapsed milliseconds into the running
 * mean and logs it. While the measures window is open or LogAlways is set, it also appends a chart
 * point and keeps only the points from the last 120 seconds.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using DesktopClient.Views.Dialogs;

namespace DesktopClient.Logic.BusinessLogging
{
    public class BusinessLogItem_TimeMeasurer : BusinessLogItem_ResourceUsage
    {
        private int _amount;
        private long _sum;
        private readonly Stopwatch _watch = new Stopwatch();

        private bool _inProgress;
        private string _token;
        private readonly ObservableCollection<TimeMeasureChartItem> _measures = new ObservableCollection<TimeMeasureChartItem>();

        public struct TimeMeasureChartItem
        {
            public DateTime Date { get; set; }
            public long Time { get; set; }
        }

        public ObservableCollection<TimeMeasureChartItem> Measures
        {
            get { return _measures; }
        }

        public bool LogAlways;

        public BusinessLogItem_TimeMeasurer(string parameter)
        {
            Name = parameter;
            Category = "Resources";
        }

        public void Start(string token = null)
        {
            _token = token;
            _inProgress = true;
            _watch.Restart();
        }

        public void Finish(string token = null)
        {
            if (!_inProgress) return;
            // A null token matches only a Start that also had no token.
            if (token != _token) return;

            _token = null;
            _inProgress = false;
            _watch.Stop();

            Add(_watch.ElapsedMilliseconds);
            Log.Information("", string.Format("Measured {0}: {1}ms", Name, _watch.ElapsedMilliseconds));
        }

        private void Add(long time)
        {
            if (TimeMeasuresWindow.IsOpen || LogAlways)
            {
                DateTime now = DateTime.Now;

                _measures.Add(new TimeMeasureChartItem { Date = now, Time = time });

                // Points are appended in time order, so the old ones are always at the front.
                while (Measures.Any() && (now - Measures[0].Date).TotalSeconds > 120)
                    Measures.RemoveAt(0);
            }

            // Running mean with integer division: samples 10 and 25 give sum 35, amount 2, Value
            // 17.
            Value = (int)((_sum += time) / (++_amount));
        }

        public void Reset(string token = null)
        {
            if (!_inProgress) return;
            if (token != _token) return;

            _token = null;
            _inProgress = false;
            _watch.Stop();
        }
    }
}
