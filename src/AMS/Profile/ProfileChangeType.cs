using System;

namespace AMS.Profile
{
	/// <summary>
	/// The kind of change that a ProfileChangedArgs describes.
	/// </summary>
	public enum ProfileChangeType
	{
		SetValue
	}
}
