using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace net.welvevel.DataStore
{
	/// <summary>
	/// Identifies this machine for the profile checks: network card, system volume and processor.
	/// </summary>
	public class MachineInfo
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct SYSTEM_INFO
		{
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public IntPtr lpMinimumApplicationAddress;
			public IntPtr lpMaximumApplicationAddress;
			public UIntPtr dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;
		}

		[DllImport("kernel32.dll")]
		private static extern bool GetVolumeInformation(string lpRootPathName,
			StringBuilder lpVolumeNameBuffer,
			int nVolumeNameSize,
			out uint lpVolumeSerialNumber,
			out uint lpMaximumComponentLength,
			out uint lpFileSystemFlags,
			StringBuilder lpFileSystemNameBuffer,
			int nFileSystemNameSize);

		[DllImport("kernel32.dll")]
		private static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

		/// <summary>The physical address of the first interface that is not loopback, or "".</summary>
		public string GetMacAddress()
		{
			foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(ni.NetworkInterfaceType!=NetworkInterfaceType.Loopback)
					return ni.GetPhysicalAddress().ToString();
			}
			return "";
		}

		/// <summary>The serial number of a drive ("c" or "C") as 8 hex digits, or "" on failure.</summary>
		public string GetVolumeSerial(string drive)
		{
			StringBuilder volName=new StringBuilder(261);
			StringBuilder fsName=new StringBuilder(261);
			uint serial, maxLen, flags;

			if(!GetVolumeInformation(drive + ":\\",volName,volName.Capacity,out serial,out maxLen,out flags,fsName,fsName.Capacity))
				return "";
			return serial.ToString("X8");
		}

		/// <summary>Processor architecture, level and revision as hex.</summary>
		public string GetCpuId()
		{
			SYSTEM_INFO si;

			GetSystemInfo(out si);
			return si.wProcessorArchitecture.ToString("X") + si.wProcessorLevel.ToString("X") + si.wProcessorRevision.ToString("X4");
		}
	}
}
