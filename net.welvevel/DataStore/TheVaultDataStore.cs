/*
 * Stores a Profile as a sequence of binary records, written either to the datFile path or to a
 * byte array, and binds it to the current machine and user. Each record is an int32 type tag, an
 * int32 count and then that many int32 values, each passed through the encryption routine bb.
 * LoadDataStore walks the records and hands each one to ProcessDatObj, which decodes it into the
 * profile and returns the new byte offset. PerformDataStoreChecks then compares the stored MAC
 * address, volume serial, CPU id, user name and domain with the live values and checks the version
 * constants, setting message on the first failure. ConversionNeeded and ConvertDatFile rewrite a
 * file whose values are 8 bytes wide into 4-byte values.
 */
using System;
using System.Management; //reference System.Management.dll
using System.Text;
using System.Threading; //for sleep
using System.IO;

using net.welvevel.Encryption;


namespace net.welvevel.DataStore
{
	/// <summary>
	/// This is a very simple approach to a registerable data stores.
	/// </summary>
	public class TheVaultDataStore: DataStore
	{
		/// <summary>
		/// Written as the DatVersion record on save; CheckVersion rejects a loaded store whose
		/// decoded value differs.
		/// </summary>
		int datVersion = 1121;
		
		/// <summary>
		/// Written as the SanityCheck record on save; after decoding it must come back unchanged or
		/// CheckVersion fails.
		/// </summary>
		int sanityCheck = 60680;
		
		/// <summary>
		/// Only stored and returned through the get and set methods; nothing else here reads it.
		/// </summary>
		DataStoreState state;
		
		/// <summary>
		/// Encodes every value on save and decodes it on load, so both sides must use the same
		/// routine for the decoded values to match.
		/// </summary>
		SimpleEncryptionRoutine bb=null;
		/// <summary>
		/// Loop counter shared by ProcessDatObj, PerformDataStoreChecks and SaveDataStore; its
		/// value between calls carries no meaning.
		/// </summary>
		int i=0;
		
		/// <summary>
		/// When empty, ReadDataStore, WriteDataStore, ConversionNeeded and ConvertDatFile only set
		/// message and return.
		/// </summary>
		string datFile="";
		
		/// <summary>
		/// Filled through its setters when a store is loaded; on save it supplies the data, use
		/// count, checksum and pin.
		/// </summary>
		Profile profile=null;
		
		/// <summary>
		/// Byte offset reached in the stream being loaded; LoadDataStore stops once it reaches the
		/// length, and ConvertDatFile reuses it for its own offset.
		/// </summary>
		long pos=0;
		
		/// <summary>
		/// Assigned only on failure paths and never cleared, so it can still hold the reason from
		/// an earlier failed call.
		/// </summary>
		string message="";
		
		/// <summary>
		/// When true, ReadDataStore returns true after a successful parse without comparing the
		/// store to this machine.
		/// </summary>
		bool skipDataStoreChecks=false;
		
		public TheVaultDataStore (SimpleEncryptionRoutine BB, string DatFile, Profile P)
		{
			bb = BB;
			
			datFile = DatFile;
            
            profile=P;
		}
		
		/// <summary>
		/// Leaves datFile empty, so with this instance only the byte-array methods SetDataStore and
		/// GetDataStore do real work.
		/// </summary>
		public TheVaultDataStore (SimpleEncryptionRoutine BB, Profile P)
		{
			bb = BB;
			
			datFile = "";
            
            profile=P;
		}
		
		public void SetSkipDataStoreChecks (bool val)
		{
			skipDataStoreChecks = val;
		}
		
		public bool GetDataStoreChecks ()
		{
			return skipDataStoreChecks;
		}
		
		public string GetMessage ()
		{
			return message;
		}
		
		public void SetDataStoreState (DataStoreState State)
		{
			state = State;
		}
		
		public DataStoreState GetDataStoreState ()
		{
			return state;
		}
		
