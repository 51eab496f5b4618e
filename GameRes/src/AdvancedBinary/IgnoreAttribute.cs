using System;

namespace AdvancedBinary
	{
	/// <summary>
	/// Marks a field that is not read or written with the struct.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class IgnoreAttribute : Attribute
		{
		}
	}
