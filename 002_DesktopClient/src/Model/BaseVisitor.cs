/*
 * Shared base for visitor list entries, which the comparison treats as either Visitor or
 * VisitorHeader. Each instance gets a sequential number, a chat state and an id. CompareTo leads
 * to Compare, which groups entries by ChatState and puts headers before visitors within a state.
 * Visitors are then ordered by the column and direction read from App.Settings and App.Visitors.
 * Property-change and sort-change events let bound views react.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using DesktopClient.Logic;
using DesktopClient.View;

namespace DesktopClient.Model
{
	public class BaseVisitor : IComparable, IFiltered<BaseVisitor>, INotifyPropertyChanged, IComparable<BaseVisitor>
	{
		/// <summary>
		/// Counter shared by every instance in the process; it starts at 1 and no lock guards it.
		/// </summary>
		private static int _uniqueId = 1;

		public BaseVisitor()
		{
			// Post-increment, so the first instance gets 1, the next 2, and so on.
			UniqueId = _uniqueId++;
		}

		public int UniqueId { get; protected set; }

		public virtual VisitorState ChatState { get; set; }

		public virtual string Id { get; set; }

		#region IComparable

		/// <summary>
		/// Compares current object with specified object and returns an indication of their relative values
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			// An argument that is not a BaseVisitor makes this cast throw.
			return CompareTo((BaseVisitor)obj);
		}

		/// <summary>
		/// Compares current object to specified object and returns an indication of their relative values
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(BaseVisitor other)
		{
			return Compare(this, other);
		}

		/// <summary>
		/// Compares x and y objects and returns an indication of their relative values
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int Compare(object x, object y)
		{
			// Each argument must be a Visitor or a VisitorHeader; anything else fails the
			// VisitorHeader cast.
			var stateX = x is Visitor ? ((Visitor)x).ChatState : ((VisitorHeader)x).ChatState;
			var stateY = y is Visitor ? ((Visitor)y).ChatState : ((VisitorHeader)y).ChatState;

			// A higher ChatState sorts later, so a state of 2 goes after a state of 1 whatever the
			// entry types.
			if (stateX > stateY) return 1;
			if (stateX < stateY) return -1;

			// Within the same state a header sorts before the visitors, so it stays above its
			// group.
			if (x is Visitor && y is VisitorHeader)
				return 1;

			if (x is VisitorHeader && y is Visitor)
				return -1;

			var v1 = x as Visitor;
			var v2 = y as Visitor;

			// Reached with two headers of equal state, which count as equal.
			if (v1 == null) return 0;
			if (v1.Id == null) return -1;

			// With sorting off, the longest time on site comes first: x at 5 min and y at 10 min
			// gives 1, so x goes after y.
			if (!App.Settings.SortingEnabled)
				return TimeSpan.Compare(v2.TimeOnSite, v1.TimeOnSite); // first last time site

			// A false direction swaps the arguments, which reverses the column order.
			if (!App.Settings.SortDirection)
				return CompareByField(v2, v1);
			return CompareByField(v1, v2);
		}

		/// <summary>
		/// Returns the first argument's order relative to the second; the names are reversed
		/// against Compare's x and y.
		/// </summary>
		private static int CompareByField(Visitor v2, Visitor v1)
		{
			switch (App.Visitors.SortColumn)
			{
				case VisitorSortColumns.Id:
					return string.CompareOrdinal(v2.Id, v1.Id);
				case VisitorSortColumns.viewedPages:
					return v2.viewedPages - v1.viewedPages;
				case VisitorSortColumns.Visits:
					return v2.Visits - v1.Visits;
				case VisitorSortColumns.TimeOnSite:
					return TimeSpan.Compare(v2.TimeOnSite, v1.TimeOnSite);
				case VisitorSortColumns.City:
					// The City column orders by country first and uses the city only to break
					// ties.
					var compareTo = string.CompareOrdinal(v2.Country, v1.Country);
					return compareTo != 0 ? compareTo : string.CompareOrdinal(v2.City, v1.City);
				case VisitorSortColumns.Browser:
					return string.CompareOrdinal(v2.BrowserName, v1.BrowserName);
				case VisitorSortColumns.Organization:
					return string.CompareOrdinal(v2.Organization, v1.Organization);
				case VisitorSortColumns.Os:
					return string.CompareOrdinal(v2.Os, v1.Os);
				case VisitorSortColumns.CurrentUrl:
					return string.CompareOrdinal(v2.CurrentUrl, v1.CurrentUrl);
				case VisitorSortColumns.Referrer:
					return string.CompareOrdinal(v2.Referrer, v1.Referrer);
				case VisitorSortColumns.CurrentOperator:
					return string.CompareOrdinal(v2.CurrentOperator, v1.CurrentOperator);
				case VisitorSortColumns.Ip:
					return string.CompareOrdinal(v2.Ip, v1.Ip);
				// Any other column falls back to time on site, largest first when called
				// unswapped.
				default:
					return TimeSpan.Compare(v2.TimeOnSite, v1.TimeOnSite);
			}
		}

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for the named property only if a handler is attached.
		/// </summary>
		public virtual void InvokePropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		#endregion

		#region ISorted

		/// <summary>
		/// The default sort code is 0; derived classes may override it.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public virtual int GetSortCode() { return 0; }

		public event EventHandler SortChanged;

		/// <summary>
		/// Tells subscribers that this entry's sort position may have changed.
		/// </summary>
		protected void InvokeSortChanged()
		{
			if (SortChanged != null)
				SortChanged(this, EventArgs.Empty);
		}

		#endregion
	}
}
