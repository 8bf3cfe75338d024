/*
 * A templated control that shows busy state by moving its template between the Active and Inactive
 * states of the ActivityStates group. Changing Active animates the switch, while applying a new
 * template sets the current state at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Controls
{
	[TemplateVisualState(GroupName = "ActivityStates", Name = "Inactive")]
	[TemplateVisualState(GroupName = "ActivityStates", Name = "Active")]
	public class BusyIndicator : Control
	{
		public static readonly DependencyProperty ActiveProperty =
			DependencyProperty.Register("Active", typeof (bool), typeof (BusyIndicator), new PropertyMetadata(ActiveCallback));

		public BusyIndicator()
		{
			DefaultStyleKey = typeof (BusyIndicator);
			// The indicator is decorative, so keyboard focus skips it.
			Focusable = false;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The template's states exist only once it is applied, so the current value is pushed
			// here, without a transition so a fresh template does not animate into place.
			RefreshVisualState(false);
		}

		private static void ActiveCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (BusyIndicator) d;
			control.ActiveUpdate();
		}

		public bool Active
		{
			get
			{
				return (bool) GetValue(ActiveProperty);
			}
			set
			{
				SetValue(ActiveProperty, value);
			}
		}

		private void ActiveUpdate()
		{
			RefreshVisualState(true);
		}

		private void RefreshVisualState(bool useTransition)
		{
			// These state names must match the TemplateVisualState attributes and the states
			// defined in the control's template.
			VisualStateManager.GoToState(this, Active ? "Active" : "Inactive", useTransition);
		}
	}
}