		/// <returns>
		/// The position after the object.
		/// </returns>
		private long ProcessDatObj (int obj, long pos, Stream s)
		{
			// Reads one record whose tag the caller has already consumed, stores it in the
			// profile, and returns pos advanced by the bytes read. For example, a 3-character
			// CpuId record adds 4 + 3*4 = 16. A new BinaryReader is built on each call over the
			// same stream, so reading simply continues from the stream's current position.
			BinaryReader br = new BinaryReader (s);
			
			int len = 0;
			char[] c1;
			string s2;
			
			switch (obj)
			{
				case (int)DatStore.Data: //profile.GetData()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					// Each value needs 4 bytes, so the count may not exceed the remaining bytes
					// divided by 4. With 40 bytes left, at most 10 values are allowed. This also
					// keeps a negative or huge count from sizing the array.
					if (len < 0 || len > (s.Length - s.Position) / 4)
					{
						throw new InvalidDataException ("Profile data length is out of range.");
					}
					
					c1 = new char[len];
					
					for (i = 0; i < len; i++)
					{
						c1[i] = BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0);
						
						pos += 4;
					}
					
					profile.SetData (c1);
					
					break;
					
				// For single-value records the count is read, but exactly one value is consumed.
				// pos therefore stays in step with the stream only when the count is 1, which is
				// what SaveDataStore writes.
				case (int)DatStore.TotalUses: //profile.GetTotalUses()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
                    profile.SetTotalUses (BitConvert.ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				case (int)DatStore.CheckSum: //profile.GetCheckSum()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					profile.SetCheckSum (BitConvert.ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				case (int)DatStore.HdSerial: //profile.GetHdId()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					// Each decoded value yields one character, and the characters are appended in
					// stored order to rebuild the string.
					for (i = 0; i < len; i++)
					{
						s2 += BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0).ToString();
						
						pos += 4;
					}
					
					profile.SetHdId (s2);
					
					break;
					
				case (int)DatStore.CpuId: //profile.GetCpuId()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					for (i = 0; i < len; i++)
					{
						s2 += BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0).ToString();
						
						pos += 4;
					}
					
					profile.SetCpuId (s2);
					
					break;
					
				case (int)DatStore.MacAddress: //profile.GetMacId()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					for (i = 0; i < len; i++)
					{
						s2 += BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0).ToString();
						
						pos += 4;
					}
					
					profile.SetMacId (s2);
					
					break;
					
				case (int)DatStore.SanityCheck: //profile.GetSanityCheck()
			
					// The count is read and discarded without being kept, and one value follows.
					br.ReadInt32 ();
					
					pos += 4;
					
					profile.SetSanityCheck (BitConvert .ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				case (int)DatStore.DatVersion: //profile.GetDatVersion()
			
					br.ReadInt32 ();
					
					pos += 4;
					
					profile.SetDatVersion (BitConvert.ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				// SaveDataStore writes no FileCheck record; this case still decodes one when it is
				// present.
				case (int)DatStore.FileCheck: //profile.GetFileCheck()
			
					br.ReadInt32 ();
					
					pos += 4;
					
					profile.SetFileCheck (BitConvert.ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				case (int)DatStore.Username: //profile.GetUsername()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					for (i = 0; i < len; i++)
					{
						s2 += BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0).ToString();
						
						pos += 4;
					}
					
					profile.SetUsername (s2);
					
					break;
					
				// Tags 18 to 21 are matched as plain numbers. SaveDataStore writes 20 for the pin
				// and 19 for the date stamp with the same literals, so both places must change
				// together.
				case 18: //profile.GetUsbSerialNumber()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					for (i = 0; i < len; i++)
					{
						s2 += BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0).ToString();
						
						pos += 4;
					}
					
					profile.SetUsbSerialNumber (s2);
					
					break;
					
				// The value is the minute-precision stamp from GetDateWritten, which
				// CheckLastModifiedTime later compares.
				case 19: //profile.GetDateWritten()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					profile.SetDateWritten (BitConvert.ToInt32(bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0));
					
					pos += 4;
					
					break;
					
				case 20: //profile.GetPinNbr()
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					s2 = "";
					
					for (i = 0; i < len; i++)
					{
						s2 = s2 + BitConvert.ToChar (bb.Decode (BitConvert.GetBytes (br.ReadInt32 ())), 0);
						
						pos += 4;
					}
					
					profile.SetPinNbr (s2);
					
					break;
					
					
				case 21: //bytes - old
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					// The values are read and thrown away, which moves past the record without
					// touching the profile.
					for (i = 0; i < len; i++)
					{
						br.ReadInt32 ();
						
						pos += 4;
					}
					
					break;
			
				default:
			
					len = br.ReadInt32 ();
					
					pos += 4;
					
					// Unknown tags are skipped by seeking count*4 bytes. This needs a seekable
					// stream, which both the file stream and MemoryStream are.
					s.Seek (4 * len, SeekOrigin.Current);
					
					pos += (4 * len);
					
					break;
			}
			
