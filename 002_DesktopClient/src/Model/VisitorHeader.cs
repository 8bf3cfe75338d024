/*
 * Group header row in the visitor list for one chat state. Its text comes from the localized
 * description of the inherited ChatState, and setting Count also drives Visible so empty groups
 * hide. Each setter raises a change notification only when the value actually changes.
 */
using DesktopClient.Properties;
using DesktopClient.View;
using DesktopClient.ViewModel;
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.Model
{
    public class VisitorHeader : BaseVisitor
    {
        #region Fields

        private int _count;
        private bool _visible;
        private bool _isRowsVisible;

        #endregion

        #region Props

        /// <summary>
        /// Recomputed on each read; no change notification is raised for it here.
        /// </summary>
        public string Header => GetString.Get(ChatState.GetDescription());

        public int Count
        {
            get { return _count; }

            set
            {
                if (_count == value)
                {
                    return;
                }

                _count = value;
                InvokePropertyChanged("Count");
                // Visibility follows the count: 0 hides the header, 3 shows it.
                Visible = _count > 0;
            }
        }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (value == _visible)
                {
                    return;
                }
                _visible = value;
                InvokePropertyChanged("Visible");
            }
        }

        public bool IsRowsVisible
        {
            get { return _isRowsVisible; }
            set
            {
                if (_isRowsVisible == value)
                {
                    return;
                }
                _isRowsVisible = value;
                InvokePropertyChanged("IsRowsVisible");
            }
        }

        #endregion
    }
}
