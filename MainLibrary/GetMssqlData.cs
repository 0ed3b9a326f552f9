using System;
using System.Data;
using System.Data.SqlClient;

namespace MainLibrary
{
    [Serializable()]
	public class GetMssqlData
	{
		public string connStr = "";
		public bool error = false;
		public Exception lastError = null;
		public GetMssqlData()
		{
		}

		public DataSet getMssqlData(string s)
		{
            DataSet ds = new DataSet();

            SqlDataAdapter da = null;
            da = new SqlDataAdapter(s, connStr);
            try
            {
                da.Fill(ds);
            }
            catch(Exception ex)
            {
                error = true;
                lastError = ex;
                throw ex;
            }

			return ds;
		}
	}
}
