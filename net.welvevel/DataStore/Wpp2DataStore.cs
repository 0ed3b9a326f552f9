/*
 * Saves a Profile as a flat binary stream of tagged records and loads it back, and can then check
 * that the data belongs to the current machine and user. Each record is an Int32 tag from
 * DatStore, an Int32 count, and then count Int32 values. Each value goes through the
 * SimpleEncryptionRoutine's Encode when saved and its Decode when loaded. ReadDataStore and
 * SetDataStore pass their source to LoadDataStore, which reads records through ProcessDatObj until
 * the byte offset in pos reaches the source length, then run PerformDataStoreChecks unless
 * skipDataStoreChecks is set. WriteDataStore and GetDataStore both serialize through
 * SaveDataStore, while ConversionNeeded and ConvertDatFile rewrite a file of 64-bit values as
 * 32-bit ones.
 */
using System;
using System.Text;
using System.Runtime;
using System.IO;
using net.welvevel.Encryption;
namespace net.welvevel.DataStore {
public class Wpp2DataStore : DataStore {
     /// <summary>
     /// Both constants are written by SaveDataStore, and CheckVersion requires them to match when
     /// loading.
     /// </summary>
     const int datVersion = 1123;
     const int sanityCheck = 60680;
		/// <summary>
		/// Loop counter shared by ProcessDatObj, PerformDataStoreChecks and SaveDataStore; each
		/// loop resets it to 0 before use.
		/// </summary>
		int i = 0;
		String datFile = "";
		Profile profile = null;
		/// <summary>
		/// Byte offset reached in the source being read; LoadDataStore and ConvertDatFile stop once
		/// it reaches the source length.
		/// </summary>
		long pos = 0;
		SimpleEncryptionRoutine bb = null;
		DataStoreState state;
    /// <summary>
    /// Holds the reason for the last early exit; nothing here clears it, so it can still hold an
    /// old reason after a later success.
    /// </summary>
    private String message = "";
    private bool skipDataStoreChecks = false;

    public Wpp2DataStore(SimpleEncryptionRoutine BB, String DatFile, Profile P) {
		  bb = BB;
		  datFile = DatFile;
		  profile = P;
		}

    public Wpp2DataStore(SimpleEncryptionRoutine BB, Profile P) {
		  bb = BB;
		  datFile = "";
		  profile = P;
		}

    public void SetSkipDataStoreChecks(bool val) {
      skipDataStoreChecks = val;
    }

    /// <summary>
    /// Returns the skip flag itself, so true means the checks are skipped.
    /// </summary>
    public bool GetDataStoreChecks() {
      return skipDataStoreChecks;
    }

		public String GetMessage() {
		  return message;
		}

		public void SetDataStoreState(DataStoreState State) {
		  state = State;
		}

		public DataStoreState GetDataStoreState() {
		  return state;
		}

