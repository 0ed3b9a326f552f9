/*
 * Reads database connection settings from an XML file into DbProfile objects, and builds a page
 * key. Both loaders parse the file into a DataSet with DTDs prohibited and no resolver. They take
 * the database, server, username, password, instance and type columns from its first table, map
 * the type text to a DatabaseTypes value and build connStr through
 * MainLibrary.Utility.getDbConnStr. Exceptions from any step reach the caller.
 */
using System;
using System.Web.UI;
using MainLibrary;

using System.IO;
using System.Web;
using System.Xml;
using DatabaseTypes = MainLibrary.Utility.DatabaseTypes;
using System.Data;

namespace WebLibrary
{
    public class WebLibrary
    {
        /// <summary>
        /// Only the key "state" is known; it yields the page's ToString() text plus "_state". Any
        /// other key falls through to "unknown".
        /// </summary>
        public static string GetPageProperty(string property, Page page)
        {
            switch (property)
            {
                case "state":
                    return page.ToString() + "_state";
            }

            return "unknown";
         }

        public static DbProfile LoadXmlData(string xmlFile)
        {
            DbProfile dbObj = null;

            try
            {
                // The profile is created before parsing, so a file whose first table has no rows
                // returns a profile with the DbProfile defaults instead of null.
                dbObj = new DbProfile();

                DataSet dbDataSet = new DataSet();
                // ReadXml with XmlReadMode.Auto infers tables and columns from the elements
                // themselves, so the column names read below must match the element names in the
                // file.
                using (XmlReader reader = XmlReader.Create(xmlFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    dbDataSet.ReadXml(reader, XmlReadMode.Auto);
                }

                // Only the first row of the first table is used; further rows and tables are
                // ignored.
                if (dbDataSet.Tables != null && dbDataSet.Tables.Count > 0 && dbDataSet.Tables[0].Rows.Count > 0)
                {
                    // Each named column must exist or the row indexer throws; an element missing
                    // from this row reads as DBNull and becomes an empty string.
                    dbObj.database_txt = dbDataSet.Tables[0].Rows[0]["database"].ToString();
                    dbObj.server_txt = dbDataSet.Tables[0].Rows[0]["server"].ToString();
                    dbObj.username_txt = dbDataSet.Tables[0].Rows[0]["username"].ToString();
                    dbObj.password_txt = dbDataSet.Tables[0].Rows[0]["password"].ToString();
                    dbObj.instance_txt = dbDataSet.Tables[0].Rows[0]["instance"].ToString();

                    // Lower-casing and trimming make the match tolerant of case and surrounding
                    // spaces, e.g. " SQL Server 2008 " maps to SqlServer2008; any unlisted text,
                    // including an empty one, falls back to SqlServer2000.
                    string dbType = dbDataSet.Tables[0].Rows[0]["type"].ToString().ToLower().Trim();
                    if (dbType == "sql server 2000")
                        dbObj.dbType = DatabaseTypes.SqlServer2000;
                    else if (dbType == "sql server 2005")
                        dbObj.dbType = DatabaseTypes.SqlServer2005;
                    else if (dbType == "sql server 2005 express")
                        dbObj.dbType = DatabaseTypes.SqlServer2005Express;
                    else if (dbType == "sql server 2008")
                        dbObj.dbType = DatabaseTypes.SqlServer2008;
                    else if (dbType == "sql server 2008 express")
                        dbObj.dbType = DatabaseTypes.SqlServer2008Express;
                    else
                        dbObj.dbType = DatabaseTypes.SqlServer2000;

                    // A non-empty instance is joined to the server with a backslash, e.g. server
                    // "db1" and instance "sqlexpress" give "db1\sqlexpress"; otherwise the server
                    // name is passed alone.
                    if (dbObj.instance_txt != "")
                        dbObj.connStr = MainLibrary.Utility.getDbConnStr(dbObj.dbType, dbObj.server_txt + "\\" + dbObj.instance_txt,
                                                                  dbObj.username_txt, dbObj.password_txt, dbObj.database_txt);
                    else
                        dbObj.connStr = MainLibrary.Utility.getDbConnStr(dbObj.dbType, dbObj.server_txt, dbObj.username_txt, dbObj.password_txt, dbObj.database_txt);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dbObj;
        }
        
        /// <summary>
        /// Returns null, not an empty array, when the first table has no rows; otherwise one
        /// profile per row, in row order.
        /// </summary>
        public static DbProfile[] LoadXmlDataArray(string xmlFile)
        {
            DbProfile[] dbObj = null;

            try
            {
                DataSet dbDataSet = new DataSet();
                using (XmlReader reader = XmlReader.Create(xmlFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    dbDataSet.ReadXml(reader, XmlReadMode.Auto);
                }
                
                if (!IsEmpty.IsDataSetEmpty(dbDataSet))
                {
                    dbObj = new DbProfile[dbDataSet.Tables[0].Rows.Count];

                    for (int i = 0; i < dbObj.Length; i++)
                    {
                        // Each row is filled exactly as LoadXmlData fills its single profile: same
                        // columns, same type mapping with its SqlServer2000 fallback, same
                        // server-and-instance joining.
                        dbObj[i] = new DbProfile();
                        dbObj[i].database_txt = dbDataSet.Tables[0].Rows[i]["database"].ToString();
                        dbObj[i].server_txt = dbDataSet.Tables[0].Rows[i]["server"].ToString();
                        dbObj[i].username_txt = dbDataSet.Tables[0].Rows[i]["username"].ToString();
                        dbObj[i].password_txt = dbDataSet.Tables[0].Rows[i]["password"].ToString();
                        dbObj[i].instance_txt = dbDataSet.Tables[0].Rows[i]["instance"].ToString();

                        string dbType = dbDataSet.Tables[0].Rows[i]["type"].ToString().ToLower().Trim();
                        if (dbType == "sql server 2000")
                            dbObj[i].dbType = DatabaseTypes.SqlServer2000;
                        else if (dbType == "sql server 2005")
                            dbObj[i].dbType = DatabaseTypes.SqlServer2005;
                        else if (dbType == "sql server 2005 express")
                            dbObj[i].dbType = DatabaseTypes.SqlServer2005Express;
                        else if (dbType == "sql server 2008")
                            dbObj[i].dbType = DatabaseTypes.SqlServer2008;
                        else if (dbType == "sql server 2008 express")
                            dbObj[i].dbType = DatabaseTypes.SqlServer2008Express;
                        else
                            dbObj[i].dbType = DatabaseTypes.SqlServer2000;

                        if (dbObj[i].instance_txt != "")
                            dbObj[i].connStr = MainLibrary.Utility.getDbConnStr(dbObj[i].dbType, dbObj[i].server_txt + "\\" + dbObj[i].instance_txt,
                                                                      dbObj[i].username_txt, dbObj[i].password_txt, dbObj[i].database_txt);
                        else
                            dbObj[i].connStr = MainLibrary.Utility.getDbConnStr(dbObj[i].dbType, dbObj[i].server_txt, dbObj[i].username_txt, dbObj[i].password_txt, dbObj[i].database_txt);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dbObj;
        }
    }
}
