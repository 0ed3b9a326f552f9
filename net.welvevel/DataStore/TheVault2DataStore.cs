/*
 * Stores a Profile as a binary file of tagged records, passing each stored value through the
 * encryption routine, and on load checks that the stored machine and user identity match the
 * current computer. Loading runs ReadDataStore or SetDataStore, then LoadDataStore, then
 * ProcessDatObj once per record to fill the Profile, then PerformDataStoreChecks to compare
 * against MachineInfo and Environment. Saving runs WriteDataStore or GetDataStore, then
 * SaveDataStore, which takes identity values fresh from the machine and ends with a
 * minute-resolution timestamp that CheckLastModifiedTime compares later. ConversionNeeded and
 * ConvertDatFile rewrite a file of 8-byte values as 4-byte values. Failures either set the text
 * returned by GetMessage or rethrow after closing streams.
 */
using System;
using System.IO;
using System.Threading;
using net.welvevel.Encryption;

namespace net.welvevel.DataStore
{
	/// <summary>
	/// Each instance fills and reads the single Profile given at construction, and the i, pos and
	/// message fields carry state across calls, so one instance should run one load or save at a
	/// time.
	/// </summary>
	public class TheVault2DataStore:DataStore
	{
		/// <summary>
		/// SaveDataStore always writes these two values, and CheckVersion rejects a loaded profile
		/// whose values differ from either one.
		/// </summary>
		private const int datVersion=1122;
		private const int sanityCheck=60680;

		private DataStoreState state;

		private SimpleEncryptionRoutine bb=null;

		/// <summary>
		/// Loop counter shared by every loop in ProcessDatObj, PerformDataStoreChecks and
		/// SaveDataStore instead of a local.
		/// </summary>
		private int i=0;

		private   string datFile="";
		private   Profile profile=null;
		
		/// <summary>
		/// Count of bytes consumed, advanced by hand rather than read from the stream;
		/// LoadDataStore and ConvertDatFile stop when it reaches the input length.
		/// </summary>
		private long pos=0;
		private string message="";

		private bool skipDataStoreChecks=false;

		public TheVault2DataStore(SimpleEncryptionRoutine BB,string DatFile,Profile P)
		{
			this.bb=BB;
			this.datFile=DatFile;
			this.profile=P;
		}
		
		/// <summary>
		/// With no path, the file methods set message and return early, so only SetDataStore and
		/// GetDataStore do any work.
		/// </summary>
		public TheVault2DataStore(SimpleEncryptionRoutine BB,Profile P)
		{
			this.bb=BB;
			this.datFile="";
			this.profile=P;
		}
		public void SetSkipDataStoreChecks(bool val)
		{
			this.skipDataStoreChecks=val;
		}
		public bool GetDataStoreChecks()
		{
			return this.skipDataStoreChecks;
		}
		public string GetMessage()
		{
			return this.message;
		}
		public void SetDataStoreState(DataStoreState State)
		{
			this.state=State;
		}
		public DataStoreState GetDataStoreState()
		{
			return this.state;
		}

		/// <summary>
		/// A record of len values needs 4*len bytes, so len is capped at the remaining bytes
		/// divided by 4; with 40 bytes left, any len above 10 throws before an oversized array is
		/// allocated or the loop reads past the end.
		/// </summary>
		private static int CheckedLength(int len,Stream s)
		{
			if(len < 0 || len > (s.Length - s.Position) / 4)
			{
				throw new EndOfStreamException();
			}
			return len;
		}