			return pos;
		}
		
		/// <summary>
		/// Returns true only when the file's first 8 bytes, read as one Int64, are zero. A file
		/// shorter than 8 bytes makes ReadInt64 throw; the readers are then closed and the
		/// exception is rethrown.
		/// </summary>
		public bool ConversionNeeded()
		{
			//long val contains 8 bytes, but a typical int contains 4 bytes
			//this is the way to determine if the dat file has to be reformatted
			//data content instead of integers.
			
			if (datFile.Equals ("") == true)
			{
				message = "Dat file path is empty.";
				
				return false;
			}
			
			StreamReader sr = null;
			
			BinaryReader br = null;
			
			long val = -1;
			
			bool ret = false;
			
			try
			{
				sr = new StreamReader (datFile);
				
				// The StreamReader only opens the file; all reading goes through a BinaryReader on
				// its base stream, so no text decoding takes place.
				br = new BinaryReader (sr.BaseStream);

				val = br.ReadInt64 ();
				
				if (val == 0)
				{
					ret = true;
				}
				else
				{
					ret = false;
				}
				
				try
				{
					br.Close ();
				}
				catch
				{
				}
				
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				return ret;
			}
			catch (Exception e)
			{
				try
				{
					br.Close ();
				}
				catch
				{
				}
				
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
		
		/// <summary>
		/// Rewrites the file so that each 8-byte value becomes a 4-byte int32 in the same order;
		/// for example, a 24-byte file of three Int64 values becomes 12 bytes. The output goes to
		/// datFile + ".new" and replaces the original only after every stream has been closed.
		/// </summary>
		public bool ConvertDatFile()
		{
			//long val contains 8 bytes, but a typical int contains 4 bytes
			//this is the way to determine if the dat file has to be reformatted
			//data content instead of integers.
			
			if (datFile.Equals ("") == true)
			{
				message = "Dat file path is empty.";
				
				return false;
			}
			
			StreamReader sr = null;
			
			BinaryReader br = null;
			
			long val = -1;
			
			pos = -1;
			
			long fileLen = -1;
			
			
			StreamWriter sw = null;
			
			BinaryWriter bw = null;
			
			try
			{
				sr = new StreamReader (datFile);
				
				br = new BinaryReader (sr.BaseStream);
				
				pos = 0;
				
				fileLen = sr.BaseStream.Length;
				
				sw = new StreamWriter (datFile + ".new", false);
				
				bw = new BinaryWriter (sw.BaseStream);
				
				// Convert.ToInt32 throws OverflowException for a value outside the int range, and
				// a length not divisible by 8 makes the last ReadInt64 throw. In either case the
				// catch closes everything and rethrows before the original file is touched.
				while (pos < fileLen)
				{
    				val = br.ReadInt64 ();
    				
	   				pos += 8;
	   				
	   				bw.Write (Convert.ToInt32(val));
				}
				
				try
				{
					br.Close ();
				}
				catch
				{
				}
				
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				// Closing bw also closes the shared output stream, so the converted bytes are on
				// disk before the original is deleted.
				bw.Close ();
				
				try
				{
					sw.Close ();
				}
				catch
				{
				}
				
				
				// The delete comes first because File.Move fails when the destination already
				// exists.
				if (File.Exists (datFile) == true)
				{
					File.Delete (datFile);
				}
				
				if (File.Exists (datFile + ".new") == true)
				{
					File.Move (datFile + ".new", datFile);
				}
				
				return true;
			}
			catch (Exception e)
			{
				try
				{
					br.Close ();
				}
				catch
				{
				}
				
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				try
				{
					bw.Close ();
				}
				catch
				{
				}
				
				try
				{
					sw.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
		
		/// <summary>
		/// Reads records until pos reaches len2: each pass reads the 4-byte tag and lets
		/// ProcessDatObj consume the rest. The local i holds the tag and hides the counter field.
		/// For example, a 4-character Username record moves pos by 4 + 4 + 16 = 24. A stream that
		/// ends early makes ReadInt32 throw.
		/// </summary>
		private void LoadDataStore (Stream s, long len2)
		{
			BinaryReader br = new BinaryReader (s);
			
			int i = -1; //type
			
			pos = 0;
			
			while (pos < len2)
			{
				i = br.ReadInt32 ();
				
				pos += 4;
				
				pos = ProcessDatObj (i, pos, br.BaseStream);
			}
		}
		
		/// <summary>
		/// Runs the checks in a fixed order and stops at the first failure, recording its reason in
		/// message. Machine values come live from MachineInfo and Environment, while the pin only
		/// has to be non-empty. Only when every check passes is the profile's checksum array
		/// rebuilt.
		/// </summary>
		private bool PerformDataStoreChecks()
		{
			MachineInfo m=null;
			
			m = new MachineInfo ();
			
			char[] c;

			
			if (profile.GetMacId ().Equals (m.GetMacAddress ()) == false)
			{
				message = "MAC Address does not match.";
				
				return false;
			}
			else if (profile.GetHdId().Equals (m.GetVolumeSerial ("C")) == false)
			{
				message = "Hd Id does not match.";
				
				return false;
			}
			else if (profile.GetCpuId ().Equals (m.GetCpuId ()) == false)
			{
				message = "Cpu Id does not match.";
				
				return false;
			}
			else if (profile.GetUsername().Equals (Environment.UserName) == false)
			{
				message = "Username does not match.";
				
				return false;
			}
			else if (profile.GetDomain().Equals (Environment.UserDomainName) == false)
			{
				message = "Domain does not match.";
				
				return false;
			}
			else if (profile.GetPinNbr().Equals ("") == true)
			{
				message = "Pin number does not match.";
				
				return false;
			}
			else if (profile.GetData().Length == 0)
			{
				message = "Profile data is empty.";
				
				return false;
			}
			else if (CheckVersion () == false)
			{
				message = "Check version failed.";
				
				return false;
			}
			
			
			// The array holds the character code of each decimal digit, not the digit value.
			// Checksum 123 becomes "123" and then [49, 50, 51]; a negative checksum adds 45 for
			// the minus sign.
			c = profile.GetCheckSum().ToString().ToCharArray();
			
			profile.SetCheckSumArray (new int[c.Length]);
			
			for (i = 0; i < c.Length; i++)
			{
			    profile.SetCheckSumArrayIndex (i, Convert.ToInt32(c[i]));
			}
			
			
			return true;
		}
		
		/// <summary>
		/// Builds the same minute-precision stamp that SaveDataStore stores and compares it with
		/// the loaded DateWritten, so any two times within one minute compare equal.
		/// </summary>
		public bool CheckLastModifiedTime (DateTime dt)
		{
		    int nbr=GetDateWritten(dt);
			
			if (nbr == profile.GetDateWritten())
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Reads the datastore from disk.
		/// </summary>
		public bool ReadDataStore ()
		{
			if (datFile.Equals ("") == true)
			{
				message = "Dat file path is empty.";
				
				return false;
			}
			
			StreamReader sr = null;
			
			FileInfo fi = null;
			
			try
			{
				// The file length from FileInfo is the bound that LoadDataStore reads up to.
				fi = new FileInfo (datFile);

				sr = new StreamReader (datFile);

				// The profile is filled before any check runs, so it holds the file's values even
				// when this method returns false.
				LoadDataStore (sr.BaseStream, fi.Length);
				
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				if (skipDataStoreChecks == true)
				{
					return true;
				}
				
				return PerformDataStoreChecks ();
			}
			catch (Exception e)
			{
				try
				{
					sr.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
		
		/// <summary>
		/// Loads from bytes such as those GetDataStore returns. Unlike ReadDataStore, it always
		/// runs PerformDataStoreChecks and ignores skipDataStoreChecks. A null array makes the
		/// MemoryStream constructor throw, and that exception is rethrown.
		/// </summary>
		public bool SetDataStore (byte[] b)
		{
			MemoryStream ms = null;
			
			try
			{
				ms = new MemoryStream (b);
				LoadDataStore (ms, b.Length);

				try
				{
					ms.Close ();
				}
				catch
				{
				}
				
				return PerformDataStoreChecks ();
			}
			catch (Exception e)
			{
				try
				{
					ms.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
		
		private int GetDateWritten ()
		{
			return GetDateWritten (System.DateTime.Now);
		}
		
		/// <summary>
		/// Concatenates day, month, hour and minute as decimal text and parses the result. Month,
		/// hour and minute are padded to two digits; the day is not. For 5 March at 14:07 the text
		/// is "5031407", giving 5031407; 25 December at 23:59 gives 25122359, which still fits in
		/// an int. Year and seconds are left out.
		/// </summary>
		private int GetDateWritten (DateTime dt)
		{
			string s="";
			
			string s2="";
			
			int i=dt.Day;
			
			s=i.ToString ();
			
			s2 += s;
			
			i=dt.Month;
			
			s=i.ToString ();
			
			if (i < 10)
			{
				s="0" + s;
			}
			
			s2 += s;
			
			i=dt.Hour;
			
			s=i.ToString ();
			
			if (i < 10)
			{
				s="0" + s;
			}
			
			s2 += s;
			
			i=dt.Minute;
			
			s=i.ToString ();
			
			if (i < 10)
			{
				s="0" + s;
			}
			
			s2 += s;
			
			i = Convert.ToInt32 (s2);
			
			return i;
		}
		
		/// <summary>
		/// The stored version and the stored sanity value must both equal this class's constants; a
		/// mismatch in either fails the check.
		/// </summary>
		private bool CheckVersion ()
		{
			int i = profile.GetDatVersion ();
			
			if (i != datVersion)
			{
				return false;
			}
			
			if (profile.GetSanityCheck () != sanityCheck)
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Writes records in a fixed order: data, use count, checksum, volume serial, CPU id, MAC
		/// address, sanity value, version, user name, pin (tag 20) and date stamp (tag 19). The
		/// machine fields and user name come from MachineInfo and Environment at save time, not
		/// from the profile. Nothing is flushed or closed here; the caller owns the stream.
		/// </summary>
		public void SaveDataStore (Stream s)
		{
			MachineInfo m = null;

			char[] c;
			
			m = new MachineInfo ();
			
			BinaryWriter w = new BinaryWriter (s);

            w.Write((int)DatStore.Data);
            w.Write(profile.GetData().Length);

            int len = profile.GetData().Length;

            for (i = 0; i < len; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetData()[i])), 0));
            }


            w.Write((int)DatStore.TotalUses);
            // Single-value records carry a count of 1, matching the one value ProcessDatObj
            // consumes for them.
            w.Write(1);
            w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetTotalUses())), 0));

            w.Write((int)DatStore.CheckSum);
            w.Write(1);
            w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetCheckSum())), 0));


            w.Write((int)DatStore.HdSerial);
            c = m.GetVolumeSerial("c").ToCharArray();
            w.Write(c.Length);

            for (i = 0; i < c.Length; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(c[i])), 0));
            }


            c = m.GetCpuId().ToCharArray();
            w.Write((int)DatStore.CpuId);
            w.Write(c.Length);
            for (i = 0; i < c.Length; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(c[i])), 0));
            }


            c = m.GetMacAddress().ToCharArray();
            w.Write((int)DatStore.MacAddress);
            w.Write(c.Length);
            for (i = 0; i < c.Length; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(c[i])), 0));
            }

            w.Write((int)DatStore.SanityCheck);
            w.Write(1);
            w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(sanityCheck)), 0));


            w.Write((int)DatStore.DatVersion);
            w.Write(1);
            w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(datVersion)), 0));

            w.Write((int)DatStore.Username);
            w.Write(Environment.UserName.Length);
            c = Environment.UserName.ToCharArray();
            for (i = 0; i < c.Length; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(c[i])), 0));
            }

            c = profile.GetPinNbr().ToCharArray();
            w.Write(20);
            w.Write(c.Length);
            for (i = 0; i < c.Length; i++)
            {
                w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(c[i])), 0));
            }
            
            
            //this is to get a new value when we do a datastore change - update
            if (60 - System.DateTime.Now.Second < 5)
            {
            	// At second 57, for example, 60 - 57 = 3 is under 5, so the thread sleeps 3000 ms
            	// and the stamp below falls in the next minute.
            	System.Threading.Thread.Sleep ((60 - System.DateTime.Now.Second) * 1000);
            }
            
            w.Write(19);
            w.Write(1);
            
            i=GetDateWritten ();
            
            w.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(i)), 0));
		}
		
		/// <summary>
		/// Writes to datFile + ".tmp" and, only once that file is closed, deletes the old file and
		/// moves the new one into place, so a failure inside SaveDataStore leaves the previous file
		/// as it was. An empty path is reported only through message.
		/// </summary>
		public void WriteDataStore ()
		{
			if (datFile.Equals ("") == true)
			{
				message = "Dat file path is empty.";
				
				return;
			}
			
			StreamWriter sw = null;
			
			BinaryWriter bw = null;
			
			try
			{
				sw = new StreamWriter (datFile + ".tmp", false);
				
				bw = new BinaryWriter (sw.BaseStream);
				
				SaveDataStore (bw.BaseStream);
				
				bw.Flush ();
				// Closing bw closes the shared file stream, so the flush and close on sw that
				// follow may throw; any exception there is swallowed.
				bw.Close ();
				
				try
				{
					sw.Flush ();
				
					sw.Close ();
				}
 				catch
				{
				}
				
				if (File.Exists (datFile) == true)
				{
					File.Delete (datFile);
				}
				
				File.Move (datFile + ".tmp", datFile);
			}
			catch (Exception e)
			{
				try
				{
					bw.Close ();
				}
				catch
				{
				}
				
				try
				{
					sw.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
		
		/// <summary>
		/// Serialises into a MemoryStream. ToArray still returns the contents after Close, so the
		/// close can come first.
		/// </summary>
		public byte[] GetDataStore()
		{
			MemoryStream ms = null;
			
			try
			{
				ms = new MemoryStream ();
				
				SaveDataStore (ms);
				
				try
				{
					ms.Close ();
				}
				catch
				{
				}
				
				return ms.ToArray ();
			}
			catch (Exception e)
			{
				try
				{
					ms.Close ();
				}
				catch
				{
				}
				
				throw e;
			}
		}
	}
}
