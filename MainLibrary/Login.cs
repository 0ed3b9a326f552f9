using System;
using System.Collections;
using System.Data;
 using System.IO;
using System.Diagnostics;
using System.Web;
 using ZipBotDll;
 using EncryptionUtils;


namespace MainLibrary
{
	[Serializable]
	public static class Login 
	{
		public static int tableWidth = 950;

		private static string SqlQuote(object value)
		{
			return string.Concat(value).Replace("'", "''");
		}

		public static int loadStaticData(Hashtable hash)
		{
			DirectoryInfo dirInfo = null;
			StreamReader sr = null;
			
			dirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));
			sr = new StreamReader(Path.Combine(dirInfo.FullName, "connstr.ocx"));
			return loadStaticData(hash, sr);
		}
		public static int loadStaticData(Hashtable hash, StreamReader sr)
		{

			if (hash == null)
			{
				return 0;
			}
			EncryptionUtils eu = new EncryptionUtils();
			
			string line = sr.ReadLine();

			if (line.IndexOf("version") != -1)
			{
				if (line.IndexOf("version=2.0") != -1)
				{
					hash["version"] = "2.0";
					line = sr.ReadLine();
					line = eu.DecodeUrlEncodedStringB(line);
					hash["connstr"] = line;
					line = sr.ReadLine();
					hash["userrootdir"] = line;
					line = sr.ReadLine();
					line = eu.DecodeUrlEncodedStringB(line);
					hash["saconnstr"] = line;
					hash["defaultpassword"] = sr.ReadLine();
					hash["dbtimeout"] = sr.ReadLine();
					hash["vftServer"] = sr.ReadLine();
					hash["ipaddress"] = sr.ReadLine();
					hash["WebServiceScript"] = sr.ReadLine();
					hash["rootdir"] = sr.ReadLine();
					hash["erroremail"] = sr.ReadLine();
					hash["impusername"] = sr.ReadLine();
					hash["imppassword"] = sr.ReadLine();
					hash["imppassword"] = eu.ByteArrayToStr(eu.b.decode(eu.StrToByteArray(HttpUtility.UrlDecode((hash["imppassword"]).ToString())))).Trim();
					hash["impdomain"] = sr.ReadLine();
					hash["forcehttps"] = sr.ReadLine();

					hash["storagemode"] = sr.ReadLine();
					hash["accesskeyid"] = sr.ReadLine();
					hash["accessprivatekeyid"] = sr.ReadLine();
					hash["bucket"] = sr.ReadLine();

					hash["pipipelineurl"] = sr.ReadLine();
					hash["returnurl"] = sr.ReadLine();
					hash["relkeystorelocation"] = sr.ReadLine();
					hash["keystorepass"] = sr.ReadLine();
					hash["websrvendpoint"] = sr.ReadLine();
					
					hash["globallogging"] = sr.ReadLine();
					hash["globaldebugging"] = sr.ReadLine();

					hash["databasetype"] = sr.ReadLine();
				}
			}
			else
			{
				hash["version"] = "1.0";

				line = eu.DecodeUrlEncodedStringB(line);
				hash["connstr"] = line;

				line = sr.ReadLine();
				hash["userrootdir"] = line;

				line = sr.ReadLine();
				line = eu.DecodeUrlEncodedStringB(line);
				hash["saconnstr"] = line;

				line = sr.ReadLine();
				hash["defaultpassword"] = line;

				line = sr.ReadLine();
				hash["dbtimeout"] = line;

				line = sr.ReadLine();
				hash["vftServer"] = line;

				line = sr.ReadLine();
				hash["ipaddress"] = line;

				line = sr.ReadLine();
				hash["WebServiceScript"] = line;

				line = sr.ReadLine();
				hash["rootdir"] = line;

				line = sr.ReadLine();
				hash["erroremail"] = line;

				line = sr.ReadLine();
				hash["impusername"] = line;

				line = sr.ReadLine();
				hash["imppassword"] = line;
				hash["imppassword"] = eu.ByteArrayToStr(eu.b.decode(eu.StrToByteArray(HttpUtility.UrlDecode((hash["imppassword"]).ToString())))).Trim();

				line = sr.ReadLine();
				hash["impdomain"] = line;

				line = sr.ReadLine();
				hash["forcehttps"] = line;

				line = sr.ReadLine();
				hash["accesskeyid"] = line;

				line = sr.ReadLine();
				hash["accessprivatekeyid"] = line;

				line = sr.ReadLine();
				hash["bucket"] = line;

				line = sr.ReadLine();
				hash["storagemode"] = line;

				line = sr.ReadLine();
				hash["pipipelineurl"] = line;

				line = sr.ReadLine();
				hash["returnurl"] = line;

				line = sr.ReadLine();
				hash["relkeystorelocation"] = line;

				line = sr.ReadLine();
				hash["keystorepass"] = line;
				
				line = sr.ReadLine();
				hash["websrvendpoint"] = line;

				hash["globallogging"] = "off";
				hash["globaldebugging"] = "off";
				hash["databasetype"] = "sql server 2000";
			}

			sr.Close();
			
			hash["webServiceUrl"] = "http://" + (string)(hash["ipaddress"]) + "/" + (string)(hash["WebServiceScript"]) + "/";
			hash["graceperiodlengthdays"] = "30";
			hash["freetriallengthdays"] = "30";
			hash["servicestartlengthdays"] = "30";
			hash["logourl"] = "";
			hash["serverroot"] = "http://" + (string)(hash["ipaddress"]) + "/";
			hash["docroot"] = "http://" + (string)(hash["ipaddress"]) + "/temp/";
			hash["webtemplates"] = ".\\templates\\";
			hash["imagedir"] = "http://" + (string)(hash["ipaddress"]) + "/images/";
			hash["templates"] = (string)hash["rootdir"] + "\\templates\\";
			hash["tempdir"] = (string)hash["rootdir"] + "\\temp\\";
			hash["largefiledownload"] = (string)hash["rootdir"] + "\\temp\\";
			hash["resourcedir"] = (string)hash["rootdir"] + "\\resources\\";
			hash["bindir"] = (string)hash["rootdir"] + "\\bin\\";
			hash["passwordexpired"] = "0";
			hash["mailserver"] = "localhost";
			hash["appname"] = "ZallaRel";
			hash["shortappname"] = "ZallaRel";
			hash["password_expiration_offset_months"] = "3";
			hash["debug"] = "off";

			hash["emailfrom"] = "no-reply@vaultservice.example";

			hash["encryptionutils"] = eu;
			GetMssqlData md = new GetMssqlData();
			md.connStr = hash["connstr"].ToString();
			hash["getmssqldata"] = md;
			hash["tablewidth"] = tableWidth.ToString();
			return 1;
		}

		public static int overwriteBinFolder(DataSet uData, Hashtable hash, Hashtable procs, StreamWriter indebug)
		{
			//debug info
			StreamWriter sw = null;

			if (indebug == null)
			{
				string directory = "c:\\temp\\binoverwrite.txt";
				FileInfo info = new FileInfo(directory);
				if (info.Exists && info.Length >= 5000000)
				{
					sw = new StreamWriter(directory, false);
				}
				else
				{
					sw = new StreamWriter(directory, true);
				}

				sw.AutoFlush = true;
			}
			else {
				sw = indebug;
			}
			sw.WriteLine("overwriteBinFolder called");
			sw.WriteLine("killing all processes for user: " + hash["kill_username"].ToString());
			
			GetMssqlData md;
			if (hash["getmssqldata"] != null)
			{
				md = (GetMssqlData)hash["getmssqldata"];
			}
			else
			{
				md = new GetMssqlData();
				md.connStr = hash["connstr"].ToString();
				hash["getmssqldata"] = md;
			}
		
			string q = "";
			Process[] tmpproc = null;
			Process tmp = null;
			

			try
			{
				tmpproc = Process.GetProcessesByName(string.Concat(hash["kill_username"]));
			}
			catch (Exception ex)
			{
				sw.WriteLine("***get proces for " + hash["kill_username"]);
				sw.WriteLine(ex.Message);
			}
			if (tmpproc == null)
			{
				sw.WriteLine("tmpproc is NULL");
			}
			else
			{
				sw.WriteLine("tmpproc is " + tmpproc.ToString());
				sw.WriteLine("tmpproc count is " + tmpproc.Length);
				for (int x = 0; x < tmpproc.Length; x++)
				{
					try
					{
						tmp = tmpproc[x];
						sw.WriteLine("sending quit signal to tmpproc[" + x + "] PID " + tmp.Id + " INFO " + tmp.ToString());
						SpawnProcess.KillProcessById(tmp.Id);
						sw.WriteLine("about to wait for process to exit");
						tmp.WaitForExit();
						sw.WriteLine("process exited");
					}
					catch (Exception ex)
					{
						sw.WriteLine("*** kill tmpproc exception caught");
						sw.WriteLine(ex.ToString());
					}
				}
			}

			q = "UPDATE \"USERS\" SET \"vault_process_id\"=NULL WHERE \"username\"='" + SqlQuote(hash["kill_username"]) + "'";
			md.getMssqlData(q);

			if (indebug == null)
			{
				sw.Close();
			}
			return 1;
		}

		public static int processUserInfo(DataSet uData, Hashtable hash, Hashtable procs)
		{
						//hash is specific to user
			  //procs collection of spr's
			  //uData is mssql login data
			  //debug info
			  if (hash == null) hash = new Hashtable();
			  StreamWriter sw = null;
			  string directory = "c:\\temp\\login.txt";
			  FileInfo info = new FileInfo(directory);
			  if (info.Exists && info.Length >= 5000000)
			  {
				  sw = new StreamWriter(directory, false);
			  }
			  else
			  {
				  sw = new StreamWriter(directory, true);
			  }
  
			  try
			  {

				  sw.AutoFlush = true;
				  sw.WriteLine("LOGIN LOG START");
				  sw.WriteLine("tmp folder is " + Path.GetTempPath());
				  EncryptionUtils eu = new EncryptionUtils();

				  GetMssqlData md;

				  if (hash["getmssqldata"] != null)
				  {
					  md = (GetMssqlData)hash["getmssqldata"];
				  }
				  else
				  {
					  md = new GetMssqlData();
					  md.connStr = hash["connstr"].ToString();
					  hash["getmssqldata"] = md;
				  }

				  try
				  {
					  for (int a = 0; a < uData.Tables[0].Columns.Count; a++)
					  {
						  hash[uData.Tables[0].Columns[a].ColumnName] = uData.Tables[0].Rows[0][a];
					  }
				  }
				  catch (Exception)
				  {
					  sw.Close();
					  return 0;
				  }
		
				  string q = "";
				  sw.WriteLine("checking binoverwrite " + hash["force_binoverwrite"].ToString());

				  bool startNew = false;

				  if (hash["force_binoverwrite"].ToString() == "1" || hash["force_binoverwrite"].ToString() == "2")
				  {
					  startNew = true;
				  }

				  if (procs == null || procs.Count == 0)
				  {
					  sw.WriteLine("#No procs array detected, force bin overwrite code to start new process");
					  startNew = true;
				  }
				  
				  if (startNew)
				  {
					  sw.WriteLine("force_binoverwrite set");

					  Process[] tmpproc = null;
					  Process tmp = null;
					  

					  try
					  {
						  tmpproc = Process.GetProcessesByName(string.Concat(hash["username"]));
					  }
					  catch (Exception ex)
					  {
						  sw.WriteLine("***get proces for " + hash["username"]);
						  sw.WriteLine(ex.Message);
					  }
					  if (tmpproc == null)
					  {
						  sw.WriteLine("tmpproc is NULL");
					  }
					  else
					  {
						  sw.WriteLine("tmpproc is " + tmpproc.ToString());
						  sw.WriteLine("tmpproc count is " + tmpproc.Length);
						  for (int x = 0; x < tmpproc.Length; x++)
						  {
							  try
							  {
								  tmp = tmpproc[x];
								  sw.WriteLine("sending quit signal to tmpproc[" + x + "] PID " + tmp.Id + " INFO " + tmp.ToString());
								  SpawnProcess.KillProcessById(tmp.Id);
								  sw.WriteLine("about to wait for process to exit");
								  tmp.WaitForExit();
								  sw.WriteLine("process exited");
							  }
							  catch (Exception ex)
							  {
								  sw.WriteLine("*** kill tmpproc exception caught");
								  sw.WriteLine(ex.ToString());
							  }
						  }
					  }


					  try
					  {
						  if (System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\bin\\"))
						  {
							  sw.WriteLine("attempting to delete " + hash["userrootdir"] + hash["username"] + "\\bin\\");
							  System.IO.Directory.Delete((string)(hash["userrootdir"]) + hash["username"] + "\\bin\\", true);
						  }
					  }
					  catch (Exception ex)
					  {
						  sw.WriteLine("***delete bin folder exception caught");
						  sw.WriteLine(ex.Message);
					  }

					  if (hash["force_binoverwrite"].ToString() == "2")
					  {
						 hash["force_binoverwrite"] = "0";
						  q = "UPDATE \"USERS\" SET \"force_binoverwrite\"='0' WHERE \"username\"='" + SqlQuote(hash["username"]) + "'";
						  md.getMssqlData(q);
					  }
				  }
				  else
				  {
					  sw.WriteLine("bin overwrite NOT set, leave existing process alone");
				  }

				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"]))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"]);
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\pub\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\pub\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\bin\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\bin\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\cfg\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\cfg\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\thevault3\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\thevault3\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\deposit\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\deposit\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\withdraw\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\withdraw\\");
				  }
				  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\arc\\"))
				  {
					  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\arc\\");
				  }

				  for (int x = 1; x <= 3; x++)
				  {
					  if (!System.IO.Directory.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\arc\\" + x + "\\"))
					  {
						  System.IO.Directory.CreateDirectory((string)(hash["userrootdir"]) + hash["username"] + "\\arc\\" + x + "\\");
					  }
				  }

				 

				  if (!System.IO.Directory.Exists(string.Concat(hash["largefiledownload"])))
				  {
					  System.IO.Directory.CreateDirectory(string.Concat(hash["largefiledownload"]));
				  }

				  if (!System.IO.File.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\bin\\" + hash["username"] + ".exe"))
				  {
					  sw.WriteLine("Copying file over to " + hash["userrootdir"] + hash["username"] + "\\bin\\" + hash["username"] + ".exe");
					  System.IO.File.Copy((string)hash["bindir"] + "\\thevault3cmdline.exe", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\" + hash["username"] + ".exe");
					  System.IO.File.Copy((string)hash["bindir"] + "\\WelvevelDataStore.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\WelvevelDataStore.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\SharpZipLib.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\SharpZipLib.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\ExcryptionUtils.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\ExcryptionUtils.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\CompressionUtils.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\CompressionUtils.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\TheVaultLib.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\TheVaultLib.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\MainLibrary.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\MainLibrary.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\Affirma.ThreeSharp.dll", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\Affirma.ThreeSharp.dll");
					  System.IO.File.Copy((string)hash["bindir"] + "\\thevault3cmdline.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\" + hash["username"] + ".pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\WelvevelDataStore.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\WelvevelDataStore.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\SharpZipLib.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\SharpZipLib.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\ExcryptionUtils.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\ExcryptionUtils.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\CompressionUtils.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\CompressionUtils.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\TheVaultLib.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\TheVaultLib.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\MainLibrary.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\MainLibrary.pdb");
					  System.IO.File.Copy((string)hash["bindir"] + "\\Affirma.ThreeSharp.pdb", (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\\\Affirma.ThreeSharp.pdb");
					  
				  }
				  if (!System.IO.File.Exists((string)(hash["userrootdir"]) + hash["username"] + "\\cfg\\" + hash["username"] + ".dat"))
				  {
					  System.IO.File.Copy((string)hash["resourcedir"] + "\\dpp\\h.dat", (string)(hash["userrootdir"]) + hash["username"] + "\\cfg\\" + hash["username"] + ".dat");
				  }

				  sw.WriteLine("DEBUG 2");

				  q = "";
				  DataSet data = null;
				  bool start = true;

				  hash["uservaultdir"] = (string)hash["userrootdir"] + ((string)hash["username"]) + "\\thevault3\\";
				  hash["userwithdrawdir"] = hash["userrootdir"] + ((string)hash["username"]) + "\\withdraw\\";
				  hash["usersharedir"] = hash["userrootdir"] + ((string)hash["username"]) + "\\share\\";
				  hash["userdepositdir"] = hash["userrootdir"] + ((string)hash["username"]) + "\\deposit\\";
				  hash["userarchivedir"] = (string)hash["userrootdir"] + ((string)hash["username"]) + "\\arc\\";
				  hash["userpubdir"] = (string)hash["userrootdir"] + hash["username"] + "\\pub\\";

				  q = "SELECT ACCOUNT_TYPES.storage_limit FROM USERS INNER JOIN ACCOUNT_TYPES ON USERS.account_type = ACCOUNT_TYPES.type WHERE USERS.zz_row_id = '" + SqlQuote(hash["zz_row_id"]) + "'";

				  data = md.getMssqlData(q);
				  try
				  {
					  if (data.Tables[0].Rows.Count > 0)
					  {
						  hash["account_capacity"] = System.Int64.Parse(data.Tables[0].Rows[0]["storage_limit"].ToString());
					  }
				  }
				  catch (Exception ex)
				  {
					  sw.WriteLine("error querying account storage limit "+ex.Message);
				  }
				  sw.WriteLine("account capacity is " + hash["account_capacity"]);

				  q = "SELECT SUM(DEPOSITED_FILES.file_size) AS total_size FROM DEPOSITED_FILES WHERE DEPOSITED_FILES.user_id = '" + SqlQuote(hash["zz_row_id"]) + "' and active = '1'";

				  data = md.getMssqlData(q);
				  try
				  {
					  if (data.Tables[0].Rows.Count > 0)
					  {
						  hash["storage_size"] = System.Int64.Parse(data.Tables[0].Rows[0]["total_size"].ToString());
					  }
				  }
				  catch (Exception ex)
				  {
					  sw.WriteLine("error querying account storage size " + ex.Message);
				  }



				  q = "SELECT * FROM \"ACCOUNT_TYPES\" WHERE \"type\"='" + SqlQuote(hash["account_type"]) + "'";
				  sw.WriteLine(q);

				  data = md.getMssqlData(q);
				  if (data.Tables.Count > 0)
				  {
					  sw.WriteLine("data.Tables[0].Rows.Count " + data.Tables[0].Rows.Count);
					  if (data.Tables[0].Rows.Count > 0)
					  {
						  int columnstop = data.Tables[0].Columns.Count;
						  for (int i = 0; i < columnstop; i++)
						  {
							  if (!data.Tables[0].Columns[i].ToString().ToLower().Equals("zz_row_id") && !data.Tables[0].Columns[i].ToString().ToLower().Equals("type"))
							  {
								  hash[data.Tables[0].Columns[i].ToString().ToLower()] = data.Tables[0].Rows[0][i].ToString();
								  sw.WriteLine("  adding to hash[" + data.Tables[0].Columns[i].ToString().ToLower() + "] = " + hash[data.Tables[0].Columns[i].ToString().ToLower()]);
							  }
						  }
					  }
				  }
				  sw.WriteLine("hash username is " + hash["username"]);
				  if (hash == null) sw.WriteLine("hash is null");
				  if (procs == null) sw.WriteLine("procs is null");
				  

				  if (hash != null && hash["username"] != null && procs[hash["username"].ToString()] != null)
				  {
					  q = "SELECT \"vault_process_id\" FROM \"USERS\" WHERE \"username\"='" + SqlQuote(hash["username"]) + "' AND NOT \"vault_process_id\" IS NULL AND \"vault_process_id\" <> -1";
					  data = md.getMssqlData(q);
					  try
					  {
						  if (data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0)
						  {
							  Process[] tmpproc = null;
							  //check for running process
							  try
							  {
								  tmpproc = Process.GetProcessesByName(string.Concat(hash["username"]));
							  }
							  catch
							  {
								  start = true;
							  }
							  if (tmpproc == null)
							  {
								  start = true;
							  }

							  if (tmpproc.Length > 0)
							  {
								  start = false;
								  sw.WriteLine("running vault process found, clear startNew");
							  }



						  }

					  }
					  catch (Exception) { }

				  }

				  sw.WriteLine("startNew value " + start);

				  if (start)
				  {

					  SpawnProcessResult spr = null;

					  sw.WriteLine("running program: " + hash["userrootdir"] + hash["username"] + "\\bin\\" + hash["username"] + ".exe",
						  "\"admin\" \"debug\"",
						  (string)(hash["userrootdir"]) + hash["username"]);
					  spr = SpawnProcess.runProgram2(
						  (string)(hash["userrootdir"]) + hash["username"] + "\\bin\\" + hash["username"] + ".exe",
						  "\"admin\" \"debug\"",
						  (string)(hash["userrootdir"]) + hash["username"],
						  false);
					  spr.name = "thevault3";

					  sw.WriteLine("startNew true spr " + spr.info);

					  SpawnProcess.SendProcessCmdById(spr.pid, "SetMssqlConn \"" + hash["connstr"] + "\"\r\n", spr);

					  SpawnProcess.SendProcessCmdById(spr.pid, "SetUserId \"" + hash["zz_row_id"] + "\"\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "erroremail \"" + hash["erroremail"] + "\"\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "erroremailfrom \"" + hash["emailfrom"] + "\"\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "erroremailserver \"" + hash["mailserver"] + "\"\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "impersonate \"" + hash["impusername"] + "\" \"" + hash["impdomain"] + "\" \"" + hash["imppassword"] + "\"\r\n", spr);

					  string setting;

					  setting = hash["storagemode"].ToString();
					  setting = eu.ByteArrayToStr(eu.b.decode(eu.StrToByteArray(HttpUtility.UrlDecode(setting)))).Trim();
					  setting = hash["accesskeyid"].ToString();
					  setting = eu.ByteArrayToStr(eu.b.decode(eu.StrToByteArray(HttpUtility.UrlDecode(setting)))).Trim();
					  SpawnProcess.SendProcessCmdById(spr.pid, "amazonkey \"" + setting + "\"\r\n", spr);
					  setting = hash["accessprivatekeyid"].ToString();
					  setting = eu.ByteArrayToStr(eu.b.decode(eu.StrToByteArray(HttpUtility.UrlDecode(setting)))).Trim();
					  SpawnProcess.SendProcessCmdById(spr.pid, "amazonprivatekey \"" + setting + "\"\r\n", spr);
					  setting = hash["bucket"].ToString();
					  SpawnProcess.SendProcessCmdById(spr.pid, "amazonbucket \"" + setting + "\"\r\n", spr);

					  SpawnProcess.SendProcessCmdById(spr.pid, "prepareBaseDirs \"" + hash["userrootdir"] + hash["username"] + "\"\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "loadProfile \"" + hash["userrootdir"] + hash["username"] + "\\cfg\\" + hash["username"] + ".dat\"\r\n", spr);

					  setting = eu.DecodeUrlEncodedStringB(hash["storagemode"].ToString());
					  setting = setting.ToLower().Trim();
					  sw.WriteLine("PASSING STORAGE MODE " + setting + " TO VAULT3CMDLINE PROCESS " + spr.pid);
					  if (setting == "local")
					  {
						  SpawnProcess.SendProcessCmdById(spr.pid, "amazons3 off\r\n", spr);
					  }
					  else if (setting == "amazon")
					  {
						  SpawnProcess.SendProcessCmdById(spr.pid, "amazons3 on\r\n", spr);
					  }

					  SpawnProcess.SendProcessCmdById(spr.pid, "startScan\r\n", spr);
					  SpawnProcess.SendProcessCmdById(spr.pid, "threaded on\r\n", spr);

					  procs[hash["username"].ToString()] = spr;
					  q = "UPDATE \"USERS\" SET \"vault_process_id\"=" + spr.pid + ", \"last_login_date\"='"+DateTime.Now.ToString()+"' WHERE \"username\"='" + SqlQuote(hash["username"]) + "'";
					  md.getMssqlData(q);

					  hash["spr"] = spr;
				  }

				  sw.WriteLine("  erroremail " + hash["erroremail"]);
				  sw.WriteLine("  impusername " + hash["impusername"]);
				  sw.WriteLine("  imppassword ********");
				  sw.WriteLine("  impdomain " + hash["impdomain"]);
				  sw.WriteLine("  forcehttps " + hash["forcehttps"]);
				  sw.WriteLine("  accesskeyid " + hash["accesskeyid"]);
				  sw.WriteLine("  accessprivatekeyid ********");
				  sw.WriteLine("  bucket " + hash["bucket"]);
				  sw.WriteLine("  storagemode " + hash["storagemode"]);
				  sw.WriteLine("  pipipelineurl " + hash["pipipelineurl"]);
				  sw.WriteLine("  returnurl " + hash["returnurl"]);
				  sw.WriteLine("  relkeystorelocation " + hash["relkeystorelocation"]);
				  sw.WriteLine("  keystorepass ********");
				  sw.WriteLine("  websrvendpoint " + hash["websrvendpoint"]);

				  


				  //check if user required password change
				  //if so set a flag and force them to change the password
				  if (DateTime.Now >= Convert.ToDateTime(hash["password_expiration_date"]))
				  {
					  hash["changepassmsg"] = "** Your password has expired please update it now. **";
					  hash["passwordexpired"] = "1";
				  }
				  hash["logourl"] = "home.aspx";

				  sw.WriteLine("mainlib debug");
				  sw.Close();
			  }
			  catch (Exception ex)
			  {
				  sw.WriteLine("EXC:"+ex.ToString());
				  try
				  {
					  sw.Close();
				  }
				  catch { }
			  }
			  return 1;
		}
	}
}
