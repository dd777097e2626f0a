using System;
using System.Collections.Specialized;

namespace Selvoro.System.Collections
{
	/// <summary>
	/// Equality ignores order but not multiplicity only by count: ["a","a","b"] equals
	/// ["a","b","b"] since both have three items and every item is found.
	/// </summary>
	public class ComparableStringCollection : StringCollection
	{
		public override bool Equals(object obj)
		{
			if(!(obj is StringCollection))
				return false;
			else
			{
				StringCollection sc = (StringCollection)obj;

				if(sc.Count != Count)
					return false;
				else
				{
					foreach(string s in this)
						if(!sc.Contains(s))
							return false;
				}
				return true; // all Contains() calls succeeded - strings are all equal
			}
		}

		/// <summary>
		/// The count alone, the one thing that Equals requires of both sides.
		/// </summary>
		public override int GetHashCode() => Count;
	}
}
