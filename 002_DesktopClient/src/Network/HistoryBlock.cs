/*
 * Holds the state of a history control that offers periods of 7, 30, 180 and 999 days, each with
 * its own enabled flag. The constructor sets OrderIndex and TimeStamp to their minimum values.
 * UpdateFirstMessageDate shows the block only when the first message is at least two days old.
 * UpdateAvailability enables only the periods longer than the current limit and hides the block
 * when none remain. UpdateAvailability can hide the block but never show it, so calling it after
 * UpdateFirstMessageDate keeps its hiding in effect.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DesktopClient.Network
{
    public class HistoryBlock : BaseNotification
    {
        public HistoryBlock()
        {
            OrderIndex = int.MinValue;
            TimeStamp = DateTime.MinValue;
        }

        private ICommand _updateHistory;
        /// <summary>
        /// All four periods start enabled, and the block starts collapsed.
        /// </summary>
        private bool _enabled7 = true, _enabled30 = true, _enabled180 = true, _enabled999 = true;
        private Visibility _visibility = Visibility.Collapsed;

        /// <summary>
        /// Neither read nor written by this class.
        /// </summary>
        public int HistoryLimitInDays { get; set; }
        
        public bool Enabled7
        {
            get { return _enabled7; }
            set
            {
                if (value == _enabled7) return;
                _enabled7 = value;
                OnPropertyChanged("Enabled7");
            }
        }

        public bool Enabled30
        {
            get { return _enabled30; }
            set
            {
                if (value == _enabled30) return;
                _enabled30 = value;
                OnPropertyChanged("Enabled30");
            }
        }

        public bool Enabled180
        {
            get { return _enabled180; }
            set
            {
                if (value == _enabled180) return;
                _enabled180 = value;
                OnPropertyChanged("Enabled180");
            }
        }

        public bool Enabled999
        {
            get { return _enabled999; }
            set
            {
                if (value == _enabled999) return;
                _enabled999 = value;
                OnPropertyChanged("Enabled999");
            }
        }

        /// <summary>
        /// Supplied by the owner; an assignment counts as a change only when it is a different
        /// command instance.
        /// </summary>
        public ICommand UpdateHistory
        {
            get { return _updateHistory; }
            set
            {
                if (value == _updateHistory) return;
                _updateHistory = value;
                OnPropertyChanged("UpdateHistory");
            }
        }
        public Visibility Visibility
        {
            get { return _visibility; }
            set
            {
                if (value == _visibility) return;
                _visibility = value;
                OnPropertyChanged("Visibility");
            }
        }

        /// <summary>
        /// limit is a number of days as text. "30" gives 7 and 30 disabled and 180 and 999 enabled.
        /// Null or empty disables all four, and non-numeric text makes int.Parse throw.
        /// </summary>
        public void UpdateAvailability(string limit)
        {
            if (string.IsNullOrEmpty(limit))
            {
                Enabled7= Enabled30 = Enabled180 = Enabled999 = false;
            }
            else
            {
                int historyLimit = int.Parse(limit);
                Enabled7    = historyLimit < 7;
                Enabled30   = historyLimit < 30;
                Enabled180  = historyLimit < 180;
                Enabled999  = historyLimit < 999;
            }

            // Example: "999" disables every period, which collapses the block.
            if (!Enabled7 && !Enabled30 && !Enabled180 && !Enabled999)
                Visibility = Visibility.Collapsed;
        }

        public void UpdateFirstMessageDate(DateTime? firstMessageDate)
        {
            if (!firstMessageDate.HasValue)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            Visibility = Visibility.Visible;

            // Floors the age in days: 1.9 days gives 1 and hides the block, while 2.0 days keeps
            // it visible.
            int historyInDays = (int)Math.Floor((DateTime.Now - firstMessageDate.Value).TotalDays);
            if (historyInDays <= 1)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
        }
    }
}
