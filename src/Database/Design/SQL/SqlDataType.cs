/*
 * Builds the text of a SQL column type from a type name, a precision and a scale. Both public
 * methods hand their arguments to SpellType and differ only in whether the name is wrapped in
 * square brackets. Sized string and binary types get the precision in parentheses, decimal and
 * numeric get precision and scale, and any other name is returned bare.
 */
namespace Selvoro.System.Database.Design.SQL
{
    /// <summary>
    /// SqlDataType 的摘要说明。
    /// </summary>
    public class SqlDataType
    {
        /// <summary>
        /// The private constructor means no instance can be created; only the static methods are
        /// used.
        /// </summary>
        private SqlDataType()
        {
        }

        /// <summary>
        /// 生成数据库类型语法规格。
        /// </summary>
        public static string Spell(string typeName, int precision, int scale)
        {
            return SpellType(typeName, precision, scale, true);
        }

        /// <summary>
        /// 生成数据库类型语法规格,不加上"[]"。
        /// </summary>
        public static string SpellWithoutQuotation(string typeName, int precision, int scale)
        {
            return SpellType(typeName, precision, scale, false);
        }

        private static string SpellType(string typeName, int precision, int scale, bool useQuotation)
        {
            // The match is case-sensitive, so "NVARCHAR" falls to the default branch and gets no
            // length.
            switch (typeName)
            {
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "char":
                case "binary":
                case "varbinary":
                    // Example: ("nvarchar", 50, 0, true) gives "[nvarchar] (50) " with a trailing
                    // space; scale is ignored here.
                    if (useQuotation)
                        return string.Format("[{0}] ({1}) ", typeName, precision);
                    else
                        return string.Format("{0} ({1}) ", typeName, precision);

                // Example: ("decimal", 18, 2, false) gives "decimal (18,2) ".
                case "decimal":
                case "numeric":
                    if (useQuotation)
                        return string.Format("[{0}] ({1},{2}) ", typeName, precision, scale);
                    else
                        return string.Format("{0} ({1},{2}) ", typeName, precision, scale);
            }

            // Other names such as "int" come back with no size and no trailing space, unlike the
            // sized branches.
            if (useQuotation)
                return "[" + typeName + "]";
            else
                return typeName;
        }
    }
}