		/// <summary>
		/// Reads one record body after LoadDataStore has consumed its tag, and returns pos advanced
		/// by 4 for every Int32 read. The scalar cases read the count but always consume exactly
		/// one value, so they stay aligned only when the count is 1, which is what SaveDataStore
		/// writes. The string cases read count values, one encoded character each.
		/// </summary>
		private long ProcessDatObj(int obj, long pos, Stream s) {
		  BinaryReader br = new BinaryReader(s);
		  int len = 0;
		  switch(obj) {
			  case (int)DatStore.Data:{
				  len = br.ReadInt32();
					pos += 4;
					char[] dataArray = new char[len];
					for (i = 0; i < len; i++) {
						// Each stored Int32 is turned into bytes, decoded, and read back as one
						// char from offset 0.
						dataArray[i] = BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0);
						pos += 4;
					}
					profile.SetData(dataArray);
					break;
				}
			  case (int)DatStore.TotalUses:{
				  len = br.ReadInt32();
					pos += 4;
					profile.SetTotalUses(BitConvert.ToInt32(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos += 4;
					break;
				}
			  case (int)DatStore.CheckSum:{
				  len = br.ReadInt32();
					pos += 4;
					profile.SetCheckSum(BitConvert.ToInt32(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos += 4;
					break;
				}
			  case (int)DatStore.HdSerial:{
				  len = br.ReadInt32();
					pos += 4;
					String passString = "";
					for (i = 0; i < len; i++) {
						passString += BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();
						pos += 4;
					}
					profile.SetHdId(passString);
					break;
				}
			  case (int)DatStore.CpuId:{
				  len = br.ReadInt32();
					pos += 4;
					String passString = "";
					for (i = 0; i < len; i++) {
						passString += BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();
						pos += 4;
					}
					profile.SetCpuId(passString);
					break;
				}
			  case (int)DatStore.MacAddress:{
				  len = br.ReadInt32();
					pos += 4;
					String passString = "";
					for (i = 0; i < len; i++) {
						passString += BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();
						pos += 4;
					}
					profile.SetMacId(passString);
					break;
				}
			  case (int)DatStore.SanityCheck:{
				  len = br.ReadInt32();
					pos += 4;
					profile.SetSanityCheck(BitConvert.ToInt32(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos += 4;
					break;
				}
			  case (int)DatStore.DatVersion:{
				  len = br.ReadInt32();
					pos += 4;
					profile.SetDatVersion(BitConvert.ToInt32(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos += 4;
          break;
				}
        case (int)DatStore.FileCheck: {
          len = br.ReadInt32();
          pos += 4;
          profile.SetFileCheck(BitConvert.ToInt32(bb.Decode(BitConvert.GetBytes(br.ReadInt32())), 0));
          pos += 4;
          break;
        }
			  case (int)DatStore.Username: {
				  len = br.ReadInt32();
					pos += 4;
					String passString = "";
					for (i = 0; i < len; i++) {
						passString += BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();
						pos += 4;
					}
					profile.SetUsername(passString);
					break;
				}
			  case (int)DatStore.Domain: {
				  len = br.ReadInt32();
					pos += 4;
					String passString = "";
					for (i = 0; i < len; i++) {
						passString = passString + BitConvert.ToChar(bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0);
						pos += 4;
					}
					profile.SetDomain(passString);
					break;
				}
			  // Unknown tags are skipped by seeking past their count values. For a record at
			  // offset 0 with a count of 3, pos moves from 8 to 20.
			  default: {
				  len = br.ReadInt32();
					pos += 4;
					s.Seek(4 * len, SeekOrigin.Current);
					pos += 4 * len;
					break;
				}
		  }
		  return pos;
		}

    /// <summary>
    /// Returns true when the first 8 bytes of the file read as an Int64 equal to zero. A file
    /// shorter than 8 bytes makes ReadInt64 throw, and that exception is rethrown after the readers
    /// are closed.
    /// </summary>
    public bool ConversionNeeded() {
      if(datFile.Equals("")) {
			  message = "Dat file path is empty.";
			  return false;
		  }
      StreamReader sr = null;
		  BinaryReader br = null;
		  long obj = -1;
      bool ret = false;
		  try {
			  sr = new StreamReader(datFile);
			  br = new BinaryReader(sr.BaseStream);
			  obj = br.ReadInt64();
			  if(obj == 0) {
					ret = true;
			  }
			  else {
					ret = false;
			  }
					try {
						br.Close();
					}
					catch(Exception){}
					try {
						sr.Close();
					}
					catch(Exception){}
        return ret;
		  }
		  catch (Exception e) {
					// br can still be null here if opening the file failed, so each Close is
					// wrapped and the resulting exception is swallowed.
					try {
						br.Close();
					}
					catch(Exception){}
					try {
						sr.Close();
					}
					catch(Exception){}
			  throw (e);
		  }
    }

    /// <summary>
    /// Narrows each 8-byte Int64 with Convert.ToInt32 and writes it as 4 bytes to a sibling .new
    /// file, which then replaces the original; a 24-byte file gives three reads and a 12-byte
    /// result. A value outside the Int32 range throws OverflowException. A length that is not a
    /// multiple of 8 ends in an EndOfStreamException. Either way the original file remains, because
    /// it is deleted only after the loop.
    /// </summary>
    public bool ConvertDatFile() {
		  if(datFile.Equals("")) {
			  message = "Dat file path is empty.";
			  return false;
		  }
      StreamReader sr = null;
		  BinaryReader br = null;
		  long obj = -1;
		  pos = -1;
		  long len = -1;
      StreamWriter sw = null;
      BinaryWriter bw = null;
		  try {
			  sr = new StreamReader(datFile);
			  br = new BinaryReader(sr.BaseStream);
			  pos = 0;
			  len = sr.BaseStream.Length;
        sw = new StreamWriter(datFile + ".new", false);
        bw = new BinaryWriter(sw.BaseStream);
			  while(pos < len) {
          obj = br.ReadInt64();
          pos += 8;
          bw.Write(Convert.ToInt32(obj));
			  }
              try {
                  br.Close();
              }
              catch(Exception){}
              try {
                  sr.Close();
              }
              catch(Exception){}
              bw.Close();
              try {
                  sw.Close();
              }
              catch(Exception){}
        // All readers and writers are closed before this point so that Delete and Move act on
        // files no longer held open here.
        if(File.Exists(datFile)) {
          File.Delete(datFile);
        }
        if(File.Exists(datFile + ".new")) {
          File.Move(datFile + ".new",  datFile);
        }
			  return true;
		  }
		  catch (Exception e) {
					try {
						br.Close();
					}
					catch(Exception){}
					try {
						sr.Close();
					}
					catch(Exception){}
					try {
						bw.Close();
					}
					catch(Exception){}
					try {
						sw.Close();
					}
					catch(Exception){}
			  throw (e);
		  }
    }

    /// <summary>
    /// Reads records until pos reaches len2. pos starts at 0, so the stream must be at its start
    /// and len2 must be its byte length, as both callers supply.
    /// </summary>
    private void LoadDataStore(Stream s, long len2) {
		  BinaryReader br = new BinaryReader(s);
		  int obj = -1;
			pos = 0;

			while(pos < len2) {
					obj = br.ReadInt32();
					pos += 4;
					pos = ProcessDatObj(obj, pos, br.BaseStream);
			}
    }

		/// <summary>
		/// Checks run in order, and the first failure sets message and returns false. The MAC
		/// address, drive C volume serial, CPU id and user name must match the current machine, the
		/// data must be non-empty, and CheckVersion must pass. The loaded domain is not compared.
		/// </summary>
		private bool PerformDataStoreChecks() {
			MachineInfo msi = null;
			char[] checkSum = null;

			msi = new MachineInfo();
			if(!profile.GetMacId().Equals(msi.GetMacAddress())) {
				message = "MAC Address does not match.";
				return false;
			}
			if(!profile.GetHdId().Equals(msi.GetVolumeSerial("C"))) {
				message = "Hd Id does not match.";
				return false;
			}
			if(!profile.GetCpuId().Equals(msi.GetCpuId())) {
				message = "Cpu Id does not match.";
				return false;
			}
			if(!profile.GetUsername().Equals(Environment.UserName)) {
				message = "Username does not match.";
				return false;
			}
			if(profile.GetData().Length == 0) {
				message = "Profile data is empty.";
				return false;
			}
			if(!CheckVersion()) {
        message = "Check version failed.";
				return false;
			}

			// On success the checksum is expanded into the codes of its decimal characters: 1234
			// becomes "1234" and then 49, 50, 51, 52, and a negative value adds 45 for the minus
			// sign.
			checkSum = profile.GetCheckSum().ToString().ToCharArray();

			profile.SetCheckSumArray(new int[checkSum.Length]);
			for(i = 0; i < checkSum.Length; i++) {
				profile.SetCheckSumArrayIndex(i, Convert.ToInt32(checkSum[i]));
			}
			return true;
		}

    /// <summary>
    /// True only when dt, reduced by GetDateWritten to day, month, hour and minute, equals the
    /// profile's stored value.
    /// </summary>
    public bool CheckLastModifiedTime(DateTime dt) {
			int dw = GetDateWritten(dt);
			if(dw == profile.GetDateWritten()) {
				return true;
			}
			else {
				return false;
			}
		}

    /// <summary>
    /// Loads the file given at construction. An empty path sets message and returns false, and I/O
    /// or parse errors are rethrown after the reader is closed.
    /// </summary>
    public bool ReadDataStore() {
			StreamReader sr = null;
			FileInfo fi = null;
		  if(datFile.Equals("")) {
			  message = "Dat file path is empty.";
			  return false;
		  }
		  try {
			  fi = new FileInfo(datFile);
			  sr = new StreamReader(datFile);
			  LoadDataStore(sr.BaseStream, fi.Length);
					try {
						sr.Close();
					}
					catch(Exception) {}
        // With checks skipped, any file that parses is accepted, whatever machine saved it.
        if (skipDataStoreChecks)
          return true;
				return PerformDataStoreChecks();
		  }
		  catch (Exception e) {
					try {
						sr.Close();
					}
					catch(Exception){}
			  throw (e);
		  }
    }

		/// <summary>
		/// Works like ReadDataStore but parses a byte array, such as one from GetDataStore. A null
		/// array makes the MemoryStream constructor throw, and that exception is rethrown.
		/// </summary>
		public bool SetDataStore(byte[] b) {
			MemoryStream sr = null;
		  try {
			  sr = new MemoryStream(b);
			  LoadDataStore(sr, b.Length);
					try {
						sr.Close();
					}
					catch(Exception){}
        if (skipDataStoreChecks)
          return true;
				return PerformDataStoreChecks();
		  }
		  catch(Exception e) {
					try {
						sr.Close();
					}
					catch(Exception){}
			  throw (e);
		  }

		}

    private int GetDateWritten() {
      return GetDateWritten(DateTime.Now);
    }

    /// <summary>
    /// Joins the decimal strings of day, month, hour and minute into one integer, padding all but
    /// the day to two digits. For 5 March 09:07 this gives "5" "03" "09" "07", so 5030907. The
    /// largest value, from 31 December 23:59, is 31122359, which fits in an Int32.
    /// </summary>
    private int GetDateWritten(DateTime dt) {
      String dayStr = "";
      String mthStr = "";
			String dw = "";
			int x = dt.Day;
		  dayStr = x.ToString();
			dw += dayStr;
      x = dt.Month;
		  mthStr = x.ToString();
		  if(x < 10) {
			  mthStr = "0" + mthStr;
		  }
			dw += mthStr;
			x = dt.Hour;
		  mthStr = x.ToString();
		  if(x < 10) {
			  mthStr = "0" + mthStr;
		  }
			dw += mthStr;
			x = dt.Minute;
		  mthStr = x.ToString();
		  if(x < 10) {
			  mthStr = "0" + mthStr;
		  }
			dw += mthStr;
		  x = Convert.ToInt32(dw);
			return x;
    }

    /// <summary>
    /// The stored version and the stored sanity value must both equal this class's constants;
    /// SaveDataStore writes those constants, so data saved here passes.
    /// </summary>
    private bool CheckVersion() {
		  int v2;
		  v2 = profile.GetDatVersion();
		  if(v2 != datVersion) {
			  return false;
		  }
		  if(profile.GetSanityCheck() == sanityCheck) {
			  return true;
		  }
		  return false;
    }

    /// <summary>
    /// Writes ten records in a fixed order and writes no FileCheck record. The hardware ids, user
    /// name and domain come from the current machine and Environment rather than the profile, so
    /// saving ties the data to whoever saves it.
    /// </summary>
    public void SaveDataStore(Stream s) {
			MachineInfo msi = null;
			char[] ca = null;

			msi = new MachineInfo();

			BinaryWriter bw = new BinaryWriter(s);
			bw.Write((int)DatStore.Data);
      bw.Write(profile.GetData().Length);
			int len = profile.GetData().Length;
			for(i = 0; i < len; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetData()[i])),0));
			}
			bw.Write((int)DatStore.TotalUses);
      // Each scalar record gets a count of 1 to match the single value that ProcessDatObj reads.
      bw.Write(1);
      bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetTotalUses())),0));
			bw.Write((int)DatStore.CheckSum);
      bw.Write(1);
      bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetCheckSum())),0));
			bw.Write((int)DatStore.HdSerial);
			ca = msi.GetVolumeSerial("c").ToCharArray();
			bw.Write(ca.Length);
			for(i = 0; i < ca.Length; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ca[i])),0));
			}
			ca = msi.GetCpuId().ToCharArray();
			bw.Write((int)DatStore.CpuId);
			bw.Write(ca.Length);
			for(i = 0; i < ca.Length; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ca[i])),0));
			}
			ca = msi.GetMacAddress().ToCharArray();
			bw.Write((int)DatStore.MacAddress);
			bw.Write(ca.Length);
			for(i = 0; i < ca.Length; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ca[i])),0));
			}
			bw.Write((int)DatStore.SanityCheck);
      bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(sanityCheck)),0));

			bw.Write((int)DatStore.DatVersion);
      bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(datVersion)),0));
			bw.Write((int)DatStore.Username);
			bw.Write(Environment.UserName.Length);
			ca = Environment.UserName.ToCharArray();
			for(i = 0; i < ca.Length; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ca[i])),0));
			}
			bw.Write((int)DatStore.Domain);
			bw.Write(Environment.UserDomainName.Length);
			ca = Environment.UserDomainName.ToCharArray();
			for(i = 0; i < ca.Length; i++) {
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ca[i])),0));
			}
    }

    /// <summary>
    /// Serializes to a sibling .tmp file and replaces the target only after the writers are closed,
    /// so a failure during serialization leaves the existing file in place.
    /// </summary>
    public void WriteDataStore() {
		  if(datFile.Equals("")) {
			  message = "Dat file path is empty.";
			  return;
		  }
      StreamWriter sw = null;
      BinaryWriter bw = null;
      try {
        sw = new StreamWriter(datFile + ".tmp", false);
        bw = new BinaryWriter(sw.BaseStream);
        SaveDataStore(bw.BaseStream);
				bw.Flush();
				bw.Close();
				try {
					sw.Flush();
					sw.Close();
				}
				catch (Exception) {}

        if (File.Exists(datFile))
        {
						File.Delete(datFile);
				}
				File.Move(datFile + ".tmp", datFile);
      }
      catch (Exception e) {
					try {
						bw.Close();
					}
					catch(Exception) {}
					try {
						sw.Close();
					}
					catch(Exception) {}
			  throw (e);
			}
    }

		public byte[] GetDataStore() {
			MemoryStream ms = null;
      try {
			  ms = new MemoryStream();
        SaveDataStore(ms);
					try {
						ms.Close();
					}
					catch(Exception) {}
        // ToArray still returns the buffered contents after the MemoryStream has been closed.
        return ms.ToArray();
      }
      catch (Exception e) {
					try {
						ms.Close();
					}
					catch(Exception) {}
			  throw (e);
			}
		}

  }
}
