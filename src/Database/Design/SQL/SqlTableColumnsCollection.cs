/*
 * Holds an ordered list of SqlColumn objects in the CollectionBase list, with typed access by
 * position and by name. Name lookups scan from the start and compare with == on strings, so they
 * are case-sensitive. Equality needs the same count and the same column at each position.
 */
using System;
using System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
    /// <summary>
    /// SQL表格字段集合。
    /// </summary>
    public class SqlTableColumnsCollection : CollectionBase, ICloneable
    {
        /// <summary>
        /// 构造
        /// </summary>
        public SqlTableColumnsCollection()
        {
        }

        #region Implement IList

        /// <summary>
        ///	索引器，获取或指定指定索引位置的值。
        /// </summary>
        public SqlColumn this[int index]
        {
            get { return (SqlColumn)List[index]; }
            set { List[index] = value; }
        }

        /// <summary>
        /// 根据名称查找指定的字段类。
        /// </summary>
        public SqlColumn this[string name]
        {
            get
            {
                // If two columns share a name, the first one in list order is returned; null comes
                // back when none match or the list is empty.
                foreach (SqlColumn col in this)
                    if (col.Name == name)
                        return col;

                return null;
            }
        }
        
        /// <summary>
        /// 判断字段名称是否存在
        /// </summary>
        public bool Contains(string name)
        {
            foreach (SqlColumn col in this)
                if (col.Name == name)
                    return true;

            return false;
        }

        /// <summary>
        /// 在当前的 CollectionBase 结尾添加某个对象。
        /// </summary>
        public void Add(SqlColumn value)
        {
            // No check for an existing name is made, so duplicates can be added and name lookups
            // will only reach the first.
            List.Add(value);
        }

        #endregion

		public override bool Equals(object obj)
		{
			// A null argument also gives false, since the is test fails on null.
			if(!(obj is SqlTableColumnsCollection))
				return false;

			SqlTableColumnsCollection another = (SqlTableColumnsCollection)obj;
			if(another.Count != this.Count)
				return false;

			// Order counts: the same columns in a different order are unequal, and != compares by
			// reference unless SqlColumn defines that operator.
			for(int i = 0; i < this.Count; i++)
				if(another[i] != this[i])
					return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		#region ICloneable 成员

		/// <summary>
		/// Returns this same instance rather than a new collection, so changes through the result
		/// show in the original.
		/// </summary>
		public object Clone()
		{
			return this;
		}

		#endregion
	}
}
