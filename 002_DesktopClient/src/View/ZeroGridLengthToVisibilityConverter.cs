/*
 * Both converters test whether a GridLength's Value is zero within double.Epsilon and XOR that
 * with a case-insensitive "not" parameter.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
	public class ZeroGridLengthToVisibilityConverter : GenericValueConverter<GridLength, Visibility, string>
	{
		public ZeroGridLengthToVisibilityConverter()
		{
		}

		public ZeroGridLengthToVisibilityConverter(string parameter) : base(parameter)
		{
		}

		protected override Visibility Convert(GridLength value)
		{
			// With no parameter, a zero length shows the element and a nonzero length collapses
			// it; "not" inverts both cases.
			if (!((Parameter != null && Parameter.ToLower() == "not") ^ (Math.Abs(value.Value) <= double.Epsilon)))
				return Visibility.Collapsed;
			return Visibility.Visible;
		}
	}

	public class ZeroGridLengthToBooleanConverter : GenericValueConverter<GridLength, bool, string>
	{
		public ZeroGridLengthToBooleanConverter()
		{
		}

		public ZeroGridLengthToBooleanConverter(string parameter) : base(parameter)
		{
		}

		protected override bool Convert(GridLength value)
		{
			// Zero gives true and nonzero gives false; "not" flips the result.
			return (Parameter != null && Parameter.ToLower() == "not") ^ (Math.Abs(value.Value) <= double.Epsilon);
		}
	}
}
