/*
 * Reports whether a DataSet's first table has any rows.
 */
using System.Data;

namespace WebLibrary
{
    public class IsEmpty
    {
        /// <summary>
        /// A null set, no tables or an empty first table all count as empty, even when later tables
        /// hold rows.
        /// </summary>
        public static bool IsDataSetEmpty(DataSet data)
        {
            if (data == null)
                return true;
            else if (data.Tables == null)
                return true;
            else if (data.Tables.Count == 0)
                return true;
            else if (data.Tables[0].Rows == null)
                return true;
            else if (data.Tables[0].Rows.Count == 0)
                return true;
            else
                return false;
        }
    }
}
