using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SerialPortController
{
	/// <summary>
	/// Prepares a serial port before SerialPort opens it: a port left with abort-on-error set
	/// fails every read and write after one line error until the error is cleared, so the flag
	/// is cleared in the port's comm state and any pending error is cleared.
	/// </summary>
	internal static class SerialPortFixer
	{
		private const uint GENERIC_READ = 0x80000000;
		private const uint GENERIC_WRITE = 0x40000000;
		private const uint OPEN_EXISTING = 3;
		/// <summary>fAbortOnError is bit 14 of the DCB's bit fields.</summary>
		private const uint ABORT_ON_ERROR = 1 << 14;

		[StructLayout(LayoutKind.Sequential)]
		private struct Dcb
		{
			public uint DCBlength;
			public uint BaudRate;
			public uint Flags;
			public ushort wReserved;
			public ushort XonLim;
			public ushort XoffLim;
			public byte ByteSize;
			public byte Parity;
			public byte StopBits;
			public byte XonChar;
			public byte XoffChar;
			public byte ErrorChar;
			public byte EofChar;
			public byte EvtChar;
			public ushort wReserved1;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ComStat
		{
			public uint Flags;
			public uint cbInQue;
			public uint cbOutQue;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, System.IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, System.IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetCommState(SafeFileHandle file, ref Dcb dcb);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetCommState(SafeFileHandle file, ref Dcb dcb);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ClearCommError(SafeFileHandle file, out uint errors, out ComStat stat);

		/// <summary>
		/// Throws an IOException when the port cannot be opened or its state cannot be changed.
		/// </summary>
		public static void Execute(string portName)
		{
			using (SafeFileHandle handle = CreateFile(@"\\.\" + portName, GENERIC_READ | GENERIC_WRITE, 0, System.IntPtr.Zero, OPEN_EXISTING, 0, System.IntPtr.Zero))
			{
				if (handle.IsInvalid)
					throw new IOException(portName, new Win32Exception());

				Dcb dcb = new Dcb();
				dcb.DCBlength = (uint)Marshal.SizeOf(typeof(Dcb));
				if (!GetCommState(handle, ref dcb))
					throw new IOException(portName, new Win32Exception());

				dcb.Flags &= ~ABORT_ON_ERROR;
				uint errors;
				ComStat stat;
				if (!ClearCommError(handle, out errors, out stat) || !SetCommState(handle, ref dcb))
					throw new IOException(portName, new Win32Exception());
			}
		}
	}
}
