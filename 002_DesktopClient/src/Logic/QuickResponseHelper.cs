/*
 * Keeps the user's quick responses and their tags in memory, loads them from the server and sends
 * edits back. Initialize creates Items, then Load fetches on a background thread, moves the
 * results to the UI thread, migrates legacy responses from settings, seeds defaults when none
 * exist, and only then attaches the change handlers. Those handlers rebuild AllItems, a flat list
 * of tag containers followed by response containers. Edits are tracked by taking a snapshot with
 * BeginTransaction and sending the differences with Commit. Tag colours are indices into Colors,
 * handed out by GetMarkColor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;
using static DesktopClient.Model.App;
using DesktopClient.Views.Dialogs;
using DesktopClient.XMPP.IQs;

namespace DesktopClient.Logic
{
	public class QuickResponseHelper : INotifyPropertyChanged
	{
		/// <summary>
		/// The constructor is protected, so this shared instance is the usual entry point.
		/// </summary>
		public static readonly QuickResponseHelper Instance = new QuickResponseHelper();

		public readonly ObservableCollection<object> AllItems = new ObservableCollection<object>();
		/// <summary>
		/// Keys are the MarkColor indices 0 to 15; each pair is a light brush and a slightly darker
		/// one. The count of 16 bounds both GetMarkColor's search and CanCreateNewTag.
		/// </summary>
		public readonly Dictionary<int, Tuple<Brush, Brush>> Colors = new Dictionary<int, Tuple<Brush, Brush>>
			{
				// 1-8 pastel colors - +4 - almost white and + 2 slightly darker (for contrast)
				{0, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(183, 255, 246)), new SolidColorBrush(Color.FromRgb(165, 245, 235)))},
				{1, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(227, 255, 177)), new SolidColorBrush(Color.FromRgb(216, 247, 161)))},
				{2, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(255, 254, 186)), new SolidColorBrush(Color.FromRgb(248, 247, 162)))},
				{3, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(251, 223, 223)), new SolidColorBrush(Color.FromRgb(250, 210, 210)))},
				{4, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(255, 236, 195)), new SolidColorBrush(Color.FromRgb(248, 227, 181)))},
				{5, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(253, 220, 250)), new SolidColorBrush(Color.FromRgb(251, 205, 247)))},
				{6, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(229, 213, 255)), new SolidColorBrush(Color.FromRgb(218, 198, 250)))},
				{7, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(215, 232, 255)), new SolidColorBrush(Color.FromRgb(203, 223, 251)))},
				{8, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(227, 245, 252)), new SolidColorBrush(Color.FromRgb(213, 240, 251)))},

				{9, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(202, 253, 231)), new SolidColorBrush(Color.FromRgb(191, 247, 223)))},

				// 10-15 dark - more pigment, add gray color
				{10, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(245, 245, 245)), new SolidColorBrush(Color.FromRgb(232, 232, 232)))},
				{11, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(178, 231, 253)), new SolidColorBrush(Color.FromRgb(159, 221, 247)))},
				{12, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(200, 220, 220)), new SolidColorBrush(Color.FromRgb(180, 200, 200)))},
				{13, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(220, 220, 200)), new SolidColorBrush(Color.FromRgb(200, 200, 180)))},
				{14, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(220, 200, 180)), new SolidColorBrush(Color.FromRgb(200, 180, 160)))},
				{15, new Tuple<Brush, Brush>(new SolidColorBrush(Color.FromRgb(190, 210, 190)), new SolidColorBrush(Color.FromRgb(170, 190, 170)))}
			};

		public int MaxItemTags = 3;

		protected QuickResponseHelper()
		{
			// Supplies hotkey descriptions only for quick-response actions. The action's Parameter
			// must parse as a Guid, or Guid.Parse throws.
			HotkeyAction.LookingForDescription += (e =>
				{
					if (e.Item.Action != HotkeyAction.QuickResponse.Action) return;

					var id = Guid.Parse(e.Item.Parameter);
					var response = Items.FirstOrDefault(c => c.Id == id);
					if (response == null) return;

					var text = response.Text;
					// A 45-character text is cut to its first 30 characters plus "...".
					if (text.Length > 30) text = text.Substring(0, 30) + "...";

					e.Result = string.Format("{0} \"{1}...\"", GetString.Get("hotkey_" + HotkeyAction.QuickResponse.Action), text);
					e.Handled = true;
				});
		}

		public ObservableCollection<QuickResponse> Items { get; set; }
		public ObservableCollection<QuickResponseTag> Tags { get; set; }

		public void Initialize()
		{
			Items = new ObservableCollection<QuickResponse>();

			// Handlers are attached only after a successful load, because Load replaces Tags and
			// the bulk adds would otherwise rebuild AllItems once per item.
			Load(() =>
				{
					// A change to Items only rebuilds AllItems, while a change to Tags also
					// recomputes CanCreateNewTag.
					Items.CollectionChanged += (_, __) => UpdateAllItems();
					Tags.CollectionChanged += (_, __) => UpdateItemsVisual();

					UpdateItemsVisual();
				});
		}

		public void UpdateItemsVisual()
		{
			UpdateAllItems();
			UpdateAvailability();
		}

		public void Update()
		{
			// Refreshes only containers that have no Response.
			foreach (var container in AllItems.OfType<QuickResponseAggregateContainer>().Where(c => c.Response == null))
			{
				container.UpdateResponses();
			}
		}

		private void UpdateAllItems()
		{
			// Rebuilt from scratch every time, with all tag containers first and then responses in
			// Items order.
			AllItems.Clear();

			foreach (var tag in Tags)
			{
				AllItems.Add(QuickResponseAggregateContainer.Create(tag));
			}

			foreach (var response in Items)
			{
				AllItems.Add(QuickResponseAggregateContainer.Create(response));
			}
		}

		public void ShowManager()
		{
			QuickResponseWindow.Show(null);
		}

		public void Load(Action callback)
		{
			// Items must already exist, since Initialize creates it. Tags is replaced with an
			// empty collection, and LoadFromServer refills it as it meets labels.
			Items.Clear();
			Tags = new ObservableCollection<QuickResponseTag>();

			// The server round trip runs off the UI thread. Handling of the result is marshalled
			// back because it changes observable collections.
			Miscalenious.Async(() =>
				{
					LoadFromServer((ok, items) =>
						Miscalenious.DoOnUIThreadAsync(() =>
							{
								if (!ok)
								{
									// On failure the callback is never invoked; instead the whole
									// Initialize runs again after a delay of 10000, with a fresh
									// Items collection.
									Miscalenious.Async(Initialize, null, 10000);
									return;
								}

								foreach (var item in items)
								{
									Items.Add(item);
								}

								// The count before migration shows whether legacy items were
								// added. For example, 5 from the server plus 2 legacy gives 7 > 5,
								// which triggers CommitAll.
								var serverCount = Items.Count;
								LoadOldQuickResponses();

								// Migrated legacy responses are pushed to the server together with
								// the loaded ones, since the settings will not provide them again.
								if (Items.Count > serverCount)
								{
									CommitAll();
								}

								// Defaults are created only when both the server and the legacy
								// settings yielded nothing, and they are pushed at once.
								if (!Items.Any())
								{
									CreateDefaultQuickResponses();
									CommitAll();
								}

								callback.Invoke();
							}));
				}, null, 0, "Loading quick responses");
		}

		private void LoadOldQuickResponses()
		{
			// Migration runs once, because the settings counter is incremented afterwards.
			if (App.Settings.OldQuickResponsesLoaded > 0) return;

			// legacy
			var oldResponses = App.Serialization.Deserialize(App.Settings.QuickResponses,
			                                                 new ObservableCollection<QuickResponse>(), false);

			foreach (var item in oldResponses)
			{
				// Legacy entries get fresh ids so the server treats them as new.
				item.Id = Guid.NewGuid();
				Items.Add(item);
			}

			++App.Settings.OldQuickResponsesLoaded;
		}

		private void CreateDefaultQuickResponses()
		{
			// The two template tags take colours 0 and 1. They are added to Tags after the
			// responses that use them.
			var tag1 = new QuickResponseTag {Label = GetString.Get("txt_qr_template_tag1"), MarkColor = 0};
			var tag2 = new QuickResponseTag {Label = GetString.Get("txt_qr_template_tag2"), MarkColor = 1};

			Items.Add(new QuickResponse
				{
					Text = GetString.Get("txt_qr_template_response1"),
					Tags = new ObservableCollection<QuickResponseTag> {tag1}
				});
			Items.Add(new QuickResponse
				{
					Text = GetString.Get("txt_qr_template_response2"),
					Tags = new ObservableCollection<QuickResponseTag> {tag1}
				});
			Items.Add(new QuickResponse
				{
					Text = GetString.Get("txt_qr_template_response3"),
					Tags = new ObservableCollection<QuickResponseTag> {tag2}
				});

			Tags.Add(tag1);
			Tags.Add(tag2);
		}

		private void LoadFromServer(Action<bool, List<QuickResponse>> callback, string operatorName = null)
		{
			// Runs synchronously on the calling thread. A null operatorName loads the user's own
			// responses; any other value loads that operator's.
			var responses = new List<QuickResponse>();
			var ok = false;
			var nextTagColor = 0;
			var newTags = new List<QuickResponseTag>();

			try
			{
				var command = new IQGetQuickResponseRequest();

				if (!string.IsNullOrEmpty(operatorName))
				{
					command.SetOperatorName(operatorName);
				}

				var result = App.Connection.Send(command);

				// Any other result type leaves ok false and the list empty, but the callback is
				// still invoked.
				if (result is IQResultResponse)
				{
					ok = true;

					var ids = new HashSet<Guid>();
					// Each response element carries a uuid attribute, an optional comma-separated
					// category, an optional usagecounter, and its text as content.
					var nodes = result.Payload["query"].GetElementsByTagName("response");
					foreach (XmlElement el in nodes)
					{
						var id = Guid.Parse(el.Attributes["uuid"].Value);

						ids.Add(id);

						// For example, "Sales,,Support" yields the two labels Sales and Support.
						var tags = el.GetAttribute("category").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
						int? useCount = null;

						if (el.HasAttribute("usagecounter"))
						{
							var parameter = el.Attributes["usagecounter"].Value;
							if (!string.IsNullOrEmpty(parameter))
							{
								// A non-numeric counter throws here, and the catch then marks the
								// whole load as failed.
								useCount = int.Parse(parameter);
							}
						}

						var text = el.InnerText ?? "";

						// for ourselves - load all tags
						if (string.IsNullOrEmpty(operatorName))
						{
							// Own responses keep the server id and take existing tags by label.
							// Unknown labels get a new tag with a colour from GetMarkColor, which
							// is added to Tags on the UI thread.
							var item = new QuickResponse
								{
									Id = id,
									Text = text,
									Tags = new ObservableCollection<QuickResponseTag>(
										Tags.Where(c => tags.Contains(c.Label))),
									UsageCounter = useCount
								};
							responses.Add(item);

							// create dummy tags
							foreach (var tag in tags)
							{
								if (!item.Tags.Any(c => c.Label == tag)) // nobody has such tag - create dummy
								{
									var quickResponseTag = new QuickResponseTag
										{
											Label = tag,
											MarkColor = GetMarkColor()
										};
									item.Tags.Add(quickResponseTag);
									Miscalenious.DoOnUIThread(() => Tags.Add(quickResponseTag));
								}
							}
						}
						// for operator - fake tags with color
						else
						{
							// Another operator's responses get new ids, and their tags live only
							// in newTags and are marked IsTemp. Colours count up from 0 on each
							// call, so labels A, B, C get 0, 1 and 2.
							var item = new QuickResponse
								{
									Id = Guid.NewGuid(), // ignore server's id
									Text = text,
									Tags = new ObservableCollection<QuickResponseTag>(
										newTags.Where(c => tags.Contains(c.Label))),
									UsageCounter = useCount
								};
							responses.Add(item);

							// create dummy tags
							foreach (var tag in tags)
							{
								if (!item.Tags.Any(c => c.Label == tag)) // nobody has such tag - create dummy
								{
									var quickResponseTag = new QuickResponseTag
										{
											Label = tag,
											MarkColor = nextTagColor++,
											IsTemp = true
										};
									item.Tags.Add(quickResponseTag);
									newTags.Add(quickResponseTag);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any failure while sending or parsing marks the load as failed. Load then ignores
				// whatever responses were collected.
				ok = false;
				ExceptionManager.Error(e, "QuickResponseHelper", "SaveToServer error");
			}

			// Sorted by the label of the first tag. Responses without tags have a null key and
			// sort first.
			callback.Invoke(ok,
			                responses.OrderBy(c => c.Tags.Select(t => t.Label).FirstOrDefault()).
				                ToList());
		}

		public void DeleteTempTags()
		{
			// Iterates over a copy so that items can be removed from Tags inside the loop.
			foreach (var item in Tags.ToList())
			{
				if (item.IsTemp)
				{
					Tags.Remove(item);
				}
			}
		}

		public ICommand ShowManagerCommand
		{
			// Returns a new command on every read.
			get { return new RelayCommand(ShowManager); }
		}

		/// <summary>
		/// Returns the lowest index not used by a non-temporary tag, so temporary tags may share
		/// colours. When all 16 are taken it returns the highest MarkColor of any tag plus one, for
		/// example 16.
		/// </summary>
		public int GetMarkColor()
		{
			for (var i = 0; i < Colors.Count; ++i)
			{
				if (!Tags.Where(c => !c.IsTemp).Any(c => c.MarkColor == i))
				{
					return i;
				}
			}

			// all are taken - pick first sequential
			return Tags.Max(c => c.MarkColor) + 1;
		}

		// should be created during creation of the new assistant and in "save/reset" buttons
		private Dictionary<Guid, int> _transaction;

		/// <summary>
		/// Records each response's hash code by id. Commit treats a response as modified only if
		/// its GetHashCode differs from this snapshot.
		/// </summary>
		public void BeginTransaction()
		{
			_transaction = new Dictionary<Guid, int>();

			foreach (var response in Items)
			{
				_transaction[response.Id] = response.GetHashCode();
			}
		}

		/// <summary>
		/// BeginTransaction must have run first, because _transaction is read here without a null
		/// check.
		/// </summary>
		public void Commit()
		{
			// Placeholder items are dropped first, so they are never sent. If they were in the
			// snapshot, they count as deleted.
			RemoveExampleItems();

			// delete removed
			var newItems = new HashSet<Guid>(Items.Select(c => c.Id));
			// An id is deleted when it is in the snapshot but no longer in Items. Responses that
			// are new or whose hash changed are sent as modified.
			var deletedItems = _transaction.Keys.Where(responseId => !newItems.Contains(responseId)).ToList();

			// save modified
			var modifiedItems = Items.Where(
				response => !_transaction.ContainsKey(response.Id) || _transaction[response.Id] != response.GetHashCode()).ToList();

			try
			{
				var command = new IQSetQuickResponseRequest();
				command.SetResponses(modifiedItems, deletedItems);

				// The response is ignored and failures are only logged. The snapshot is not
				// refreshed afterwards.
				App.Connection.SendIQ(command, result => { });
			}
			catch (Exception e)
			{
				ExceptionManager.Error(e, "QuickResponseHelper", "Commit error");
			}
		}

		/// <summary>
		/// Sends every item as modified and deletes nothing. Load uses it to upload migrated and
		/// default responses.
		/// </summary>
		public void CommitAll()
		{
			try
			{
				var command = new IQSetQuickResponseRequest();
				command.SetResponses(Items, Enumerable.Empty<Guid>());

				App.Connection.SendIQ(command, result => { });
			}
			catch (Exception e)
			{
				ExceptionManager.Error(e, "QuickResponseHelper", "Commit error");
			}
		}

		private void RemoveExampleItems()
		{
			// App may crash without this code
			if (Items == null) return;

			// The localized new-item placeholder text marks an unedited example.
			var example = GetString.Get("txt_quick_response_new_label");

			foreach (var item in Items.ToList())
			{
				if (item.Text == example)
				{
					Items.Remove(item);
				}
			}
		}

		/// <summary>
		/// By default an existing tag with the same label is returned. Otherwise the label is made
		/// unique and the tag gets the next free colour.
		/// </summary>
		public QuickResponseTag CreateTag(string tagLabel, bool lookForExisting = true)
		{
			if (lookForExisting)
			{
				var existing = Tags.FirstOrDefault(c => c.Label == tagLabel);
				if (existing != null) return existing;
			}

			var _label = GetUniqueLabel(tagLabel);

			// create tag
			var tag = new QuickResponseTag
				{
					Label = _label,
					MarkColor = GetMarkColor()
				};
			Tags.Add(tag);

			return tag;
		}

		/// <summary>
		/// If "Sales" and "Sales (2)" already exist, the result is "Sales (3)". Passing tag
		/// excludes that tag, so a tag being renamed does not collide with itself.
		/// </summary>
		public string GetUniqueLabel(string label, QuickResponseTag tag = null)
		{
			var _label = label;

			var tag2 = 2;
			while (Tags.Where(c => c != tag).Any(c => c.Label == _label))
			{
				_label = string.Format("{0} ({1})", label, tag2);
				++tag2;
			}

			return _label;
		}

		/// <summary>
		/// Texts are deduplicated by exact match, and the tag is added only if the response lacks
		/// it.
		/// </summary>
		public QuickResponse CreateQuickResponse(string text, QuickResponseTag tag = null)
		{
			var response = Items.FirstOrDefault(c => c.Text == text);
			if (response == null)
			{
				response = new QuickResponse
					{
						Text = text,
						Tags = new ObservableCollection<QuickResponseTag>()
					};

				Items.Add(response);
			}

			if (tag != null && !response.Tags.Contains(tag))
			{
				response.Tags.Add(tag);
			}

			return response;
		}

		public void Delete(QuickResponse item)
		{
			Items.Remove(item);
		}

		/// <summary>
		/// Strips one leading "*" and does a case-insensitive substring match, picking the shortest
		/// text. For example, "hel" matches "Hello" and "Hello there" and returns "Hello".
		/// </summary>
		public QuickResponseAggregateContainer FindByText(string value)
		{
			if (value.StartsWith("*"))
			{
				value = value.Substring(1);
			}

			// there could be multiple results
			// return cheapest

			return AllItems.OfType<QuickResponseAggregateContainer>().Where(c => c.Response != null).Where(
				c => c.Response.Text.Contains(value, StringComparison.InvariantCultureIgnoreCase)).OrderBy(
					c =>
					c.Response.Text.Length).
				                FirstOrDefault();
		}

		/// <summary>
		/// Returns the first container with that hotkey, or null.
		/// </summary>
		public QuickResponseAggregateContainer GetByHotKey(int hotKey)
		{
			return AllItems.OfType<QuickResponseAggregateContainer>().FirstOrDefault(c => c.HotKey == hotKey);
		}

		public void RegisterUsage(QuickResponseAggregateContainer item)
		{
			if (item.Response == null) return;

			// A missing counter counts as 0, so the first use sets it to 1.
			item.Response.UsageCounter = (item.Response.UsageCounter ?? 0) + 1;
		}

		private void UpdateAvailability()
		{
			// With 16 non-temporary tags, this becomes false.
			CanCreateNewTag = Tags.Count(c => !c.IsTemp) < Colors.Count;
		}

		bool _canCreateNewTag;

		public bool CanCreateNewTag
		{
			get { return _canCreateNewTag; }
			set
			{
				// Notifies only on an actual change.
				if (value == _canCreateNewTag) return;
				_canCreateNewTag = value;
				InvokePropertyChanged("CanCreateNewTag");
			}
		}

		protected void InvokePropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A response counts as empty when its text is blank or still the placeholder.
		/// </summary>
		public bool IsEmpty(QuickResponse response)
		{
			return String.IsNullOrWhiteSpace(response.Text) || response.Text == GetString.Get("txt_quick_response_new_label");
		}

		/// <summary>
		/// Unlike Load, this neither retries nor touches Items or Tags. Its temporary tags stay in
		/// the returned list, and the callback runs on the UI thread with ok false on failure.
		/// </summary>
		public void LoadOperatorQuickResponses(string operatorLogin, Action<bool, List<QuickResponse>> callback)
		{
			Miscalenious.Async(() =>
				{
					LoadFromServer((ok, items) =>
						Miscalenious.DoOnUIThreadAsync(() =>
							{
								callback.Invoke(ok, items);
							}), operatorLogin);
				}, null, 0, "LoadOperatorQuickResponses");
		}
	}
}