		/// <summary>
		/// Reads one record body after its tag: an Int32 count followed by that many Int32 values,
		/// each decoded by bb. Returns pos advanced by 4 for every Int32 consumed, so the caller's
		/// loop stays aligned with the stream.
		/// </summary>
		private long ProcessDatObj(int obj,long pos,Stream s)
		{
			BinaryReader br=new BinaryReader(s);

			int len =0;
			char[] cb;
			string str="";

			switch(obj)
			{
				case (int)DatStore.Data: //data
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					cb=new char[len];
					for(i=0;i < len;i++)
					{
						cb[i]=BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0);
						pos=pos + 4;
					}
					profile.SetData(cb);
				break;

				// For fixed-size records the stored count is read but ignored, and exactly one
				// value is taken; SaveDataStore writes 1 as the count for these.
				case (int)DatStore.TotalUses: //uses
					len=br.ReadInt32();
					pos=pos + 4;
					profile.SetTotalUses(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;

				case (int)DatStore.CheckSum: // check sum
					len=br.ReadInt32();
					pos=pos + 4;
					profile.SetCheckSum(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;
				
				case (int)DatStore.HdSerial: //HD serial
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();
						pos=pos + 4;
					}
					profile.SetHdId(str);
				break;
				
				case (int)DatStore.CpuId: //cpu id
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();			
						pos=pos + 4;
					}
					profile.SetCpuId(str);
				break;
				
				case (int)DatStore.MacAddress: //mac address
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();			
						pos=pos + 4;
					}
					profile.SetMacId(str);
				break;
				
				// The count field is read and discarded without being stored, so a count other
				// than 1 would misalign the records that follow.
				case (int)DatStore.SanityCheck: //sanity check
					br.ReadInt32();
					pos=pos + 4;
					profile.SetSanityCheck(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;
				
				case (int)DatStore.DatVersion: //dat version
					br.ReadInt32();
					pos=pos + 4;
					profile.SetDatVersion(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;
				
				case (int)DatStore.FileCheck: //dat file length
					br.ReadInt32();
					pos=pos + 4;
					profile.SetFileCheck(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;

				case (int)DatStore.Username://username
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();			
						pos=pos + 4;
					}
					profile.SetUsername(str);
				break;

				case 18://serial number
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0).ToString();			
						pos=pos + 4;
					}
					profile.SetUsbSerialNumber(str);
				break;
				
				case 19://date vault updated
					len=br.ReadInt32();
					pos=pos + 4;
					profile.SetDateWritten(BitConvert.ToInt32(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0));
					pos=pos + 4;
				break;
				
