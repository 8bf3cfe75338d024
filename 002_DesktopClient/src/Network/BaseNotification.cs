/*
 * Base for chat notifications: serializable message fields, plus UI state (progress, failure,
 * gone, selection) that raises property-change events. Each message links to its previous message,
 * and that link decides its header style. Text messages get a full header unless the previous
 * message came from the same sender and itself shows a header, in which case the header is short.
 * A fresh token on each header change lets a later message notice that its predecessor's header
 * changed and recompute its own, lazily on read. Sorting ranks messages by kind, then by order
 * index, then by time stamp, and the comparison operators build on it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using DesktopClient.Controls;
using DesktopClient.Model;

namespace DesktopClient.Network {
	[DataContract]
	public abstract class BaseNotification : IComparable, INotifyPropertyChanged, ISelectable {
		private BaseNotification _previousMessage;
		/// <summary>
		/// Replaced with a new Guid each time this message's header type changes; while still
		/// Guid.Empty, reading HeaderType recomputes.
		/// </summary>
		private Guid HeaderTypeToken;
		/// <summary>
		/// Predecessor's token as seen at the last recompute; a mismatch means the predecessor's
		/// header has changed since.
		/// </summary>
		private Guid PreviousHeaderTypeToken;
		private NotifycationHeaderType _headerType;
		private bool _isInProgress;
		private bool _isFailed;
		private bool _isGone;
		public bool DuplicateToAllOperators = false;

		private bool _isSelected;
		private Guid _id;

		public BaseNotification() {
			Id = Guid.NewGuid();
			TimeStamp = DateTime.Now;
		}

		#region Data Members

		[DataMember]
		public string MessageId { get; set; }

		[DataMember]
		public DateTime TimeStamp { get; set; }

		[DataMember]
		public string From { get; set; }

		[DataMember]
		public string To { get; set; }

		[DataMember]
		public bool IsIncoming { get; set; }

		[DataMember]
		public string OperatorName { get; set; }

		[IgnoreDataMember]
		public int? OrderIndex { get; set; }	// Index of comparison.

		[DataMember]
		public Guid Id {
			get {
				return _id;
			}
			set {
				if (_id == value)
					return;
				_id = value;
				// Keeps MessageId equal to the Guid's string form; setting MessageId directly
				// leaves Id unchanged.
				MessageId = _id.ToString();
			}
		}
		#endregion

		public override string ToString() {
			return FullString();
		}

		#region Headers
		[IgnoreDataMember]
		public BaseNotification PreviousMessage {
			get {
				return _previousMessage;
			}
			set {
				if (_previousMessage == value)
					return;
				_previousMessage = value;
				UpdateFullHeaderType();
				PreviousMessageChanged();
			}
		}

		protected virtual void PreviousMessageChanged() {
			OnPropertyChanged("IsFullHeader");
		}

		public void UpdateFullHeaderType() {
			NotifycationHeaderType type;
            if (this is TextMessage)
            {
				type = NotifycationHeaderType.FullPainted;
				if (PreviousMessage != null) {
					// Refreshes the predecessor first, recursing back along the chain, so the
					// check below sees its current header.
					if (PreviousMessage.HeaderTypeToken != PreviousHeaderTypeToken) {
						PreviousMessage.UpdateFullHeaderType();
						PreviousHeaderTypeToken = PreviousMessage.HeaderTypeToken;
					}
					// Example: consecutive text messages from the same sender get FullPainted,
					// then ShortPainted, then ShortPainted again; the next message from another
					// sender returns to FullPainted.
					if (From == PreviousMessage.From
						&& (PreviousMessage.HeaderType == NotifycationHeaderType.FullPainted || PreviousMessage.HeaderType == NotifycationHeaderType.ShortPainted))
						type = NotifycationHeaderType.ShortPainted;
				}
			} else {
				type = NotifycationHeaderType.Empty;
			}
			// No new token when nothing changed, so later messages do not recompute.
			if (type == _headerType)
				return;
			HeaderTypeToken = Guid.NewGuid();
			HeaderType = type;
		}

		[IgnoreDataMember]
		public NotifycationHeaderType HeaderType {
			get {
				if (HeaderTypeToken == Guid.Empty || (PreviousMessage != null && PreviousMessage.HeaderTypeToken != PreviousHeaderTypeToken))
					UpdateFullHeaderType();

				return _headerType;
			}
			set {
				if (_headerType == value)
					return;
				_headerType = value;
				OnPropertyChanged("HeaderType");
			}
		}
		#endregion

		[DataMember]
		public bool IsInProgress {
			get { return _isInProgress; }
			set {
				if (_isInProgress == value)
					return;
				_isInProgress = value;
				OnPropertyChanged("IsInProgress");
			}
		}

		[DataMember]
		public bool IsFailed {
			get { return _isFailed; }
			set {
				if (_isFailed == value)
					return;
				_isFailed = value;
				OnPropertyChanged("IsFailed");
			}
		}

		[DataMember]
		public bool IsGone {
			get {
				return _isGone;
			}
			set {
				if (_isGone == value)
					return;
				_isGone = value;
				OnPropertyChanged("IsGone");
			}
		}

		#region  INotifyPropertyChanged

		protected void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region Sorting
		public int CompareTo(object obj) {
			var b = obj as BaseNotification;
			// Non-notification objects compare as smaller, so they sort first.
			if (b == null) return 1;
            if (this is FirstMessage && obj is TextMessage)
				return -1;
			if (obj is FirstMessage && this is TextMessage)
				return 1;

			if (this is Typing)
				return 1;
			if (obj is Typing)
				return -1;

			// Invitations go before user messages only when the two messages are not over an hour
			// apart.
			if (Math.Abs((b.TimeStamp - TimeStamp).TotalHours) < 1) {
				// Invitation goes before user messages
                if (!(b is Invitation && this is Invitation))
                {
					if (b is DesktopClient.Network.Notifications.UserMessage && this is Invitation)
                        return -1;
                    if (this is DesktopClient.Network.Notifications.UserMessage && b is Invitation)
                        return 1;   
				}
			}

			// The order index is used only when both messages have one and the two differ;
			// otherwise the time stamp decides.
			if (OrderIndex != null && b.OrderIndex != null) {
				var n = OrderIndex.Value.CompareTo(b.OrderIndex.Value);
				if (n != 0) return n;
			}

			return TimeStamp.CompareTo(b.TimeStamp);
		}

		public string FullString() {
			return string.Format("[{6}]{0}, {1}: {2}, {3} => {4}, OperatorName = {5}",
				GetType().Name, TimeStamp.ToString("HH:mm:ss.ffffff"), Id, From, To, OperatorName,
				IsIncoming ? "in" : "out");
		}
		#endregion

		#region Commonly Uses Data
		[IgnoreDataMember]
        public DesktopClient.Model.Visitor Visitor { get; set; }
		#endregion

		#region operators
		/// <summary>
		/// All four operators come from CompareTo; &lt;= and &lt; call it on the right-hand
		/// operand.
		/// </summary>
		public static bool operator <=(BaseNotification n1, BaseNotification n2) {
			return n2.CompareTo(n1) >= 0;
		}

		public static bool operator >=(BaseNotification n1, BaseNotification n2) {
			return n1.CompareTo(n2) >= 0;
		}

		public static bool operator >(BaseNotification n1, BaseNotification n2) {
			return 0 < n1.CompareTo(n2);
		}

		public static bool operator <(BaseNotification n1, BaseNotification n2) {
			return n2.CompareTo(n1) > 0;
		}
		#endregion

		[IgnoreDataMember]
		public string Tooltip {
			get {
				var s = _previousMessage == null ? "no previous" : _previousMessage.ToString();
				s += "\n";
				// Lists every public property as name=value, one per line, after a summary of the
				// previous message; Tooltip skips itself to avoid endless recursion.
				foreach (var p in GetType().GetProperties()) {
					if (p.Name == "Tooltip")
						continue;
					s += String.Format("{0}={1}\n", p.Name, p.GetValue(this, null));
				}
				return s;
			}
		}

		[IgnoreDataMember]
		public bool IsSelected {
			get { return _isSelected; }
			set {
				if (value == _isSelected)
					return;
				_isSelected = value;
				OnPropertyChanged("IsSelected");
			}
		}
	}
}
