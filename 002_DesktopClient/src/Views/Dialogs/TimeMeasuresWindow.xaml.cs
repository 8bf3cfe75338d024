/*
 * Shows a window that charts timing measurements gathered by the business log. The constructor
 * offers two sources in a combo box, a fixed trio of tab switch and chat timers and the list of
 * window measurers, and selecting one redraws the chart with a line series per measurer. A Clear
 * handler empties the recorded measures of the selected source. A static IsOpen flag tracks
 * whether the window has been shown and not yet closed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using DesktopClient.Logic.BusinessLogging;
using DesktopClient.Model;
namespace DesktopClient.Views.Dialogs
{
    public partial class TimeMeasuresWindow
    {
        /// <summary>
        /// Show is non-modal and returns at once; IsOpen is one shared flag, so closing any
        /// instance sets it back to false.
        /// </summary>
        public static void Show()
        {
            var ctrl = new TimeMeasuresWindow();
            ((Window)ctrl).Show();
            IsOpen = true;
        }

        public static bool IsOpen { get; set; }

        protected override void OnClosed(System.EventArgs e)
        {
            IsOpen = false;
            base.OnClosed(e);
        }

        TimeMeasuresWindow()
        {
            InitializeComponent();
            cmbSources.IsReadOnly = true;
            // The handler is attached before ItemsSource and SelectedIndex are set, so selecting
            // index 0 fires it and the first plot is drawn as the window opens.
            cmbSources.SelectionChanged += SelectionChanged;
                   
            var items = new List<TimeMeasurersSource>
                {
                    new TimeMeasurersSource { Name = "Вкладки", Measurers = new List<BusinessLogItem_TimeMeasurer> { App.BusinessLog.VisitorListSwitchTime, App.BusinessLog.ChatSwitchTime, App.BusinessLog.ChatOpenTime } },
                    new TimeMeasurersSource { Name = "Окна", Measurers = App.BusinessLog.WindowMeasures }
                };
            cmbSources.DisplayMemberPath = "Name";
            cmbSources.ItemsSource = items;
            cmbSources.SelectedIndex = 0;

        }

        public class TimeMeasurersSource
        {
            public string Name { get; set; }
            public List<BusinessLogItem_TimeMeasurer> Measurers { get; set; }
        }

        void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = cmbSources.SelectedItem as TimeMeasurersSource;
            if(item == null)
                return;
            DrawPlot(item);
        }

        /// <summary>
        /// Removes the existing series first, so switching sources replaces the plot rather than
        /// adding to it. Every series shares one Y axis fixed at 0 to 1000 ms in steps of 100.
        /// </summary>
        void DrawPlot(TimeMeasurersSource item)
        {
            var dependentAxis = new LinearAxis
            {
                Orientation = AxisOrientation.Y,
                Title = "Время, мс",
                ShowGridLines = true,
                Interval = 100,
                Maximum = 1000,
                Minimum = 0
            };


            var independentAxis = new DateTimeAxis
            {
                Title = item.Name,
                Orientation = AxisOrientation.X,
                ShowGridLines = false,
                IntervalType = DateTimeIntervalType.Seconds,
                Interval = 10
            };

            Chart.Series.Clear();
            foreach (var measureItems in item.Measurers)
            {
                var series = new LineSeries
                {
                    Title = measureItems.Name,
                    IsSelectionEnabled = true,
                    DependentValuePath = "Time",
                    IndependentValuePath = "Date",
                    ItemsSource = measureItems.Measures,
                    DependentRangeAxis = dependentAxis
                };
                Chart.Series.Add(series);               
            }
        }


        /// <summary>
        /// Empties the Measures list of each measurer in the selected source only; the other source
        /// keeps its data.
        /// </summary>
        void Clear(object sender, RoutedEventArgs e)
        {
            var item = cmbSources.SelectedItem as TimeMeasurersSource;
            if (item == null)
                return;
            foreach (var measureItems in item.Measurers)
                measureItems.Measures.Clear();
        }
    }
}
