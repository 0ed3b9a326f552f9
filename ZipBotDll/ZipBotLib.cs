/*
 * Packs files and folders into zip archives and unpacks zip archives into new folders, both
 * created under replaceDir (the user's desktop unless changed), using SharpZipLib streams. For
 * non-empty input, Compress and DeCompress first count the work and raise their start event with
 * that total. They then raise an increment event per file written and finish with an end event
 * carrying 1, 0 or -1, the same code they return. Cancellation works through the shared compStop
 * and dcompStop flags, which the cancel delegates set and the loops poll. Separately, CheckTrial
 * and CheckTrialTrim read a licence value and a remaining-use counter from the current user's
 * registry to set trial and trialover, and CheckRegistry registers the executable beside this
 * assembly as the per-user .zip handler.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using EncryptionUtils;
using Microsoft.Win32;
using System.Reflection;

namespace ZipBotDll
{
    /// <summary>
    /// One instance keeps a single set of progress counters and stop flags per operation, so two
    /// compressions run on the same instance would share compMax, compPos and compStop.
    /// </summary>
    public class ZipBotLib
    {
        /// <summary>
        /// Progress event signatures: the start event carries the total item count, the increment
        /// event the running count and item name, and the end event an int result of 1 for success,
        /// 0 for cancel or nothing to do, and -1 for error.
        /// </summary>
        public delegate void ActionMaxEventHandler(object sender, ActionMaxEventArgs e);
        public delegate void ActionIncrementEventHandler(object sender, ActionIncrementEventArgs e);
        public delegate void ActionEndEventHandler(object sender, int e);
        /// <summary>
        /// Parameterless delegate used for the two cancel hooks; invoking one only sets a stop
        /// flag, and the running operation acts on it at its next check.
        /// </summary>
        public delegate void CancelEventHandler();
        public delegate void DebugWrite(String s);
        public delegate void TrialOver();

        /// <summary>
        /// Compression progress events; none has to be attached, and every raise is guarded by a
        /// null test.
        /// </summary>
        public event ActionMaxEventHandler OnCompStart = null;
        public event ActionIncrementEventHandler OnCompIncrement = null;
        public event ActionEndEventHandler OnCompEnd = null;
        /// <summary>
        /// Bound in the constructor to OnCompCancel; a caller invokes it to ask Compress to stop.
        /// </summary>
        public CancelEventHandler delOnCompCancel;
        /// <summary>
        /// Shorthand that always shows a message box as well as logging.
        /// </summary>
        public void wr(string s) { wr(s, true); }
        public event ActionMaxEventHandler OnDcompStart = null;
        public event ActionIncrementEventHandler OnDcompIncrement = null;
        public event ActionEndEventHandler OnDcompEnd = null;
        /// <summary>
        /// Receives every message passed to wr, after the console write and the optional popup.
        /// </summary>
        public event DebugWrite OnDebugWrite = null;

        /// <summary>
        /// Totals computed at the start of Compress or DeCompress and sent in the start event; each
        /// run resets its own total and position to 0 before counting.
        /// </summary>
        public int compMax = 0;
        public int dcompMax = 0;
        /// <summary>
        /// Number of files written so far in the current run, increased once per file just before
        /// its increment event.
        /// </summary>
        public int compPos = 0;
        public int dcompPos = 0;
        /// <summary>
        /// Stop flags polled by the loops; each operation clears its own flag on entry, so a cancel
        /// requested before the call starts is discarded.
        /// </summary>
        public bool compStop = false;
        public bool dcompStop = false;
        /// <summary>
        /// Folder under which new archives and extraction folders are created; starts as the
        /// current user's desktop path.
        /// </summary>
        public string replaceDir = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        public CancelEventHandler delOnDcompCancel;
        /// <summary>
        /// Key names used under HKEY_CURRENT_USER\SOFTWARE by the trial checks and for the SKEY
        /// lookup.
        /// </summary>
        public static string Manufacturer = "WELVEVEL";
        public static string ProductName = "ZipBot";
        /// <summary>
        /// Set by the trial checks: trial becomes false only when the stored licence value decrypts
        /// to the expected bytes, and trialover becomes true only when the stored use count is 0.
        /// </summary>
        public bool trial = false;
        public bool trialover = true;
        /// <summary>
        /// Raised only when the licence value matches, that is when trial is set to false, and not
        /// when trialover becomes true.
        /// </summary>
        public event TrialOver OnTrialOver = null;
        private PurchaseDialog purchase = null;
        /// <summary>
        /// Expected licence bytes, rebuilt on each check at the length of the decrypted value.
        /// </summary>
        private byte[] testCase = null;

        /// <summary>
        /// Remaining uses as last read or written by a trial check; MAXUSES is the count stored
        /// when no counter exists yet.
        /// </summary>
        public int uses = 0;
        private int MAXUSES = 50;
        /// <summary>
        /// Optional archive base name; when empty or null, Compress names the archive after its
        /// first input.
        /// </summary>
        public string CompressZipName = "";

        /// <summary>
        /// Binds the two cancel delegates to the methods that set the stop flags, so a caller can
        /// hold a delegate instead of touching the flag fields.
        /// </summary>
        public ZipBotLib()
        {
            this.delOnCompCancel = new CancelEventHandler(this.OnCompCancel);
            this.delOnDcompCancel = new CancelEventHandler(this.OnDcompCancel);
                    
        }

        /// <summary>
        /// Sends a message to the console, optionally to a message box, then to the OnDebugWrite
        /// handler; each step has its own empty catch, so a failure in one never stops the others
        /// or reaches the caller.
        /// </summary>
        public void wr(string s, bool showPopup)
        {
            try
            {
                Console.WriteLine(s);
            }
            catch { }

            try
            {
                if ( showPopup )
                    MessageBox.Show(s);
            } catch { }
            try
            {
                if (OnDebugWrite != null)
                    OnDebugWrite(s);
            }
            catch { }

            

        }

        /// <summary>
        /// Maps each character to one byte by its code, so the result has exactly str.Length bytes;
        /// Convert.ToByte throws OverflowException for any character above 255, so only text in the
        /// 0–255 range converts.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            byte[] b = new byte[str.Length];
            char[] c = str.ToCharArray();

            for (int i = 0; i < b.Length; i++)
            {
                // The new array starts zeroed, so each element ends up holding just the
                // character's code; for example "AB" gives 65, 66.
                b[i] = b[i] += System.Convert.ToByte(c[i]);
            }

            return b;

        }

        /// <summary>
        /// Inverse of StrToByteArray: each byte becomes the character with the same code, so bytes
        /// 65, 66 give "AB", and a round trip through both methods returns the input for text in
        /// the 0–255 range.
        /// </summary>
        public static string ByteArrayToStr(byte[] b)
        {
            string str = "";
            for (int i = 0; i < b.Length; i++)
            {
                str += System.Convert.ToChar(b[i]);
            }
            return str;
        }


        /// <summary>
        /// Turns base64 text back into a UTF-8 string; the char array is sized by GetCharCount, so
        /// it holds exactly the decoded characters.
        /// </summary>
        public string base64Decode(string data)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                byte[] todecode_byte = Convert.FromBase64String(data);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0,todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0,todecode_byte.Length, decoded_char, 0);
                string result = new String(decoded_char);
                return result;
            }
            catch (Exception e)
            {
                // Any failure, including invalid base64 or null input, surfaces as a plain
                // Exception whose message is this prefix joined directly to the inner message; the
                // inner exception object is not kept.
                throw new Exception("Error in base64Decode" + e.Message);
            }
        } 

        /// <summary>
        /// Encodes a string
        /// </summary>
        /// <returns>The encoded string</returns>
        public string base64Encode(string data)
        {
            try
            {
                byte[] encData_byte = new byte[data.Length];
                // The string's UTF-8 bytes are base64-encoded, so "50" becomes "NTA="; the trial
                // counter is stored in this form.
                encData_byte = System.Text.Encoding.UTF8.GetBytes(data);
                string encodedData = Convert.ToBase64String(encData_byte);
                return encodedData;
            }
            catch (Exception e)
            {
                // Same wrapping as base64Decode; a null input fails at data.Length and is reported
                // through this message.
                throw new Exception("Error in base64Encode" + e.Message);
            }
        }    
        
        /// <summary>
        /// Reads the licence and the trial counter without spending a use: same steps as
        /// CheckTrial, except the stored count is copied into uses unchanged and is only written
        /// when the counter is first created.
        /// </summary>
        public void CheckTrialTrim()
        {
            RegistryKey baseKey = null;
            Object v = null;
            
            try
            {
                //search for the serialized key
                baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName, true);
                // OpenSubKey returns null for a missing key, so a missing product key is treated
                // the same as a missing SKEY value.
                v = baseKey == null ? null : baseKey.GetValue("SKEY");
                if (v == null)
                {
                    trial = true;


                    // With no product-level SKEY the manufacturer key is checked next, and only
                    // when that also lacks SKEY are the manufacturer and product keys created;
                    // CreateSubKey just opens a key that already exists.
                    baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer, true);
                    v = baseKey == null ? null : baseKey.GetValue("SKEY");

                    if (v == null)
                    {
                        //folder doesn't exist, create it.
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                        baseKey.CreateSubKey(Manufacturer, RegistryKeyPermissionCheck.ReadWriteSubTree);

                        //don't bother checking if this exists.. folder was empty, so our folder doesn't exist.  create it
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer, true);
                        baseKey.CreateSubKey(ProductName, RegistryKeyPermissionCheck.ReadWriteSubTree);        
                    }

                }
                else
                {
                    // A blank SKEY counts as trial. Otherwise the value is base64-decoded, its
                    // characters turned into bytes, decrypted, and the result turned back into a
                    // string for comparison.
                    if (v.ToString().Trim() != "")
                    {
                        String sk = v.ToString();
                        sk = base64Decode(sk);
                        // A value not encrypted with these same settings decodes to other bytes or
                        // throws, and either way trial ends up true.
                        EncryptionRoutine e = new RijndaelEnhanced("PASSPHRASE_PLACEHOLDER", "INIT_VECTOR_1234", RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, RijndaelEnhanced.MAX_ALLOWED_SALT_LEN, 64);
                        byte[] b = e.decode(ZipBotLib.StrToByteArray(sk));

                        string str = ZipBotLib.ByteArrayToStr(b);

                        // The expected value has the decrypted length, with the bytes of c in
                        // front and zeros after. With a 3-byte result, a match needs exactly c's
                        // byte followed by two zero bytes; an empty result makes testCase[0]
                        // throw, which the catch turns into trial mode.
                        testCase = new byte[b.Length];




                        string c = "V";
                        char[] cA = c.ToCharArray();
                        for (int i = 0; i < cA.Length; i++)
                        {
                            testCase[i] += System.Convert.ToByte(cA[i]);
                        }

                        string strTest = ZipBotLib.ByteArrayToStr(testCase);
                        // A match switches trial mode off and raises OnTrialOver; trialover and
                        // uses are left as they were.
                        if (strTest == str)
                        {
                            trial = false;
                            if (OnTrialOver != null)
                                OnTrialOver();
                        }
                        else
                        {
                            trial = true;
                        }
                    }
                    else
                    { trial = true; }
                }

                // Reached on no SKEY, a blank SKEY, or a mismatch. The counter lives in the
                // default value of the Trial_State subkey as base64 text.
                if (trial == true)
                {
                    //continually reestablish the key
                    baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName + "\\Trial_State", true);
                    if (baseKey == null)//check to see if the subkey exists
                    {
                        // First run: the counter is created at MAXUSES, so uses becomes 50 and use
                        // is allowed.
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName, true);
                        baseKey = baseKey.CreateSubKey("Trial_State", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        baseKey.SetValue("", base64Encode(MAXUSES + ""));
                        uses = MAXUSES;
                        trialover = false;
                    }
                    else
                    {
                        //read the stored use count
                        Object uss = baseKey.GetValue("");
                        // The cast expects a string value; a missing default value gives null,
                        // which base64Decode rejects, so the catch below handles that case.
                        uss = base64Decode((string)uss);
                        if (uss == null)
                        {
                            uses = MAXUSES;
                            trialover = false;
                        }
                        else
                        {
                            // The text is parsed as a double with the current culture and rounded
                            // to int, so "50" gives 50 and "2.6" gives 3; a count of 0 ends the
                            // trial, and any other value allows use.
                            double usD = Convert.ToDouble(uss);
                            int us = Convert.ToInt32(usD);
                            if (us == 0)
                            {
                                trialover = true;
                                uses = 0;
                            }
                            else
                            {
                                trialover = false;
                                // Unlike CheckTrial, the count is not decremented or written back
                                // here.
                                uses = (us);
                            }
                        }
                    }
                }


            }
            catch (Exception exc)
            {
                // Any failure, such as an SKEY that does not decode, leaves the tool in trial
                // mode with trialover false. Errors never lock the user out.
                wr(exc.Message);
                wr(exc.StackTrace);
                trialover = false;
                trial = true;
            }

        }

        /// <summary>
        /// Same licence lookup as CheckTrialTrim, but each call that lands in trial mode with an
        /// existing counter also spends one use by decrementing the stored count and writing it
        /// back.
        /// </summary>
        public void CheckTrial()
        {
            RegistryKey baseKey = null;
            Object v = null;
            
            try
            {
                //search for the serialized key
                baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName, true);
                v = baseKey == null ? null : baseKey.GetValue("SKEY");
                if (v == null)
                {
                    trial = true;


                    baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer, true);
                    v = baseKey == null ? null : baseKey.GetValue("SKEY");

                    if (v == null)
                    {
                        //folder doesn't exist, create it.
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                        baseKey.CreateSubKey(Manufacturer, RegistryKeyPermissionCheck.ReadWriteSubTree);

                        //don't bother checking if this exists.. folder was empty, so our folder doesn't exist.  create it
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer, true);
                        baseKey.CreateSubKey(ProductName, RegistryKeyPermissionCheck.ReadWriteSubTree);        
                    }

                }
                else
                {
                    // A blank SKEY is treated like an absent one.
                    if (v.ToString().Trim() != "")
                    {
                        String sk = v.ToString();
                        sk = base64Decode(sk);
                        EncryptionRoutine e = new RijndaelEnhanced("PASSPHRASE_PLACEHOLDER", "INIT_VECTOR_1234", RijndaelEnhanced.MIN_ALLOWED_SALT_LEN, RijndaelEnhanced.MAX_ALLOWED_SALT_LEN, 64);
                        byte[] b = e.decode(ZipBotLib.StrToByteArray(sk));

                        string str = ZipBotLib.ByteArrayToStr(b);
                        testCase = new byte[b.Length];




                        string c = "V";
                        char[] cA = c.ToCharArray();
                        for (int i = 0; i < cA.Length; i++)
                        {
                            testCase[i] += System.Convert.ToByte(cA[i]);
                        }

                        string strTest = ZipBotLib.ByteArrayToStr(testCase);
                        // Same comparison as in CheckTrialTrim; a match raises OnTrialOver and
                        // skips the use counter entirely.
                        if (strTest == str)
                        {
                            trial = false;
                            if (OnTrialOver != null)
                                OnTrialOver();
                        }
                        else
                        {
                            trial = true;
                        }
                    }
                    else
                    { trial = true; }
                }

                if (trial == true)
                {
                    //continually reestablish the key
                    baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName + "\\Trial_State", true);
                    if (baseKey == null)//check to see if the subkey exists
                    {
                        baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + Manufacturer + "\\" + ProductName, true);
                        baseKey = baseKey.CreateSubKey("Trial_State", RegistryKeyPermissionCheck.ReadWriteSubTree);
                        // Creating the counter does not spend a use, so the first call leaves 50
                        // stored and uses at 50.
                        baseKey.SetValue("", base64Encode(MAXUSES + ""));
                        uses = MAXUSES;
                        trialover = false;
                    }
                    else
                    {
                        //read the stored use count
                        Object uss = baseKey.GetValue("");
                        uss = base64Decode((string)uss);
                        if (uss == null)
                        {
                            uses = MAXUSES;
                            trialover = false;
                        }
                        else
                        {
                            // Worked case: a stored 50 becomes 49 in uses and in the registry. A
                            // stored 1 becomes 0 but still allows this use, and only the next
                            // call, reading 0, sets trialover.
                            double usD = Convert.ToDouble(uss);
                            int us = Convert.ToInt32(usD);
                            if (us == 0)
                            {
                                trialover = true;
                                uses = 0;
                            }
                            else
                            {
                                trialover = false;
                                uses = (us - 1);
                            }
                            // The count is written back on every call that reads it, including
                            // when it is already 0, where it stays 0.
                            baseKey.SetValue("", base64Encode("" + uses));
                        }
                    }
                }


            }
            catch (Exception exc)
            {
                wr(exc.Message);
                wr(exc.StackTrace);
                // Errors leave trial on but not over, as in CheckTrialTrim.
                trialover = false;
                trial = true;
            }
        }



        /// <summary>
        /// Target of delOnCompCancel; it only sets the flag, and Compress stops at its next check,
        /// deleting the partial archive only when OnCompEnd has a handler.
        /// </summary>
        public void OnCompCancel()
        {
            compStop = true;
        }

        /// <summary>
        /// Target of delOnDcompCancel; DeCompress polls the flag between entries, so a file already
        /// being written is finished first.
        /// </summary>
        public void OnDcompCancel()
        {
            dcompStop = true;
        }


        //returns 1 if it built properly, 0 if the user cancelled it, and -1 if it failed because of an error
        public int Compress(String[] compressFiles)
        {
            // Builds one archive from all inputs. Folders are added with every nested file plus a
            // directory entry for each nested folder; other paths are added as one file each.
            // Entry names are paths relative to the parent folder of the first input, with forward
            // slashes.
            wr("starting compression", false);
            FileInfo file = null;
            string fileName = "";
            string dirLocation = "";
            string extension = "";
            int fileCount = 0;
            string pre = "";
            int index = 0;
            string[] dirList = null;
            string[] list = null;
            byte[] buffer;
            // Counters and the stop flag are reset for this run, so a stop requested before this
            // point is discarded.
            compMax = 0;
            compPos = 0;
            compStop = false;
            ZipOutputStream s = null;
            FileStream fs = null;
            string tmpName = "";

            // An empty array goes straight to the result 0; a null array throws at Length before
            // any event is raised.
            if (compressFiles.Length > 0)
            {

                file = new FileInfo(compressFiles[0]);
                try
                {
                    fileCount = compressFiles.Length;
                    //setup folder names, if needed
                    if (CompressZipName != "" && CompressZipName != null)
                    {
                        // An explicit name wins; otherwise the first input decides, a folder by
                        // its own name and a file by its name without extension, so
                        // C:\docs\report.txt gives report.
                        fileName = replaceDir + "\\" + CompressZipName;
                    }
                    else
                    {
                        if (Directory.Exists(compressFiles[0]))
                        {
                            fileName = replaceDir + "\\" + file.Name;
                        }
                        else
                        {
                            extension = file.Extension;
                            if (extension == null)
                            {
                                extension = "";
                            }
                            fileName = replaceDir + "\\" + file.Name.Substring(0, file.Name.Length - extension.Length);
                        }
                    }
                    //determines the filename to use
                    pre = "";
                    // Index starts at 1 and the first collision jumps to 2, giving report.zip,
                    // then report (2).zip, report (3).zip, stopping at the first unused name.
                    index = 1;
                    while (File.Exists(fileName + pre + ".zip"))
                    {
                        index++;
                        pre = " (" + index.ToString() + ")";
                    }
                    fileName = fileName + pre + ".zip";

                    //starts the output stream for the archive
                    s = new ZipOutputStream(File.Create(fileName));

                    //determines the folder locations to use for compression
                    dirLocation = Directory.GetParent(compressFiles[0]).FullName;

                    //Gets Folders and Subfolders
                    dirList = null;

                    //Determine a total file count
                    for (int fC = fileCount - 1; fC >= 0; fC--)
                    {
                        // This pass runs before any file data. It totals compMax (every nested
                        // file for a folder, 1 for any other path) and writes a directory entry
                        // for each folder and subfolder, so all folder entries come before the
                        // file entries.
                        if (Directory.Exists(compressFiles[fC]))
                        {
                            dirList = Directory.GetDirectories(compressFiles[fC], "*.*", SearchOption.AllDirectories);
                            compMax += Directory.GetFiles(compressFiles[fC], "*.*", SearchOption.AllDirectories).Length;
                            // Stripping the parent prefix gives the relative name: with
                            // dirLocation C:\docs, C:\docs\pics becomes pics\ and then pics/,
                            // where the trailing slash marks a directory entry.
                            tmpName = compressFiles[fC].Replace(dirLocation + Path.DirectorySeparatorChar, null) + "\\";
                            tmpName = tmpName.Replace("\\", "/");
                            //add the directory to the archive
                            ZipEntry entry = new ZipEntry(tmpName);
                            entry.DateTime = DateTime.Now;
                            s.PutNextEntry(entry);

                            //process the subdirectories
                            for (int i = dirList.Length - 1; i >= 0; i--)
                            {
                                tmpName = dirList[i].Replace(dirLocation + Path.DirectorySeparatorChar, null) + "\\";
                                tmpName = tmpName.Replace("\\", "/");
                                //add the subdirectory to the archive
                                entry = new ZipEntry(tmpName);
                                entry.DateTime = DateTime.Now;
                                s.PutNextEntry(entry);
                            }

                        }
                        else
                        {
                            compMax++;
                        }

                    }

                    //push out the triggers for the progress event
                    if (this.OnCompStart != null)
                    {
                        // Raised once, with the total from the pass above, before any file is
                        // written.
                        ActionMaxEventArgs e = new ActionMaxEventArgs(compMax);
                        this.OnCompStart(this, e);
                    }



                    // Second pass, inputs in the given order: each is expanded to its nested
                    // files, and each file is copied into a new entry in 4096-byte chunks.
                    for (int j = 0; j < fileCount; j++)
                    {

                        //check for on cancel
                        if (compStop == true)
                        {
                            // Cancel is checked before each input, after every chunk and after
                            // each file; each exit finishes and closes the zip stream, then
                            // deletes the archive and reports 0 only when OnCompEnd has a handler,
                            // and returns 0.
                            s.Finish();
                            s.Close();
                            if (OnCompEnd != null)
                            {
                                try
                                {
                                    File.Delete(fileName);
                                }
                                catch { }
                                OnCompEnd(this, 0);
                            }

                            return 0;
                        }


                        list = null;
                        if (Directory.Exists(compressFiles[j]))
                        {
                            list = Directory.GetFiles(compressFiles[j], "*.*", SearchOption.AllDirectories);
                        }
                        else
                        {
                            list = new string[] { compressFiles[j] };
                        }

                        // Level 9 is SharpZipLib's highest compression setting and applies to the
                        // entries that follow.
                        s.SetLevel(9);

                        buffer = new byte[4096];

                        //add these items to the archive
                        foreach (string item in list)
                        {
                            // Same relative naming as the directory entries, so C:\docs\pics\a.png
                            // is stored as pics/a.png.
                            string currentItem = item.Replace(dirLocation + Path.DirectorySeparatorChar, null);





                            currentItem = currentItem.Replace("\\", "/");
                            ZipEntry entry = new ZipEntry(currentItem);
                            entry.DateTime = DateTime.Now;

                            s.PutNextEntry(entry);

                            fs = File.OpenRead(item);

                            int sourceBytes;
                            do
                            {
                                // Read returns 0 at end of file; the zero-length Write that
                                // follows writes nothing, and the loop condition then ends the
                                // copy.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                                //check for on cancel
                                if (compStop == true)
                                {
                                    fs.Close();
                                    s.Finish();
                                    s.Close();
                                    if (OnCompEnd != null)
                                    {
                                        try
                                        {
                                            File.Delete(fileName);
                                        }
                                        catch { }
                                        OnCompEnd(this, 0);
                                    }

                                    return 0;
                                }


                            } while (sourceBytes > 0);
                            try
                            {
                                fs.Close();
                            }
                            catch { }


                            //check for on cancel
                            if (compStop == true)
                            {
                                s.Finish();
                                s.Close();
                                if (OnCompEnd != null)
                                {
                                    try
                                    {
                                        File.Delete(fileName);
                                    }
                                    catch { }
                                    OnCompEnd(this, 0);
                                }

                                return 0;
                            }

                            // compPos counts files only, matching how compMax was totalled, so it
                            // reaches compMax after the last file when the inputs do not change
                            // between the two passes.
                            compPos++;



                            if (this.OnCompIncrement != null)
                            {
                                // The event carries only the file's own name, not its path inside
                                // the archive.
                                FileInfo f = new FileInfo(item);
                                ActionIncrementEventArgs e = new ActionIncrementEventArgs(compPos, f.Name);
                                this.OnCompIncrement(this, e);
                            }
                        }
                    }
                    // Finish writes the zip central directory that readers need to list the
                    // entries; Close then releases the archive file.
                    s.Finish();
                    s.Close();
                }
                catch (Exception e)
                {
                    // Either stream may still be null here, depending on where the failure
                    // happened; each close is wrapped so cleanup continues.
                    try
                    {
                        s.Close();
                    }
                    catch { }
                    try
                    {
                        fs.Close();
                    }
                    catch { }

                    // Reported through wr with a popup, so the user sees the message even when no
                    // handler is attached.
                    wr("Exception during processing " + e.Message + "\n" + e.StackTrace);

                    if (OnCompEnd != null)
                    {
                        try
                        {
                            File.Delete(fileName); //lastly, erase the archive, because it might be incomplete
                        }
                        catch { }
                        OnCompEnd(this, -1);
                    }
                    return -1;
                }

                // Success is reported only after the archive has been finished and closed.
                if (this.OnCompEnd != null)
                {
                    OnCompEnd(this, 1);
                }

                return 1;
            }
            else
            {
                // With no inputs, fileName is still empty, so the delete calls fail and are
                // swallowed; the result is 0, the same code as a cancel.
                if (OnCompEnd != null)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch { }
                    OnCompEnd(this, 0);
                }

                try
                {
                    File.Delete(fileName);
                }
                catch { }
                return 0;
            }
        }

        /// <summary>
        /// Registers, for the current user only, the executable beside this assembly as the .zip
        /// handler. The .zip key points at a class key whose open command runs the executable with
        /// the chosen file as a quoted argument and whose icon is the executable's first icon.
        /// Nothing here is caught, so any registry failure reaches the caller.
        /// </summary>
        public void CheckRegistry()
        {
            RegistryKey baseKey = null;
            // The path is built from this assembly's folder, so the executable must sit beside the
            // DLL.
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZipBot.exe");
            
            baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes", true);
            baseKey.CreateSubKey("ZipBot_File", RegistryKeyPermissionCheck.ReadWriteSubTree);
            
            // An existing .zip key is kept and its default value is changed only when it differs;
            // a missing one is created and pointed at the class key.
            baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.zip", true);

            
            if (baseKey == null)
            {
                baseKey = Registry.CurrentUser.OpenSubKey("Software", true);
                baseKey.CreateSubKey("Classes", RegistryKeyPermissionCheck.ReadWriteSubTree);

                baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes", true);
                baseKey.CreateSubKey(".zip", RegistryKeyPermissionCheck.ReadWriteSubTree);

                baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\.zip", true);
                baseKey.SetValue("", "ZipBot_File");
            }else{
                string val = "";
                Object oa = baseKey.GetValue("");
                if (oa != null)
                {
                    val = oa.ToString();
                }
                if (val != "ZipBot_File")
                {
                    baseKey.SetValue("", "ZipBot_File");
                }
            }
            
            
            
            baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\", true);
            baseKey.CreateSubKey("ZipBot_File", RegistryKeyPermissionCheck.ReadWriteSubTree);

            baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\ZipBot_File", true);
            baseKey.SetValue("", "ZipBot Archive");
            baseKey = baseKey.CreateSubKey("shell", RegistryKeyPermissionCheck.ReadWriteSubTree);
            baseKey.SetValue("", "open");
            baseKey = baseKey.CreateSubKey("open", RegistryKeyPermissionCheck.ReadWriteSubTree);
            baseKey.SetValue("", "&Open");
            baseKey = baseKey.CreateSubKey("command", RegistryKeyPermissionCheck.ReadWriteSubTree);

            // Quoting both the path and %1 keeps paths with spaces intact; the shell substitutes
            // the chosen file for %1.
            baseKey.SetValue("", "\"" + assemblyPath + "\" \"%1\"");

            baseKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\ZipBot_File", true);
            baseKey = baseKey.CreateSubKey("DefaultIcon", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The ",0" suffix selects the first icon resource in the executable.
            baseKey.SetValue("", assemblyPath + ",0");

        }

        /// <summary>
        /// Containment test that keeps extracted entries inside the output folder. Both paths are
        /// made absolute, which resolves .. segments, and the root gets exactly one trailing
        /// separator so C:\out2 does not pass for C:\out. Example: folder C:\D\a with candidate
        /// C:\D\a\..\b\x.txt resolves to C:\D\b\x.txt, which does not start with C:\D\a\, so the
        /// result is false.
        /// </summary>
        private static bool IsWithinFolder(string folder, string candidate)
        {
            string root = Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate.Replace('\\', Path.DirectorySeparatorChar));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <returns>returns 1 on success, 0 if cancelled, and -1 on error</returns>
        public int DeCompress(String[] decompressFiles)
        {


            // Extracts each .zip input into its own new folder under replaceDir, skipping folder
            // inputs and files with other extensions. A first pass counts file entries across all
            // archives to give dcompMax, and a second pass writes them out.
            FileInfo file = null;
            string path = "";
            int fileCount = 0;
            string preName = "";
            int index = 0;
            ZipEntry theEntry = null;
            string dirPath = "";
            string filePath = "";
            string newPath = "";
            int size = 2048;
            byte[] data = null;
            dcompMax = 0;
            dcompPos = 0;
            dcompStop = false;
            ZipInputStream s = null;
            FileStream str = null;


            // An empty array reports 0 without touching the file system.
            if (decompressFiles.Length > 0)
            {
                fileCount = decompressFiles.Length;
                //count out some entries
                try
                {
                    for (int i = 0; i < fileCount; i++)
                    {
                        if (!Directory.Exists(decompressFiles[i]))
                        {
                            file = new FileInfo(decompressFiles[i]);
                            if (File.Exists(decompressFiles[i]) && file.Extension.ToLower() == ".zip")
                            {
                                // Each archive is read to its end just to count entries; directory
                                // entries are not counted, since only file entries raise
                                // increments later.
                                s = new ZipInputStream(File.OpenRead(decompressFiles[i]));
                                while ((theEntry = s.GetNextEntry()) != null)
                                {
                                    if (theEntry.IsDirectory == false)
                                    {
                                        dcompMax++;
                                    }
                                }
                            }
                        }
                    }

                    if (OnDcompStart != null)
                    {
                        ActionMaxEventArgs e = new ActionMaxEventArgs(dcompMax);
                        this.OnDcompStart(this, e);
                    }
                    // With nothing to extract, for instance only folders, non-zip files or
                    // archives holding just directory entries, no folder is created and the result
                    // is 0.
                    if (dcompMax != 0)
                    {
                        //do each path
                        for (int j = 0; j < fileCount; j++)
                        {
                            if (!Directory.Exists(decompressFiles[j])) //decompress only files
                            {
                                //check for on cancel
                                if (dcompStop == true)
                                {
                                    if (str != null)
                                    {
                                        try
                                        {
                                            str.Close();
                                        }
                                        catch { }
                                    }
                                    if (s != null)
                                    {
                                        try
                                        {
                                            s.Close();
                                        }
                                        catch { }
                                    }
                                    if (OnDcompEnd != null)
                                    {
                                        OnDcompEnd(this, 0);
                                    }
                                    return 0;
                                }
                                file = new FileInfo(decompressFiles[j]);
                                // A path that is neither an existing folder nor an existing file
                                // fails the whole call with -1, even when earlier archives were
                                // already extracted.
                                if (!File.Exists(decompressFiles[j]))
                                {
                                    if (OnDcompEnd != null)
                                    {
                                        OnDcompEnd(this, -1);
                                    }

                                    return -1;
                                }

                                if (file.Extension.ToLower() != ".zip")
                                {
                                    continue;
                                }

                                preName = "";
                                index = 1;
                                // Removing 4 characters drops the .zip extension checked above;
                                // clashes with existing folders add " (2)", " (3)" and so on, so
                                // photos.zip gives photos, then photos (2).
                                path = replaceDir + "\\" + file.Name.Substring(0, file.Name.Length - 4);
                                while (Directory.Exists(path + preName))
                                {
                                    index++;
                                    preName = " (" + index.ToString() + ")";
                                }
                                path = path + preName;


                                // The output folder is created before any entry is read, so an
                                // archive with no usable entries still leaves an empty folder.
                                Directory.CreateDirectory(path);




                                s = new ZipInputStream(File.OpenRead(decompressFiles[j]));
                                while ((theEntry = s.GetNextEntry()) != null)
                                {
                                    // Each entry name is split into folder and file parts; a
                                    // folder part containing a drive colon is cut back to start at
                                    // its first backslash, so C:\data becomes \data and lands
                                    // under the output folder.
                                    dirPath = Path.GetDirectoryName(theEntry.Name);
                                    if (dirPath.IndexOf(':') != -1)
                                    {
                                        dirPath = dirPath.Substring(dirPath.IndexOf('\\'));
                                    }
                                    filePath = Path.GetFileName(theEntry.Name);
                                    newPath = path + "\\" + dirPath + "\\" + filePath;



                                    dirPath = path + "\\" + dirPath + "\\";
                                    // Entries whose resolved folder or file path falls outside the
                                    // output folder, such as ../x.txt, are skipped without error;
                                    // they were counted in dcompMax but raise no increment, so
                                    // dcompPos can end below the total.
                                    if (!IsWithinFolder(path, dirPath) || !IsWithinFolder(path, newPath))
                                    {
                                        continue;
                                    }
                                    if (!theEntry.IsDirectory)
                                    {
                                        if (!Directory.Exists(dirPath))
                                        {
                                            Directory.CreateDirectory(dirPath);
                                        }
                                        // File.Create overwrites an existing file, so a later
                                        // entry with the same name replaces an earlier one.
                                        str = File.Create(newPath);
                                        size = 2048;
                                        data = new byte[2048];
                                        while (true)
                                        {
                                            // ZipInputStream.Read returns data for the current
                                            // entry only and 0 at its end, so this loop copies
                                            // exactly one entry.
                                            size = s.Read(data, 0, data.Length);
                                            if (size > 0)
                                            {

                                                str.Write(data, 0, size);

                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }


                                        try
                                        {
                                            str.Close();
                                        }
                                        catch { }
                                        //check for on cancel
                                        if (dcompStop == true)
                                        {
                                            try
                                            {
                                                str.Close();
                                            }
                                            catch { }
                                            try
                                            {
                                                s.Close();
                                            }
                                            catch { }
                                            if (OnDcompEnd != null)
                                            {
                                                OnDcompEnd(this, 0);
                                            }
                                            return 0;
                                        }
                                        // The increment comes after the file is closed and carries
                                        // only the entry's file name without its folder.
                                        dcompPos++;
                                        if (OnDcompIncrement != null)
                                        {
                                            FileInfo f = new FileInfo(theEntry.Name);
                                            ActionIncrementEventArgs e = new ActionIncrementEventArgs(dcompPos, f.Name);
                                            this.OnDcompIncrement(this, e);
                                        }

                                    }
                                    else
                                    {
                                        // Directory entries only ensure the folder exists and do
                                        // not count toward progress.
                                        if (!Directory.Exists(dirPath))
                                        {
                                            Directory.CreateDirectory(dirPath);
                                        }
                                    }
                                    //check for on cancel
                                    if (dcompStop == true)
                                    {
                                        try
                                        {
                                            str.Close();
                                        }
                                        catch { }
                                        try
                                        {
                                            s.Close();
                                        }
                                        catch { }
                                        if (OnDcompEnd != null)
                                        {
                                            OnDcompEnd(this, 0);
                                        }
                                        return 0;
                                    }

                                }


                                //check for on cancel
                                if (dcompStop == true)
                                {
                                    // This check after each archive lets a cancel take effect
                                    // before the next input is opened.
                                    try
                                    {
                                        str.Close();
                                    }
                                    catch { }
                                    try
                                    {
                                        s.Close();
                                    }
                                    catch { }
                                    if (OnDcompEnd != null)
                                    {
                                        OnDcompEnd(this, 0);
                                    }
                                    return 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (OnDcompEnd != null)
                        {
                            OnDcompEnd(this, 0);
                        }
                        return 0;
                    }


                    // Reached only when every input was handled without a cancel or an error.
                    if (this.OnDcompEnd != null)
                    {
                        OnDcompEnd(this, 1);
                    }
                    return 1;
                }
                catch (Exception e)
                {

                    try
                    {
                        str.Close();
                    }
                    catch { }
                    try
                    {
                        s.Close();
                    }
                    catch { }
                    // Unlike Compress, the error goes straight to a message box instead of through
                    // wr, so OnDebugWrite does not receive it.
                    MessageBox.Show("Exception during processing " + e.Message + "\n" + e.StackTrace);

                    if (this.OnDcompEnd != null)
                    {
                        OnDcompEnd(this, -1);
                    }
                    return -1;

                }


            }
            else
            {
                // Empty input reports 0, the same code as a cancel.
                if (OnDcompEnd != null)
                {
                    OnDcompEnd(this, 0);
                }
                return 0;
            }



        }
    }
    /// <summary>
    /// Start-event payload: the total number of items the operation expects to process.
    /// </summary>
    public class ActionMaxEventArgs : System.EventArgs
    {
        public int maxValue = 0;

        public ActionMaxEventArgs(int val) { maxValue = val; }
    }
    /// <summary>
    /// Increment-event payload: step is the running count starting at 1, and itemName is the bare
    /// file name of the item just written.
    /// </summary>
    public class ActionIncrementEventArgs : System.EventArgs
    {
        public int step = 0;
        public string itemName = "";
        public ActionIncrementEventArgs(int val, string fileName) { step = val; itemName = fileName; }
    }
}
