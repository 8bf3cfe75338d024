/*
 * JetBrains ReSharper Attributes
 */

using System;

#pragma warning disable 1591

namespace DesktopClient.Annotations
{
	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// Default combines Access, Assign and InstantiatedWithFixedConstructorSignature, so its
		/// value is 1 | 2 | 4 = 7.
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
		Access = 1,
		Assign = 2,
		InstantiatedWithFixedConstructorSignature = 4,
		InstantiatedNoFixedConstructorSignature = 8,
	}

	/// <summary>
	/// Flags of <see cref="ImplicitUseKindFlags.Access"/> implicit use kinds.
	/// </summary>
	[Flags]
	public enum ImplicitUseTargetFlags
	{
		/// <summary>
		/// Default equals Itself, which is 1; WithMembers is Itself | Members, which is 3.
		/// </summary>
		Default = Itself,
		Itself = 1,
		Members = 2,
		WithMembers = Itself | Members
	}
}
