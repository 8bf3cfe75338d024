// Stand-in for the Chart of the WPF Toolkit's DataVisualization (it can't be had), used by
// TimeMeasuresWindow. A chart renderer, so a plain stand-in: it keeps its series and axes and
// draws nothing.
using System.Collections;
using System.Collections.ObjectModel;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public enum AxisOrientation
    {
        X,
        Y
    }

    public enum DateTimeIntervalType
    {
        Seconds
    }

    public abstract class Axis
    {
        public AxisOrientation Orientation { get; set; }
        public object Title { get; set; }
        public bool ShowGridLines { get; set; }
    }

    public class LinearAxis : Axis
    {
        public double? Interval { get; set; }
        public double? Maximum { get; set; }
        public double? Minimum { get; set; }
    }

    public class DateTimeAxis : Axis
    {
        public double? Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
    }

    public class LineSeries
    {
        public object Title { get; set; }
        public bool IsSelectionEnabled { get; set; }
        public string DependentValuePath { get; set; }
        public string IndependentValuePath { get; set; }
        public IEnumerable ItemsSource { get; set; }
        public Axis DependentRangeAxis { get; set; }
    }

    public class Chart : Control
    {
        public Collection<LineSeries> Series { get; } = new Collection<LineSeries>();
    }
}
