/*
 * Attribute holding one text description; it declares no usage limits, so it can mark any code
 * element.
 */
using System;

namespace DesktopClient.Model
{
	[Serializable]
	public sealed class EnumDescriptionAttribute : Attribute
	{
		public string Description { get; set; }

		public EnumDescriptionAttribute(string description)
		{
			this.Description = description;
		}
	}
}
