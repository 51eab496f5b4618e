using System;

namespace AdvancedBinary
	{
	/// <summary>
	/// Marks a string field stored as a UCString (see StringStyle).
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class UCStringAttribute : Attribute
		{
		}
	}
