/*
 * Paints one row of visitor data by hand in OnRender, reading the Visitor from DataContext and
 * column visibility and widths from App.Visitors.Columns. While drawing, each segment records its
 * horizontal range in _areas. The mouse handlers later hit-test the pointer X against those ranges
 * to set the cursor and tooltip, open a chat, copy to the clipboard or open a link. Redraws go
 * through a zero-interval dispatcher timer started by App.UI.UpdateLayout and by visitor property
 * changes. A 100 ms timer delays subscribing to a new DataContext. The X reached at the end of
 * each render is stored in maxLeft and reported by MeasureOverride when the width is
 * unconstrained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopClient.Model;
using System.Text.RegularExpressions;
using DesktopClient.Classes;
using DesktopClient.View;
using System.Windows.Threading;
using System.ComponentModel;

namespace DesktopClient.Controls
{
	/// <summary>
	/// Hit regions in _areas hold the positions from the most recent OnRender, so clicks and
	/// tooltips follow what was last painted.
	/// </summary>
	public class RhTextBlock : Control
	{
		/// <summary>
		/// Shared by every instance and keyed by the image name fragment. A failed load is stored
		/// as null, so it is not retried and DrawImage reserves a 16 px gap instead.
		/// </summary>
		private static Dictionary<string, ImageSource> ImageCache = new Dictionary<string, ImageSource>();
		/// <summary>
		/// Matches an anchor tag with a single- or double-quoted href, capturing the named groups
		/// link and name. The name cannot contain '&lt;', and ExplicitCapture keeps only the named
		/// groups.
		/// </summary>
		private static readonly Regex HyperlinkRegex = new Regex(@"<a\s+?href=[""'](?<link>[^""']+?)[""']\s*?>(?<name>[^<]*?)</a>", RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);
		private DispatcherTimer propertyChangedTimer;
		private DispatcherTimer dataContextChangedTimer;

		/// <summary>
		/// Stays 0 until the first render of any instance reads the device transform; the LightGray
		/// pen is built at the same moment with this thickness.
		/// </summary>
		public static double DpiFactor;
		private static Pen LightGray;
		/// <summary>
		/// X position reached at the end of the previous render; MeasureOverride returns it as the
		/// desired width.
		/// </summary>
		double maxLeft;
		/// <summary>
		/// Holds one entry per ActionAreaPlace value, filled in the constructor, so the indexer
		/// lookups in OnRender and the mouse handlers never miss.
		/// </summary>
		readonly Dictionary<ActionAreaPlace, ActionArea> _areas = new Dictionary<ActionAreaPlace, ActionArea>();
		private PropertyChangedWeakListener<RhTextBlock> propertyListener;
		/// <summary>
		/// Link target of the last hyperlink drawn in a custom field. With several links in one
		/// row, the last one overwrites the earlier ones.
		/// </summary>
		private string _customFieldLink;

		public RhTextBlock()
		{
			// Removes the dashed keyboard-focus rectangle around the row.
			FocusVisualStyle = null;

			// Init areas
			foreach (ActionAreaPlace areaPlace in Enum.GetValues(typeof(ActionAreaPlace)).Cast<ActionAreaPlace>()) {
				_areas[areaPlace] = new ActionArea();
			}

			// These six are switched on here. OnRender toggles the column-dependent areas, and the
			// cobrowse icon, on every pass.
			_areas[ActionAreaPlace.Name].IsEnabled = true;
			_areas[ActionAreaPlace.CopyReferrer].IsEnabled = true;
			_areas[ActionAreaPlace.CopyUrl].IsEnabled = true;
			_areas[ActionAreaPlace.Url].IsEnabled = true;
			_areas[ActionAreaPlace.Referrer].IsEnabled = true;
			_areas[ActionAreaPlace.CustomField].IsEnabled = true;

			// IsAction decides whether hovering shows the hand cursor in OnMouseMove.
			_areas[ActionAreaPlace.Name].IsAction = true;
			_areas[ActionAreaPlace.CopyReferrer].IsAction = true;
			_areas[ActionAreaPlace.CopyUrl].IsAction = true;
			_areas[ActionAreaPlace.Url].IsAction = true;
			_areas[ActionAreaPlace.Referrer].IsAction = true;
			_areas[ActionAreaPlace.CustomField].IsAction = true;

			// Remove tooltip fadeout
			ToolTipService.SetShowDuration(this, 99999);
			// Keeps tooltips working even while the control is disabled.
			ToolTipService.SetShowOnDisabled(this, true);
			// A zero delay between tooltips lets moving from one region to the next show the new
			// text at once.
			ToolTipService.SetBetweenShowDelay(this, 0);

			// Each UpdateLayout raised by App.UI schedules a redraw through Update.
			WeakEventListener<RhTextBlock, UIHelper, EventArgs> uiListener = new WeakEventListener<RhTextBlock, UIHelper, EventArgs>(this, App.UI);
			App.UI.UpdateLayout += uiListener.OnEvent;
			uiListener.OnEventAction = (i, s, e) =>
				{
					i.Update();
				};

			// A zero interval fires on the next dispatcher pass, so several Update calls made
			// before it ticks collapse into one InvalidateVisual.
			propertyChangedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(0) };
			propertyChangedTimer.Tick += (param0, param1) =>
				{
					propertyChangedTimer.Stop();
					this.InvalidateVisual();
				};

			// Waits 100 ms after a DataContext change before subscribing, so a burst of changes
			// only subscribes to the last visitor.
			dataContextChangedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
			dataContextChangedTimer.Tick += (param0, param1) =>
				{
					dataContextChangedTimer.Stop();
					var d = DataContext as Visitor;
					if (d == null) return;

					// Replaces the stored listener with one bound to the new visitor. Its property
					// changes then schedule redraws through Update.
					propertyListener = new PropertyChangedWeakListener<RhTextBlock>(this, d);
					d.PropertyChanged += propertyListener.OnEvent;
					propertyListener.OnEventAction = (i, s, e) =>
					{
						i.Update();
					};
					// Schedules a paint so the newly bound visitor appears without waiting for a
					// property change.
					Update();
				};
			DataContextChanged += (param0, param1) =>
			{
				// Cancels any pending subscription, so clearing the DataContext or changing it
				// again drops the earlier one.
				dataContextChangedTimer.Stop();
				if (DataContext == null)
					return;

				dataContextChangedTimer.Start();
			};

		}

		/// <summary>
		/// Restarts the timer, pushing the repaint to the next tick and merging repeated calls.
		/// </summary>
		private void Update()
		{
			propertyChangedTimer.Stop();
			propertyChangedTimer.Start();
		}

		/// <summary>
		/// Builds single-line text with the control's font. Text that exceeds MaxTextWidth is
		/// trimmed with an ellipsis, null text becomes empty and a null brush becomes black. A
		/// negative width is clamped to 0.
		/// </summary>
		private FormattedText FormatText(string text, double? width = null, Brush brush = null, bool underline = false)
		{
			var formattedText = new FormattedText(
					text ?? "",
					System.Globalization.CultureInfo.CurrentCulture,
					FlowDirection.LeftToRight,
					new Typeface(FontFamily.Source),
					FontSize,
					brush ?? Brushes.Black,
					null,
					TextFormattingMode.Display)
			{
				Trimming = TextTrimming.CharacterEllipsis,
				MaxLineCount = 1,
			};
			// The underline is dashed, 8 units on and 4 off, drawn with the text's own brush.
			if (underline)
			{
				formattedText.SetTextDecorations(new TextDecorationCollection{
					new TextDecoration
					{
						Location = TextDecorationLocation.Underline,
						Pen =  new Pen(brush, 1.0)
						{
							DashStyle = new DashStyle(new double[]{ 8.0, 4.0 }, 0)
						},
					}
				});
			}
			if (width != null)
				formattedText.MaxTextWidth = Math.Max(0, width.Value);
			return formattedText;
		}

		private ImageSource Image(string image)
		{
			ImageSource imageSource;
			if (!ImageCache.TryGetValue(image, out imageSource))
			{
				try
				{
					imageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(String.Format("pack://application:,,,/Media/Images/{0}.png", image), UriKind.RelativeOrAbsolute));
				}
				catch (Exception exception)
				{
					Log.Error(exception, "RhTextBlock", "Cannot find image /Media/Images/" + image + ".png");
				}
				ImageCache[image] = imageSource;
			}
			return imageSource;
		}

		private void DrawImage(DrawingContext context, ref double left, string image, double delta = 0)
		{
			var imageSource = Image(image);
			DrawImage(context, ref left, imageSource, delta);
		}

		/// <summary>
		/// Draws at its natural size at y = 6 + delta and advances left by the rounded width. A
		/// null source still advances left by 16 so the following columns stay aligned.
		/// </summary>
		private void DrawImage(DrawingContext context, ref double left, ImageSource source, double delta = 0)
		{
			if (source != null)
			{
				context.DrawImage(source, new Rect(left, 6 + delta, source.Width, source.Height));
				left += Math.Round(source.Width);
			}
			else
			{
				left += 16;
			}
		}

		/// <summary>
		/// Draws at y = 7, trimmed to width. left advances by the fixed width, or by the measured
		/// width when increaseToRealWidth is set, and the measured width is returned. For example,
		/// width 90 with text measuring 40 advances left by 90, or by 40 with the flag, and returns
		/// 40 in both cases.
		/// </summary>
		private double DrawText(DrawingContext context, ref double left, string text, double width, Brush brush = null, bool underline = false, bool increaseToRealWidth = false)
		{
		    width = Math.Max(0, width);
			var formatedText = FormatText(text, width, brush ?? GrammarBox.TextBrush, underline);
			context.DrawText(formatedText, new Point(left, 7));
			left += increaseToRealWidth ? formatedText.Width : width;
			return formatedText.Width;
		}

		/// <summary>
		/// Takes 7 px in total: 2 before the line and 5 after. The guideline at half the pen
		/// thickness snaps the line to device pixels, and margin shortens it at both ends.
		/// </summary>
		private void DrawSeparator(DrawingContext context, ref double left, double margin = 0)
		{
			left += 2;
			context.PushGuidelineSet(new GuidelineSet(new[] { left + LightGray.Thickness / 2 }, new Double[] { }));
			context.DrawLine(LightGray, new Point(left, 9 + margin), new Point(left, Height - 9 - margin));
			context.Pop();
			left += 5;
		}

		protected override void OnRender(DrawingContext context)
		{
			var visitor = DataContext as Visitor;
			if (visitor == null) return;

			// Core workuaround for DPI issue - item was squeeezed by several pixels
			// Draw lines at the whole pixels of dpi-scaled screen
			if (DpiFactor == 0.0)
			{
				// M11 is the horizontal scale to device pixels, for example 1.25 at 120 DPI; it
				// sets the pen thickness so lines cover whole device pixels.
				var matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
				DpiFactor = matrix.M11;
				LightGray = new Pen(new SolidColorBrush(Color.FromRgb(219, 219, 219)), DpiFactor);
			}

			// Content starts at 28. The bottom border runs to Width, or to 2000 when Width is auto
			// (NaN).
			var left = 28.0;
			context.PushGuidelineSet(new GuidelineSet(new[] { left, 2000.0 }, new double[] { Height - 1 + LightGray.Thickness / 2 }));
			context.DrawLine(LightGray, new Point(left, Height - 1), new Point(double.IsNaN(Width) ? 2000.0 : Width, Height - 1));
			context.Pop();

			// icon
			left += 8;
			_areas[ActionAreaPlace.CobrowseIcon].FromX = left;
			// The name column is 90 px wide. When the cobrowse icon is not drawn it gets 16 more,
			// so the columns after it keep their positions.
			var width = 90.0; // Two icons, time and one operator
			// The cobrowse icon is active unless the visitor is offline, or is busy and the
			// operator lacks permission to open other operators' chats.
			_areas[ActionAreaPlace.CobrowseIcon].IsAction = visitor.ChatState != VisitorState.Offline && (visitor.ChatState != VisitorState.Busy || App.Permissions.CanOpenChatsOfOtherOperators);
			_areas[ActionAreaPlace.CobrowseIcon].IsEnabled = _areas[ActionAreaPlace.CobrowseIcon].IsAction;
			if (_areas[ActionAreaPlace.CobrowseIcon].IsAction)
				DrawImage(context, ref left, "Visitors/cobrowse_icon", 1);
			else
				width += 16;
			_areas[ActionAreaPlace.CobrowseIcon].ToX = left;
			left += 6;

			// Name of visitor
			_areas[ActionAreaPlace.Name].FromX = left;
			// The name is drawn as a dashed-underlined link only when its chat can be opened.
			// Otherwise it is plain text, but the area stays enabled so it keeps its range.
			_areas[ActionAreaPlace.Name].IsAction = visitor.ChatState != VisitorState.Busy || App.Permissions.CanOpenChatsOfOtherOperators;
			if (_areas[ActionAreaPlace.Name].IsAction)
				DrawText(context, ref left, visitor.DisplayName, width, GrammarBox.LinkBrush, true);
			else
				DrawText(context, ref left, visitor.DisplayName, width, GrammarBox.TextBrush);
			_areas[ActionAreaPlace.Name].ToX = left;
			DrawSeparator(context, ref left);

			// Each optional column enables its area only when visible. Disabled areas are skipped
			// by every hit test, so their stale ranges from earlier renders are harmless.
			if (App.Visitors.Columns["Visits"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.Visits].IsEnabled = true;
				_areas[ActionAreaPlace.Visits].FromX = left;
				DrawImage(context, ref left, "Visitors/view");
				left += 2;
				DrawText(context, ref left, visitor.Visits.ToString(), 20);
				_areas[ActionAreaPlace.Visits].ToX = left;
				DrawSeparator(context, ref left, 2);
				left += 4;
			}
			else
				_areas[ActionAreaPlace.Visits].IsEnabled = false;

			if (App.Visitors.Columns["viewedPages"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.PageViews].IsEnabled = true;
				_areas[ActionAreaPlace.PageViews].FromX = left;
				DrawImage(context, ref left, "Visitors/pages");
				left += 2;
				DrawText(context, ref left, visitor.viewedPages.ToString(), 26);
				_areas[ActionAreaPlace.PageViews].ToX = left;
				DrawSeparator(context, ref left, 2);
				left += 4;
			}
			else
				_areas[ActionAreaPlace.PageViews].IsEnabled = false;

			if (App.Visitors.Columns["LastUpdate"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.LastUpdate].IsEnabled = true;
				_areas[ActionAreaPlace.LastUpdate].FromX = left;
				left += 2;
				// Fixed 92 px slot for the day.month.year hour:minute timestamp.
				DrawText(context, ref left, visitor.LastUpdate.ToString("dd.MM.yyyy HH:mm"), 92);
				_areas[ActionAreaPlace.LastUpdate].ToX = left;
				DrawSeparator(context, ref left);
			}
			else
				_areas[ActionAreaPlace.LastUpdate].IsEnabled = false;

			if (App.Visitors.Columns["TimeOnSite"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.Time].IsEnabled = true;
				_areas[ActionAreaPlace.Time].FromX = left;
				DrawImage(context, ref left, "Visitors/time");
				left += 2;
				DrawText(context, ref left, visitor.TimeOnSite.ToString(), 48);
				_areas[ActionAreaPlace.Time].ToX = left;
				DrawSeparator(context, ref left);
			}
			else
				_areas[ActionAreaPlace.Time].IsEnabled = false;

			if (App.Visitors.Columns["Ip"].Visibility == Visibility.Visible)
			{
				left += 2;
				_areas[ActionAreaPlace.Ip].IsEnabled = true;
				_areas[ActionAreaPlace.Ip].FromX = left;
				DrawText(context, ref left, visitor.Ip, 90);
				_areas[ActionAreaPlace.Ip].ToX = left;
				DrawSeparator(context, ref left);
			}
			else
				_areas[ActionAreaPlace.Ip].IsEnabled = false;

			if (App.Visitors.Columns["CurrentOperatorDisplayText"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.Operator].IsEnabled = true;
				_areas[ActionAreaPlace.Operator].FromX = left;
				DrawText(context, ref left, visitor.CurrentOperatorDisplayText, 77);
				_areas[ActionAreaPlace.Operator].ToX = left;
				DrawSeparator(context, ref left);
			}
			else
				_areas[ActionAreaPlace.Operator].IsEnabled = false;

			if (App.Visitors.Columns["Organization"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.Organization].IsEnabled = true;
				_areas[ActionAreaPlace.Organization].FromX = left;
				DrawText(context, ref left, visitor.Organization, 102);
				_areas[ActionAreaPlace.Organization].ToX = left;
				DrawSeparator(context, ref left);
			}
			else
				_areas[ActionAreaPlace.Organization].IsEnabled = false;

			if (App.Visitors.Columns["City"].Visibility == Visibility.Visible)
			{
				_areas[ActionAreaPlace.Country].IsEnabled = true;
				_areas[ActionAreaPlace.Country].FromX = left;
				// Flag image comes from Countries/{code}. A missing code reserves 16 px so the
				// city text lines up with rows that have a flag.
				if (!string.IsNullOrEmpty(visitor.CountryCode))
					DrawImage(context, ref left, String.Format("Countries/{0}", visitor.CountryCode), 3);
				else
					left += 16;
				left += 4;
				DrawText(context, ref left, visitor.City, 96);
				_areas[ActionAreaPlace.Country].ToX = left;
			}
			else
				_areas[ActionAreaPlace.Country].IsEnabled = false;

			if (App.Visitors.Columns["OsWithIcon"].Visibility == Visibility.Visible)
			{
				left += 2;
				_areas[ActionAreaPlace.Os].IsEnabled = true;
				_areas[ActionAreaPlace.Os].FromX = left;
				// The OS and browser icons reserve 2 px on each side and carry no text; their
				// tooltips supply the names.
				DrawImage(context, ref left, visitor.OsWithIcon.IconSource);
				_areas[ActionAreaPlace.Os].ToX = left;
				left += 2;
			}
			else
				_areas[ActionAreaPlace.Os].IsEnabled = false;

			if (App.Visitors.Columns["Browser"].Visibility == Visibility.Visible)
			{
				left += 2;
				_areas[ActionAreaPlace.Browser].IsEnabled = true;
				_areas[ActionAreaPlace.Browser].FromX = left;
				DrawImage(context, ref left, visitor.Browser.IconSource);
				_areas[ActionAreaPlace.Browser].ToX = left;
				left += 2;
			}
			else
				_areas[ActionAreaPlace.Browser].IsEnabled = false;

			// at the _end_ of each column
			left += 2;
			// Closes the block of optional columns, whichever of them are visible.
			DrawSeparator(context, ref left); // always last
			left += 2;


			// CurrentUrl
			// icon 
			_areas[ActionAreaPlace.CopyUrl].FromX = left;
			DrawImage(context, ref left, "Visitors/currentpage"); // 14px
			_areas[ActionAreaPlace.CopyUrl].ToX = left;
			// sumWidth is the CurrentUrl column width plus 2.
			var sumWidth = App.Visitors.Columns["CurrentUrl"].Width + 2;
			left += 4;
			_areas[ActionAreaPlace.Url].FromX = left;
			var from = left;
			// The URL is drawn through a separate cursor, from, so left is not moved. Its limit is
			// 70 % of the column, capped at 200: a 400 px column gives min(281.4, 200) = 200, and
			// a 100 px column gives 71.4. The Url area ends at the URL's measured width.
			var width1 = DrawText(context, ref from, RemoveHttpFromLinkConverter.Instance.Convert(visitor.CurrentUrl, typeof(string), null, null) as string, Math.Max(0, Math.Min(sumWidth * 0.7, 200)), GrammarBox.LinkBrush);
			_areas[ActionAreaPlace.Url].ToX = left + width1;
			from = left + width1 + 2;
			// The page title starts 2 px after the URL and may use the rest of the column,
			// sumWidth - width1.
			if (!string.IsNullOrEmpty(visitor.CurrentPageTitle))
				DrawText(context, ref from, "(" + visitor.CurrentPageTitle + ")", sumWidth - width1, GrammarBox.TextBrush);
			// Advances by the full column regardless of how much text was drawn.
			left += sumWidth + 2;
			DrawSeparator(context, ref left);

			// external
			// icon
			left += 2;
			_areas[ActionAreaPlace.CopyReferrer].FromX = left;
			DrawImage(context, ref left, "Visitors/sourcepage"); // 14px
			_areas[ActionAreaPlace.CopyReferrer].ToX = left;
			left += 4;

			// sumWidth is KeyWords column's width, including 1px margin
			sumWidth = App.Visitors.Columns["Keywords"].Width + 1;
			from = left;
			// When the keywords text is a link, the referrer is shown as a clickable link.
			// Otherwise the keywords are shown as plain text and the Referrer area is made
			// non-action, but it stays enabled with its old range.
			if (Utils.IsLink(visitor.Keywords.Text))
			{
				_areas[ActionAreaPlace.Referrer].IsAction = true;
				_areas[ActionAreaPlace.Referrer].FromX = left;
				DrawText(context, ref from, visitor.Referrer, sumWidth, GrammarBox.LinkBrush);
				_areas[ActionAreaPlace.Referrer].ToX = from;
			}
			else
			{
				var sumWidthNoIcon = sumWidth;
				_areas[ActionAreaPlace.Referrer].IsAction = false;
				if (visitor.Keywords.IconSource != null)
				{
					DrawImage(context, ref from, visitor.Keywords.IconSource);
					from += 4;
					// Takes 20 px from the text width for the icon and its 4 px gap.
					sumWidthNoIcon -= 20;
				}
				DrawText(context, ref from, visitor.Keywords.Text, sumWidthNoIcon);
			}
			// Like the URL column, the referrer column always consumes its full width.
			left += sumWidth;
			left += 2;
			DrawSeparator(context, ref left);

			if (App.Settings.ShowCustomFields)
			{
				// Disabled at the start of each pass. DrawTextWithHyperlinks re-enables it only if
				// a link is actually drawn in this render.
				_areas[ActionAreaPlace.CustomField].IsEnabled = false;
				foreach (var field in App.UI.CustomFields.Items)
				{
					if (!field.Visible)
						continue;
					// Field values are matched by Name, and a visitor without the field gets an
					// empty 93 px slot.
					var vField = visitor.CustomFields.FirstOrDefault(c => c.Name == field.Name);
					DrawTextWithHyperlinks(context, ref left, vField != null ? vField.Value : "", 93);
					DrawSeparator(context, ref left);
				}
			}
			else
			{
				_areas[ActionAreaPlace.CustomField].IsEnabled = false;
			}


			// The 1 px threshold ignores sub-pixel differences, so a stable width does not trigger
			// another measure and render cycle.
			var updateMeasure = Math.Abs(maxLeft - left) > 1;
			maxLeft = left;
			if (updateMeasure)
				InvalidateMeasure();
		}

		/// <summary>
		/// Advances the caller's _left by the full maxLength before drawing, so the slot width
		/// never depends on the content. A local left walks across the text, and each drawn piece
		/// subtracts its measured width from maxLength. For example, "see &lt;a
		/// href='x'&gt;docs&lt;/a&gt; now" draws "see ", then the link "docs", then " now" in what
		/// remains of the slot.
		/// </summary>
		protected void DrawTextWithHyperlinks(DrawingContext context, ref double _left, string text, double maxLength)
		{
			var left = _left;
			_left += maxLength;
			if (string.IsNullOrEmpty(text))
				return;

			try
			{
				var matches = HyperlinkRegex.Matches(text);
				int lastIndex = 0;
				foreach (Match match in matches)
				{
					var plainText = text.Substring(lastIndex, match.Index - lastIndex);
					if (lastIndex < match.Index)
						maxLength -= DrawText(context, ref left, plainText, maxLength, null, false, true);
					// FormattedText.Width leaves out trailing whitespace, so 4 px is added to keep
					// a space before the link visible.
					if (plainText.EndsWith(" "))
					{
						left += 4;
						maxLength -= 4;
					}

					// The CustomField area spans only the link name; when several links are
					// present, the last one drawn wins.
					_areas[ActionAreaPlace.CustomField].IsEnabled = true;
					_areas[ActionAreaPlace.CustomField].FromX = left;
					maxLength -= DrawText(context, ref left, match.Groups["name"].Value, maxLength, GrammarBox.LinkBrush, false, true);
					_areas[ActionAreaPlace.CustomField].ToX = left;
					_customFieldLink = match.Groups["link"].Value;
					lastIndex = match.Index + match.Length;
				}
				if (lastIndex < text.Length)
					DrawText(context, ref left, text.Substring(lastIndex, (text.Length - lastIndex)), maxLength);
			}
			catch (Exception e)
			{
				// A failure is logged and anything already drawn stays on screen.
				Log.Error(e, "CustomFieldBlock", "Error while parsing custom field value " + text);
			}
		}


		/// <summary>
		/// Takes exactly the space it is given; nothing is arranged because there are no child
		/// elements.
		/// </summary>
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			return arrangeBounds;
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// Under an unconstrained width it asks for maxLeft, which is 0 before the first
			// render, and otherwise for the full constraint.
			return new Size(double.IsInfinity(constraint.Width) ? maxLeft : constraint.Width, constraint.Height);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// Hover feedback is computed only while no mouse button is held.
			if (e.LeftButton != MouseButtonState.Released) return;
			if (e.RightButton != MouseButtonState.Released) return;
			if (e.MiddleButton != MouseButtonState.Released) return;
			var visitor = DataContext as Visitor;
			if (visitor == null) return;
			// Draw text, set positions
			var pos = e.GetPosition(this);
			var x = pos.X;


			// Selects the enabled areas whose inclusive range contains X. If none match, the
			// tooltip from the last hit is left unchanged.
			var enabledParts = _areas.Where(c => c.Value.IsEnabled && x >= c.Value.FromX && x <= c.Value.ToX).ToList();

			Cursor = enabledParts.Any(c => c.Value.IsAction) ? Cursors.Hand : Cursors.Arrow;

			if (enabledParts.Any())
			{
				// Only the first matching entry decides the tooltip. Name and CustomField fall
				// through to default and clear it.
				var part = enabledParts.First();
				switch (part.Key)
				{
					case ActionAreaPlace.CobrowseIcon:
						// The cobrowse tooltip text comes from the converter, given the Cobrowse
						// feature flag.
						ToolTip = new LimitedFeatureTooltipConverter("txt_OpenCobrowse").Convert(App.Features.Cobrowse.IsEnabled, null, null, null);
						break;

					case ActionAreaPlace.Visits:
						ToolTip = GetString.Get("prop_Visits");
						break;

					case ActionAreaPlace.PageViews:
						ToolTip = GetString.Get("prop_PageViews");
						break;

					case ActionAreaPlace.LastUpdate:
						ToolTip = GetString.Get("prop_lastupdate");
						break;

					case ActionAreaPlace.Time:
						ToolTip = GetString.Get("prop_TimeOnSite");
						break;

					case ActionAreaPlace.Ip:
						ToolTip = GetString.Get("prop_ip");
						break;

					case ActionAreaPlace.Operator:
						ToolTip = GetString.Get("prop_currentOperator");
						break;

					case ActionAreaPlace.Organization:
						ToolTip = visitor.Organization;
						break;

					case ActionAreaPlace.Country:
						ToolTip = visitor.Country;
						break;

					case ActionAreaPlace.Os:
						ToolTip = visitor.Os;
						break;

					case ActionAreaPlace.Browser:
						ToolTip = visitor.Browser.Text;
						break;

					case ActionAreaPlace.CopyUrl:
						ToolTip = GetString.Get("menu_Copy");
						break;

					case ActionAreaPlace.Url:
						ToolTip = visitor.CurrentUrl;
						break;

					case ActionAreaPlace.CopyReferrer:
					ToolTip = GetString.Get("menu_Copy");
						break;

					case ActionAreaPlace.Referrer:
						ToolTip = visitor.Referrer;
						break;

					default:
						ToolTip = null;
						break;
				}
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// A left click counts only when the right and middle buttons are released.
			if (e.RightButton != MouseButtonState.Released) return;
			if (e.MiddleButton != MouseButtonState.Released) return;
			var visitor = DataContext as Visitor;
			if (visitor == null) return;
			var pos = e.GetPosition(this);
			var x = pos.X;

			var enabledParts = _areas.Where(c => c.Value.IsEnabled && x >= c.Value.FromX && x <= c.Value.ToX).ToList();

			if (!enabledParts.Any()) return;
			// Unlike hover, every matching area performs its action, not just the first one.
			foreach (var part in enabledParts)
				switch (part.Key)
				{
					case ActionAreaPlace.CobrowseIcon:
						App.UI.OpenChat(visitor, true, true);
						break;

					case ActionAreaPlace.Name:
						App.UI.OpenChat(visitor, true);
						break;

					case ActionAreaPlace.CopyUrl:
						Clipboard.SetText(visitor.CurrentUrl);
						break;

					case ActionAreaPlace.Url:
						Utils.OpenLink(visitor.CurrentUrl);
						break;

					case ActionAreaPlace.CopyReferrer:
						Clipboard.SetText(visitor.Referrer);
						break;

					case ActionAreaPlace.Referrer:
						Utils.OpenLink(visitor.Referrer);
						break;

					case ActionAreaPlace.CustomField:
						Utils.OpenLink(_customFieldLink);
						break;
				}
		}
		/// <summary>
		/// A middle click on the cobrowse icon or the name opens the chat with false as the second
		/// argument, where the left-click path passes true. It marks the event handled so base
		/// handling is skipped; every other press reaches the base class.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			var visitor = DataContext as Visitor;
			if (visitor == null) return;
			var pos = e.GetPosition(this);
			var x = pos.X;

			var enabledParts = _areas.Where(c => c.Value.IsEnabled && x >= c.Value.FromX && x <= c.Value.ToX).ToList();

			if (!enabledParts.Any()) return;
			var part = enabledParts.First();
			if (e.MiddleButton == MouseButtonState.Pressed)
				switch (part.Key)
				{
					case ActionAreaPlace.CobrowseIcon:
						e.Handled = true;
						App.UI.OpenChat(visitor, false, true);
						break;

					case ActionAreaPlace.Name:
						e.Handled = true;
						App.UI.OpenChat(visitor, false);
						break;

				}
			if (!e.Handled)
				base.OnMouseDown(e);
		}

	}
}
