using System;
using System.IO;
using System.Collections;

using System.Net.Mail;
using System.Net.Mime;
using System.Collections.Generic;

namespace MainLibrary
{
    [Serializable()]
    public static class Utility
    {
        public enum DatabaseTypes { SqlServer2000, SqlServer2005Express, SqlServer2005, SqlServer2008Express, SqlServer2008 }

        public static bool TrialExpired(string binDir)
        {
            return false;
        }

        public static string Clean(string src)
        {
            if(src != null)
                return src.Replace("'", "''");
            return "";
        }

        public static string cleanVaultFileName(string vfile)
        {
            if(vfile == null || vfile == "")
                return vfile;

            int ind2 = vfile.LastIndexOf('.');

            int ind = vfile.LastIndexOf('_');
            if(ind == -1 || ind2 == -1)
                return vfile;

            string r = vfile.Substring(0, ind);
            if(ind + 14 + 1 > vfile.Length)
                return vfile;
            r +=  vfile.Substring(ind + 14 + 1);
            if(r.Length > 42)
            {
                r = r.Substring(0, 42) + " " + r.Substring(42);
            }
            return r;
        }

        public static string cleanVaultFileNameDl(string vfile)
        {
            if (vfile == null || vfile == "")
                return vfile;
            int ind2 = vfile.LastIndexOf('.');
            int ind = vfile.LastIndexOf('_');
            if (ind == -1 || ind2 == -1)
                return vfile;
            string r = vfile.Substring(0, ind);
            if (ind + 14 + 1 > vfile.Length)
                return vfile;
            r += vfile.Substring(ind + 14 + 1);
            return r;
        }

        public static string uniqueFileName(string fullname)
        {
            string newFullname = fullname;
            FileInfo fileInfo = null;
            int i = 1;
            while (File.Exists(newFullname)) 
            {
                fileInfo = new FileInfo(fullname);
                newFullname = fileInfo.DirectoryName + "\\" + fileInfo.Name.Remove(fileInfo.Name.LastIndexOf(fileInfo.Extension)) +
                    "(" + i + ")" + fileInfo.Extension;
                i++;
            }
            return newFullname;
        }

        public static string uniqueFileName(string dir, string filename)
        {
            string newname = filename;
            FileInfo fileInfo = null;
            int i = 1;
            Console.WriteLine("uniqueFileName check for " + dir + "\\" + newname + " = " + File.Exists(dir + "\\" + newname));
            while (File.Exists(dir + "\\" + newname))
            {
                fileInfo = new FileInfo(dir + "\\" + filename);
                newname = fileInfo.Name.Remove(fileInfo.Name.LastIndexOf(fileInfo.Extension)) +
                    "(" + i + ")" + fileInfo.Extension;
                i++;
            }
            return newname;
        }

        public static void searchDirs(string path, System.Collections.ArrayList foundDirs, FileSearchData sData, bool recurse)
        {
            string[] directories = Directory.GetDirectories(path);
            for (int i = 0; i < directories.Length; i++)
            {
                sData.dirCount++;
                foundDirs.Add(directories[i]);
                if (recurse)
                {
                    searchDirs(directories[i], foundDirs, sData, recurse);
                }
            }
        }

        public static void search(string searchStr, string path, System.Collections.ArrayList foundFiles, FileSearchData sData)
        {
            string[] directories = Directory.GetDirectories(path);
            string[] files = Directory.GetFiles(path, searchStr);
            for(int i = 0; i < files.Length; i++)
            {
                foundFiles.Add(files[i]);
                sData.fileCount++;
                System.IO.FileInfo fi = new System.IO.FileInfo(files[i]);
                sData.totalFileSize += fi.Length;
            }
            for(int i = 0; i < directories.Length; i++)
            {
                sData.dirCount++;
                search(searchStr, directories[i], foundFiles, sData);
            }
        }

        public static void Email(string strFrom, string strTo, string strMesg, string strSubj, string host)
        {
            SmtpClient sc = new SmtpClient(host);
            try
            {
                sc.UseDefaultCredentials = true;
            }
            catch (NotImplementedException)
            {
                // Mono has no Windows default credentials: the mail goes without them
            }

            MailMessage msg = new MailMessage(strFrom, strTo, strSubj, strMesg);
            msg.IsBodyHtml = true;
            sc.Send(msg);
            sc = null;
            msg = null;
        }

        public static string getDbConnStr(DatabaseTypes dbt, string server, string username, string password, string database)
        {
            string connStr = null;
            switch(dbt)
            {
                case DatabaseTypes.SqlServer2000:
                    connStr = "DATA SOURCE=" + server + ";User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    break;
                case DatabaseTypes.SqlServer2005Express:
                    bool addExpress = false;
                    if(server.ToUpper().IndexOf("\\SQLEXPRESS") == -1) //if no sqlexpress add it
                    {
                        addExpress = true;
                    }
                    if(addExpress)
                        connStr = "DATA SOURCE=" + server + "\\SQLEXPRESS;User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    else
                        connStr = "DATA SOURCE=" + server + ";User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    break;
                case DatabaseTypes.SqlServer2005:
                    connStr = "DATA SOURCE=" + server + ";User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    break;
                case DatabaseTypes.SqlServer2008Express:
                    addExpress = false;
                    if (server.ToUpper().IndexOf("\\SQLEXPRESS") == -1) //if no sqlexpress add it
                    {
                        addExpress = true;
                    }
                    if (addExpress)
                        connStr = "DATA SOURCE=" + server + "\\SQLEXPRESS;User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    else
                        connStr = "DATA SOURCE=" + server + ";User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    break;
                case DatabaseTypes.SqlServer2008:
                    connStr = "DATA SOURCE=" + server + ";User ID=" + username + ";Password=" + password + ";DATABASE=" + database + ";";
                    break;
            }
            return connStr;
        }

        public static string ConvertSize(object sz)
        {
            long size= 0;
            string strsize = "";

            try
            {
                size = Convert.ToInt64(sz);
            }
            catch(Exception ex)
            {
                return "";
            }
            
            if (size < 1024)
            {
                strsize = size + " B";
            }
            else if (size >= 1024 && size < 1024 * 1024) //kilobytes
            {
                strsize = string.Format("{0:#,##0.00}", ((double)size / 1024)) + " KB";
            }
            else if (size >= 1024 * 1024 && size < 1024*1024*1024) //megabytes
            {
                strsize = string.Format("{0:#,##0.00}", ((double)size / (1024 * 1024))) + " MB";
            }
            else if (size >= 1024 * 1024 * 1024 && size < (long)1024 * 1024 * 1024 * 1024) //gigabytes
            {
                strsize = string.Format("{0:#,##0.00}", ((double)size / (1024.0 * 1024.0 * 1024.0))) + " GB";
            }
            else if (size >= (long)1024 * 1024 * 1024 * 1024) //terabytes
            {
                strsize = string.Format("{0:#,##0.00}", ((double)size / (double)((long)1024 * 1024 * 1024 * 1024.0))) + " TB";
            }
            return strsize;
        }

    }
}