				case 20://pin nbr
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0);
						pos=pos + 4;
					}
					profile.SetPinNbr(str);
				break;
				
				// The values are read only to move past them; nothing is stored in the profile.
				case 21://file checks
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					for(i=0;i < len;i++)
					{
						br.ReadInt32();
						pos=pos + 4;
					}
				break;
				
				case (int)DatStore.Domain://domain name
					len=CheckedLength(br.ReadInt32(),s);
					pos=pos + 4;
					str="";
					for(i=0;i < len;i++)
					{
						str=str + BitConvert.ToChar(this.bb.Decode(BitConvert.GetBytes(br.ReadInt32())),0);
						pos=pos + 4;
					}
					profile.SetDomain(str);
				break;
				
				// Unknown tags are skipped by seeking past 4*len bytes, and pos moves by the same
				// amount so the loop's byte count stays in step with the stream.
				default:
					len=br.ReadInt32();
					pos=pos + 4;
					s.Seek(4*len,SeekOrigin.Current);
					pos=pos + (4*len);
				break;
			}

			return pos;
		}

		/// <summary>
		/// Returns true only when the first eight bytes read as a zero Int64. A file shorter than
		/// eight bytes throws EndOfStreamException, which is rethrown after closing.
		/// </summary>
		public bool ConversionNeeded()
		{
			if(this.datFile.Equals(""))
			{
				this.message="Dat file path is empty.";
				return false;
			}
			
			StreamReader file=null;
			BinaryReader brdr=null;
			long tmp=-1;
			bool ret=false;

			try
			{	
				file=new StreamReader(datFile);
				brdr=new BinaryReader(file.BaseStream);

				tmp=brdr.ReadInt64();
				
				if(tmp==0)
				{
					ret=true;
				}
				else
				{
					ret=false;
				}
				try
				{
					brdr.Close();
				}
				catch{}
				try
				{
					file.Close();
				}
				catch{}

				return ret;
			}
			catch(Exception e)
			{
				try
				{
					brdr.Close();
				}
				catch{}
				try
				{
					file.Close();
				}
				catch{}
				
				throw e;
			}
		}

		/// <summary>
		/// Reads the file as 8-byte values, writes each as a 4-byte value to datFile plus ".new",
		/// then swaps that file in; a 24-byte input gives three values and a 12-byte output.
		/// </summary>
		public bool ConvertDatFile()
		{
			if(this.datFile.Equals(""))
			{
				this.message="Dat file path is empty.";
				return false;
			}

			StreamReader file=null;
			BinaryReader brdr=null;
			long tmp=-1;
			this.pos=-1;
			long len=-1;
			StreamWriter outFile=null;
			BinaryWriter bwtr=null;

			try
			{	
				file=new StreamReader(datFile);
				brdr=new BinaryReader(file.BaseStream);

				pos=0;
				len=file.BaseStream.Length;

				outFile=new StreamWriter(datFile + ".new",false);
				bwtr=new BinaryWriter(outFile.BaseStream);

				// If the length is not a multiple of 8, the last ReadInt64 throws
				// EndOfStreamException and the original file is left in place.
				while(this.pos < len)
				{
					tmp=brdr.ReadInt64(); //file will never be large enough to require int64
					pos=pos + 8;
					// Convert.ToInt32 throws OverflowException for any value outside the Int32
					// range rather than truncating it.
					bwtr.Write(Convert.ToInt32(tmp));
				}

				try
				{
					brdr.Close();
				}
				catch{}
				try
				{
					file.Close();
				}
				catch{}
				bwtr.Close();
				try
				{
					outFile.Close();
				}
				catch{}

				// The original is deleted only after both writers are closed, so the ".new" file
				// is complete before it replaces it.
				if(File.Exists(this.datFile))
				{
					File.Delete(this.datFile);
				}
				if(File.Exists(this.datFile + ".new"))
				{
					File.Move(this.datFile + ".new",this.datFile);
				}

				return true;
			}
			catch(Exception e)
			{
				try
				{
					brdr.Close();
				}
				catch{}
				try
				{
					file.Close();
				}
				catch{}
				try
				{
					bwtr.Close();
				}
				catch{}
				try
				{
					outFile.Close();
				}
				catch{}
				
				throw e;
			}
		}

		/// <summary>
		/// Reads a tag and then its body until len2 bytes are counted; the loop relies on pos, not
		/// the stream position, to decide when to stop.
		/// </summary>
		private void LoadDataStore(Stream s,long len2)
		{
			BinaryReader br=null;
			int obj=-1;

			this.pos=0;

			br=new BinaryReader(s);

			while(this.pos < len2)
			{
				obj=br.ReadInt32();
				this.pos=pos + 4;

				this.pos=ProcessDatObj(obj,this.pos,br.BaseStream);
			}
		}

		/// <summary>
		/// The first mismatch sets message and returns false, so later checks are skipped. On
		/// success, the checksum's decimal text becomes an array of character codes: 507 gives
		/// "507" and then 53, 48, 55.
		/// </summary>
		private bool PerformDataStoreChecks()
		{
			MachineInfo mi=null;
			mi=new MachineInfo();
			char[] cb=null;
			
			if(!profile.GetMacId().Equals(mi.GetMacAddress()))
			{
				this.message="MAC Address does not match.";
				return false;
			}
			
			if(!profile.GetHdId().Equals(mi.GetVolumeSerial("C")))
			{
				this.message="Hd Id does not match.";
				return false;
			}
			
			if(!profile.GetCpuId().Equals(mi.GetCpuId()))
			{
				this.message="Cpu Id does not match.";
				return false;
			}
			
			if(!profile.GetUsername().Equals(Environment.UserName))
			{
				this.message="Username does not match.";
				return false;
			}

			if(!profile.GetDomain().Equals(Environment.UserDomainName))
			{
				this.message="Domain does not match.";
				return false;
			}
			
			// Only emptiness is tested here; the pin value is not compared with anything.
			if(profile.GetPinNbr().Equals(""))
			{
				this.message="Pin number does not match.";
				return false;
			}
			
			if(profile.GetData().Length==0)
			{
				this.message="Profile data is empty.";
				return false;
			}
			
			if(CheckVersion()==false)
			{
				this.message="Check version failed.";
				return false;
			}
			
			//build file checks
			cb=profile.GetCheckSum().ToString().ToCharArray();
			
			profile.SetCheckSumArray(new int[cb.Length]);
			
			for(i=0;i < cb.Length;i++)
			{
				profile.SetCheckSumArrayIndex(i,Convert.ToInt32(cb[i]));
			}
			
			return true;
		}

		/// <summary>
		/// Recomputes the compact time for dt with GetDateWritten and compares it with the value
		/// stored by SaveDataStore, so two times match when they share day, month, hour and minute.
		/// </summary>
		public bool CheckLastModifiedTime(System.DateTime dt)
		{
			int ltime=	this.GetDateWritten(dt);

			//if value read from file matches the stored value
			if(ltime==profile.GetDateWritten())
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		
		public bool ReadDataStore()
		{			
			if(this.datFile.Equals(""))
			{
				this.message="Dat file path is empty.";
				return false;
			}

			StreamReader file=null;
			FileInfo fi=null;

			try
			{	
				fi=new FileInfo(this.datFile);
				file=new StreamReader(this.datFile);
				LoadDataStore(file.BaseStream,fi.Length);

				try
				{
					file.Close();
				}
				catch{}

				// With the skip flag set, the identity checks are bypassed and the checksum array
				// is not built either.
				if(this.skipDataStoreChecks==true)
				{
					return true;
				}
				else
				{
					return PerformDataStoreChecks();
				}
			}
			catch(Exception e)
			{
				try
				{
					file.Close();
				}
				catch{}
				
				throw e;
			}
		}

		public bool SetDataStore(byte[] b)
		{	
			MemoryStream ms=null;

			try
			{	
				ms=new MemoryStream(b);
				LoadDataStore(ms,b.Length);

				try
				{
					ms.Close();
				}
				catch{}

				// Unlike ReadDataStore, this path ignores skipDataStoreChecks and always runs the
				// checks.
				return PerformDataStoreChecks();
			}
			catch(Exception e)
			{	
				try
				{
					ms.Close();
				}
				catch{}
				
				throw e;
			}
		}

		private int GetDateWritten()
		{
			return GetDateWritten(DateTime.Now);
		}

		/// <summary>
		/// Concatenates day without padding, then zero-padded month, hour and minute; 5 March 14:07
		/// gives "5"+"03"+"14"+"07" = 5031407. The year is left out, and the largest result,
		/// 31122359, fits in an Int32.
		/// </summary>
		private int GetDateWritten(DateTime dt)
		{			
			string strTime="";
			string str="";

			strTime=dt.Day.ToString(); //kind of silly, but i don't want to change the encoding used
			str=str + strTime;

			strTime=dt.Month.ToString();
			if(dt.Month < 10)
			{
				strTime="0" + strTime;
			}
			str=str + strTime;
			
			strTime=dt.Hour.ToString();
			if(dt.Hour < 10)
			{
				strTime="0" + strTime;
			}
			str=str + strTime;
			
			strTime=dt.Minute.ToString();
			if(dt.Minute < 10)
			{
				strTime="0" + strTime;
			}
			str=str + strTime;

			return Convert.ToInt32(str);
		}
		
		/// <summary>
		/// Both stored values must equal the constants; a file written by SaveDataStore passes
		/// because it writes exactly these constants.
		/// </summary>
		private bool CheckVersion()
		{
			int ver=profile.GetDatVersion();

			if(ver!=TheVault2DataStore.datVersion)
				return false;

			if(profile.GetSanityCheck() != TheVault2DataStore.sanityCheck)
				return false;
			
			return true;
		}

		/// <summary>
		/// Writes records in a fixed order, each as a tag, a count and encoded values. Hardware,
		/// domain and user name come from the current machine rather than the profile, while tags
		/// 18 and 21 are not written.
		/// </summary>
		public void SaveDataStore(Stream s)
		{	
			MachineInfo mi=null;
			mi=new MachineInfo();
			char[] cb=null;
			BinaryWriter bw=new BinaryWriter(s);

			bw.Write((int)DatStore.Data);
			
			bw.Write(profile.GetData().Length);
			for(i=0;i < profile.GetData().Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetData()[i])),0));
			}
		

			bw.Write((int)DatStore.TotalUses);
			bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetTotalUses())),0));


			bw.Write((int)DatStore.CheckSum);
			bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(profile.GetCheckSum())),0));


			bw.Write((int)DatStore.HdSerial);
			cb=mi.GetVolumeSerial("c").ToCharArray();
			bw.Write(cb.Length);
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}


			bw.Write((int)DatStore.CpuId);
			cb=mi.GetCpuId().ToCharArray();
			bw.Write(cb.Length);
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}


			bw.Write((int)DatStore.MacAddress);
			cb=mi.GetMacAddress().ToCharArray();
			bw.Write(cb.Length);
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}


			bw.Write((int)DatStore.SanityCheck);
			bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(TheVault2DataStore.sanityCheck)),0));


			bw.Write((int)DatStore.DatVersion);
			bw.Write(1);
			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(TheVault2DataStore.datVersion)),0));

			
			bw.Write((int)DatStore.Domain);
			bw.Write(Environment.UserDomainName.Length);
			cb=Environment.UserDomainName.ToCharArray();
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}
			

			bw.Write((int)DatStore.Username);
			bw.Write(Environment.UserName.Length);
			cb=Environment.UserName.ToCharArray();
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}


			// The literal tags 20 here and 19 below match the cases ProcessDatObj reads into the
			// pin number and the date written.
			cb=profile.GetPinNbr().ToCharArray();
			bw.Write(20);
			bw.Write(cb.Length);
			for(i=0;i < cb.Length;i++)
			{
				bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(cb[i])),0));
			}

			//check if soon to hit the next even minute
			if((60-DateTime.Now.Second) < 5)
			{
				// At 57 seconds, 60-57=3 is under 5, so the thread sleeps 3000 ms and the
				// timestamp below falls in the next minute.
				Thread.Sleep((60-DateTime.Now.Second)*1000); //sleep til next even minute
			}

			//write the time the datastore was last modified to check if we need to rewrite the file
			bw.Write(19);
			bw.Write(1);
			// The minute taken here is the value CheckLastModifiedTime later compares against.
			int ltime=GetDateWritten();


			bw.Write(BitConvert.ToInt32(bb.Encode(BitConvert.GetBytes(ltime)),0));


		}

		/// <summary>
		/// The file is built at datFile plus ".tmp" and moved over the original only after it is
		/// flushed and closed. If an exception occurs, the streams are closed and the exception is
		/// rethrown, so the original is replaced only after a complete write.
		/// </summary>
		public void WriteDataStore()
		{
			if(this.datFile.Equals(""))
			{
				this.message="Dat file path is empty.";
				return;
			}

			StreamWriter outFile=null;
			BinaryWriter bw=null;

			try
			{
				//write a temp copy, then replace the original with it
				outFile=new StreamWriter(datFile + ".tmp",false);
				bw=new BinaryWriter(outFile.BaseStream);

				SaveDataStore(bw.BaseStream);

				bw.Flush();
				bw.Close();
				try
				{
					outFile.Flush();//be sure all is written before replacing the orginal
					outFile.Close();//file
				}
				catch{}

				if(File.Exists(datFile))
				{
					File.Delete(datFile);
				}
				File.Move(datFile + ".tmp",datFile);
			}
			catch(Exception e)
			{
				try
				{
					bw.Close();
				}
				catch{}
				try
				{
					outFile.Close();
				}
				catch{}

				throw e;
				
			}
		}
		
		/// <summary>
		/// Same layout as WriteDataStore but returned as bytes; SetDataStore reads this form back.
		/// </summary>
		public byte[] GetDataStore()
		{	
			MemoryStream ms=null;

			try
			{	
				ms=new MemoryStream();
				SaveDataStore(ms);

				try
				{
					ms.Close();
				}
				catch{}

				// MemoryStream.ToArray still returns the contents after Close, so closing first
				// does not lose the data.
				return ms.ToArray();
			}
			catch(Exception e)
			{	
				try
				{
					ms.Close();
				}
				catch{}

				throw e;
			}
		}
	}
}
