/*
 * Wraps either a quick response or a tag as one item type, so both can be listed and sorted
 * together. A tag item holds child items for every response carrying that tag, most used first.
 * Colors come from the shared color table by mark color, falling back to entry 0. Comparison puts
 * responses before tags and ranks responses by usage count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DesktopClient.Classes;
using DesktopClient.Model;

namespace DesktopClient.Logic
{
	public class QuickResponseAggregateContainer : IComparable<QuickResponseAggregateContainer>, IComparable
	{
		public static QuickResponseAggregateContainer Create(QuickResponse item)
		{
			var container = new QuickResponseAggregateContainer { Type = "response", Response = item };

			if (item.Tags.Any())
			{
				var firstTag = item.Tags[0];
				// The first tag decides the color, and an unknown mark color falls back to key 0,
				// so the table must contain that key.
				container.Color = App.QuickResponses.Colors.ContainsKey(firstTag.MarkColor) ? App.QuickResponses.Colors[firstTag.MarkColor].Item1 : App.QuickResponses.Colors[0].Item1;
			}
			else
			{
				container.Color = App.QuickResponses.Colors[0].Item1;
			}
			return container;
		}

		public static QuickResponseAggregateContainer Create(QuickResponseTag item)
		{
			return new QuickResponseAggregateContainer { Type = "tag", Children = BuildChildren(item), Tag = item, Color = App.QuickResponses.Colors.ContainsKey(item.MarkColor) ? App.QuickResponses.Colors[item.MarkColor].Item1 : App.QuickResponses.Colors[0].Item1 };
		}

		private static List<QuickResponseAggregateContainer> BuildChildren(QuickResponseTag tag)
		{
			if (tag == null)
			{
				return new List<QuickResponseAggregateContainer>();
			}

			// Children sort by usage descending and then by text, so counts 7, 3 and null come out
			// in that order.
			return App.QuickResponses.Items.Where(c => c.Tags.Contains(tag))
				.OrderByDescending(c => c.UsageCounter)
				.ThenBy(c => c.Text)
				.Select(Create)
				.ToList();
		}

		public void UpdateResponses()
		{
			if (Tag == null)
			{
				return;
			}

			// The existing list is refilled rather than replaced, so holders of the Children
			// reference see the new items.
			Children.Clear();
			Children.AddRange(BuildChildren(Tag));
		}

		public int UsageCounter
		{
			// Tag items report int.MaxValue and a response with no count reports 0.
			get { return Response != null ? Response.UsageCounter ?? 0 : int.MaxValue; }
		}

		public string Type { get; set; }

		public Brush Color { get; set; }

		public QuickResponse Response { get; set; }
		public QuickResponseTag Tag { get; set; }
		public List<QuickResponseAggregateContainer> Children { get; set; }
		public bool? Available { get; set; }

		public int CompareTo(QuickResponseAggregateContainer other)
		{
			if (other == null)
			{
				return 1;
			}

			if (Response == null)
			{
				// A tag sorts after any response, and two tags sort by ordinal label.
				return other.Response != null ? 1 : (Tag == null || other.Tag == null ? 0 : string.CompareOrdinal(Tag.Label, other.Tag.Label));
			}

			if (other.Response == null)
			{
				return -1;
			}

			// A response with a known count ranks above one without.
			if (Response.UsageCounter != null && other.Response.UsageCounter == null)
			{
				return 1;
			}

			if (Response.UsageCounter == null && other.Response.UsageCounter != null)
			{
				return -1;
			}

			if (Response.UsageCounter == other.Response.UsageCounter)
			{
				var result = string.CompareOrdinal(Response.Text, other.Response.Text);
				// Ties on text fall back to the ordinal Id string, so "10" sorts before "9".
				return result == 0 ? string.CompareOrdinal(Response.Id.ToString(), other.Response.Id.ToString()) : result;
			}

			// Counts 5 against 3 give 1, so lower counts sort first in an ascending sort.
			return Response.UsageCounter > other.Response.UsageCounter ? 1 : -1;
		}

		public override string ToString()
		{
			if (Type == "response")
			{
				return "Container " + Response;
			}

			if (Type == "tag")
			{
				return "Container " + Tag;
			}

			return base.ToString();
		}

		public int CompareTo(object obj)
		{
			var container = obj as QuickResponseAggregateContainer;
			// Null or a non-container value sorts before this item.
			if (container == null)
			{
				return 1;
			}

			return CompareTo(container);
		}

		public int? HotKey { get; set; }
	}
}
