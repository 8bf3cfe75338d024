/*
 * Orders visitor list entries for a non-generic sorted view. Entries group by chat state, headers
 * sort before visitors within a group, and visitors without an Id come first. The remaining
 * visitors are ordered by time on site, or by the column in App.Visitors.SortColumn in the
 * direction held by the static flags.
 */
using System;
using System.Collections;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.View
{
	public class VisitorSorter : IComparer
	{
		/// <summary>
		/// Both flags are read from App.Settings once, when the type is first used; later settings
		/// changes reach the comparer only if these fields are assigned.
		/// </summary>
		public static bool SortingEnabled = App.Settings.SortingEnabled;
		public static bool SortDirection = App.Settings.SortDirection;

		public int Compare(object x, object y)
		{
			var visitor1 = x as BaseVisitor;
			var visitor2 = y as BaseVisitor;

			// Nulls, and objects that are not BaseVisitor, sort before any visitor.
			if (visitor1 == null)
			{
				if (visitor2 == null)
				{
					return 0;
				}

				return -1;
			}

			if (visitor2 == null)
			{
				return 1;
			}

			var state1 = visitor1.ChatState;
			var state2 = visitor2.ChatState;

			if (state1 > state2)
			{
				return 1;
			}

			if (state1 < state2)
			{
				return -1;
			}

			// Within one chat state, an entry that is not a Visitor comes before every Visitor.
			// Two such entries compare by Header text, ignoring case, with a missing header
			// treated as empty.
			var v1 = visitor1 as Visitor;
			var v2 = visitor2 as Visitor;
			if (v1 == null)
			{
				if (v2 != null) return -1;
				var header1 = visitor1 as VisitorHeader;
				var header2 = visitor2 as VisitorHeader;
				var h1 = header1 == null ? "" : header1.Header;
				var h2 = header2 == null ? "" : header2.Header;
				return string.Compare(h1, h2, StringComparison.InvariantCultureIgnoreCase);
			}

			if (v2 == null) return 1;
			if ((visitor1.Id == null) != (visitor2.Id == null)) return visitor1.Id == null ? -1 : 1;

			if (!SortingEnabled)
			{
				// With sorting off, the longer time on site comes first: 10 minutes sorts before 2
				// minutes.
				return TimeSpan.Compare(v2.TimeOnSite, v1.TimeOnSite);
			}

			// CompareByField orders its first argument against its second, so true gives ascending
			// order and false reverses it.
			return SortDirection ? CompareByField(v1, v2) : CompareByField(v2, v1);
		}

		static int CompareByField(Visitor v2, Visitor v1)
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
					var countryCompareResult = string.CompareOrdinal(v2.Country, v1.Country);
					if (countryCompareResult != 0) return countryCompareResult;
					return string.CompareOrdinal(v2.City, v1.City);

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

				default:
					return TimeSpan.Compare(v2.TimeOnSite, v1.TimeOnSite);
			}
		}
	}
}
