/*
 * Describes one column of a visitor list. It holds the column's group, visibility and width as
 * data-contract members and raises property-change events when they change. A width change also
 * announces FullWidth, which returns the same value as Width, and asks the application UI to redo
 * its layout.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DesktopClient.Model;
using RemoteDiagnostics.Types;
using Win = System.Windows;

namespace DesktopClient.Logic {
	[DataContract]
	public class VisitorColumn : INotifyPropertyChanged {
		private Win.Visibility _visibility;
		private VisitorColumnGroups _groupName;
		/// <summary>
		/// Columns start 100 units wide until a width is assigned.
		/// </summary>
		private double _width = 100;

		#region Properties

        [DataMember]
		public VisitorColumnGroups GroupName {
			get { return _groupName; }
			set {
				if (value == _groupName)
					return;
				_groupName = value;
				InvokePropertyChanged("GroupName");
			}
		}

        [DataMember]
		public Win.Visibility Visibility {
			get { return _visibility; }
			set {
				if (value == _visibility)
					return;
				_visibility = value;
				InvokePropertyChanged("Visibility");
			}
		}

		public double FullWidth {
			get { return Width; }
		}

        [DataMember]
		public double Width {
			get { return _width; }
			set {
				// Differences under 0.01 are ignored, so a change from 100 to 100.005 raises no
				// events and triggers no layout pass.
				if (Math.Abs(value - _width) < 0.01)
					return;
				_width = value;
				InvokePropertyChanged("Width");
				InvokePropertyChanged("FullWidth");
				App.UI.InvokeUpdateLayout();
			}
		}
		#endregion

		#region INotifyPropertyChanged implementation
		public event PropertyChangedEventHandler PropertyChanged;

		protected void InvokePropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	} // eoc
} // eons
