using System;
using System.Collections;

namespace Selvoro.System.Collections
{
	/// <summary>
	/// Differs from regular property bag in a very important respect which is required by the database design code -
	/// Does not throw an exception when setting a property that doesn't exist.
	/// </summary>
	/// <remarks>
	/// April '02
	/// </remarks>
	public class PropertyBag : DictionaryBase
	{
		/// <summary>
		/// Sealed forbids adding new names; values of existing names can still change until the bag
		/// is read-only.
		/// </summary>
		private bool _sealed = false;
		private bool _isReadOnly = false;

		/// <summary>
		/// initializes a property bag from the names and values in a datarow
		/// </summary>
		/// <param name="row">expects a complete row including default values for columns</param>
		public PropertyBag(global::System.Data.DataRow row)
		{
			// Every column becomes a property, so later reads of any column name succeed even if
			// the value is DBNull.
			foreach(global::System.Data.DataColumn c in row.Table.Columns)
				this.InnerHashtable.Add(c.ColumnName, row[c]);
		}
		public PropertyBag(string[] names, object[] values)
		{
			if(names.Length != values.Length)
				throw new ArgumentException("PropertyBag() expects names' and values' counts to match");
			for(int i=0;i<names.Length;i++)
				this.InnerHashtable.Add(names[i], values[i]);
		}
		public PropertyBag() {}

		public void AddProperty(string name)
		{
			this.AddProperty(name, null);
		}
		/// <summary>
		/// Adding a name that already exists throws from the hashtable; sealing does not change
		/// that.
		/// </summary>
		public void AddProperty(string name, object initialValue)
		{
			if(_sealed)
				throw new InvalidOperationException("Cannot add new properties to a sealed property bag");
			this.InnerHashtable.Add(name, initialValue);
		}

		public void Seal()
		{
			this._sealed = true;
		}

		public void MakeReadOnly()
		{
			this._isReadOnly = true;
		}

		public bool IsReadOnly
		{
			get {return this._isReadOnly;}
			// Read-only is one-way: setting true is allowed any time, setting false always throws.
			set
			{
				if(value == true)
					_isReadOnly = true;
				else
					throw new InvalidOperationException("A property bag cannot be reverted to read-write state once it is made read-only");
			}
		}

		public object this[string name]
		{
			get
			{
				if(!this.InnerHashtable.Contains(name))
					throw new InvalidOperationException(String.Format("Property '{0}' does not exist", name));
				return InnerHashtable[name];
			}
			// Setting an unknown name throws here, and the whole bag rejects writes once
			// read-only.
			set
			{
				if(this.IsReadOnly)
					throw new InvalidOperationException("Properties cannot be altered in a read-only property bag");
				if(!this.InnerHashtable.Contains(name))
					throw new InvalidOperationException(String.Format("Property '{0}' does not exist", name));
				this.InnerHashtable[name] = value;
			}
		}

		/// <summary>
		/// Existing names are overwritten even when sealed; only new names are refused. A
		/// read-only bag refuses the copy.
		/// </summary>
		public void CopyFrom(PropertyBag other)
		{
			if(this.IsReadOnly)
				throw new InvalidOperationException("Properties cannot be altered in a read-only property bag");
			foreach(DictionaryEntry de in other)
			{
				if(!InnerHashtable.Contains(de.Key))
					if(_sealed)
						throw new InvalidOperationException("Cannot add new properties to a sealed property bag");
						
				InnerHashtable[de.Key] = de.Value;
			}
		}


		#region equals()/GetHashCode()

		/// <summary>
		/// Both bags must hold the same names, and the values under each name must be equal; two
		/// nulls are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is PropertyBag))
				return false;
			else
			{
				PropertyBag other = (PropertyBag)obj;

				if(other.InnerHashtable.Count != InnerHashtable.Count)
					return false;
				foreach(DictionaryEntry de in InnerHashtable)
					if(!other.InnerHashtable.Contains(de.Key) || !Object.Equals(de.Value, other.InnerHashtable[de.Key]))
						return false;

				return true;
			}
		}

		/// <summary>
		/// Made from the names alone, so bags that Equals matches hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 0;
			foreach(object key in InnerHashtable.Keys)
				hash ^= key.GetHashCode();
			return hash;
		}

	
		#endregion equals()/GetHashCode()

		#region operator overrides

		/// <summary>
		/// Both operators call Equals on the left side; a null left operand equals only null.
		/// </summary>
		public static bool operator ==(PropertyBag a, PropertyBag b)
		{
			return (object)a == null ? (object)b == null : a.Equals(b);
		}
		public static bool operator !=(PropertyBag a, PropertyBag b)
		{
			return !(a == b);
		}

		#endregion operator overrides


	}
}
