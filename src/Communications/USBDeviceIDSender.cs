/*
 * Handles "usb_deviceid" commands on Windows. It maps the machine id to a device path through the
 * injected lookup, opens it with CreateFile, and issues one buffered DeviceIoControl whose code
 * CTL_CODE builds from the parallel-port device type and function 3. On success the whole output
 * buffer is decoded as ASCII and sent to the host callback. Each failure instead sends an empty
 * usb_deviceid command and returns COMMAND_ERROR for a missing path, or OFFLINE when opening or
 * reading fails.
 */
using BrivaVo.Common;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class USBDeviceIDSender : ISender
	{
		private readonly Action<string, SocketCommand> _processSocketCommandFunction;
		private readonly Func<string, string> _symbolGetFunction;

		#region imports & Macros

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32", SetLastError = true)]
		private static extern IntPtr CreateFile(string FileName, uint DesiredAccess, uint ShareMode, uint SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, int hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool DeviceIoControl(IntPtr device, uint dwIoControlCode, IntPtr inBuffer, int inBufferSize, [MarshalAs(UnmanagedType.LPArray)] byte[] outBuffer, int outBufferSize, out int returns, IntPtr overlapped);

		private const uint FILE_DEVICE_PARALLEL_PORT = 0x00000016;
		private const byte USB_REMOTE_COMMAND_REQUEST = 0x01;

		// Constants from WINIOCTL.H
		private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
		private const uint METHOD_BUFFERED = 0x00000000;
		private const uint FILE_ANY_ACCESS = 0x00000000;

		// File attributes
		private static uint FILE_ATTRIBUTE_NORMAL = 0x80;

		// Access rights
		private static uint GENERIC_READ = 0x80000000;
		private static uint GENERIC_WRITE = 0x40000000;

		// Creation disposition
		static uint OPEN_EXISTING = 3;

		// Handle value
		static int INVALID_HANDLE_VALUE = -1;

		private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
		{
			// Packs the fields in the Windows I/O control code layout: device type from bit 16,
			// access at bit 14, function at bit 2, and method in the low bits. Here
			// (0x16<<16)|(3<<2) gives 0x16000C.
			return ((deviceType << 16) | (access << 14) | (function << 2) | method);
		}

		#endregion



		public USBDeviceIDSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string> symbolGetFunction)
		{
			_processSocketCommandFunction = processSocketCommandFunction;
			_symbolGetFunction = symbolGetFunction;
		}

		public bool IsSupported(string machineid, SocketCommand command)
		{
			return command.protcol == "usb_deviceid";
		}

		public async Task<SendResult> Send(string machineid, SocketCommand command)
		{
			IntPtr deviceOut = IntPtr.Zero;

			var symbol = _symbolGetFunction(machineid);
			if (string.IsNullOrEmpty(symbol))
			{
				// -- error ------
				var socketOutput = new SocketCommand { protcol = "usb_deviceid" };
				_processSocketCommandFunction(machineid, socketOutput);
				return SendResult.COMMAND_ERROR;
			}

			if (!OpenPort(symbol, out deviceOut))
			{
				ClosePort(deviceOut);
				deviceOut = IntPtr.Zero;
				// -- error ------
				var socketOutput = new SocketCommand { protcol = "usb_deviceid" };
				_processSocketCommandFunction(machineid, socketOutput);
				return SendResult.OFFLINE;
			}

			var outBufferSize = 4093;
			var outBuffer = new byte[outBufferSize];

			var dwIoControlCode = CTL_CODE(FILE_DEVICE_PARALLEL_PORT, 0x3, METHOD_BUFFERED, FILE_ANY_ACCESS);

			var ioResult = DeviceIoControl(deviceOut, dwIoControlCode, IntPtr.Zero, 0, outBuffer, outBufferSize, out int outBytes, IntPtr.Zero);
			// 排他で開いたので、成否にかかわらず閉じる
			ClosePort(deviceOut);
			if (ioResult)
			{
			}
			else
			{
				// read error
				// -- error ------
				var socketOutput = new SocketCommand { protcol = "usb_deviceid" };
				_processSocketCommandFunction(machineid, socketOutput);
				return SendResult.OFFLINE;
			}
			// -- success ------
			var socketOutput2 = new SocketCommand { protcol = "usb_deviceid", data = Encoding.ASCII.GetString(outBuffer) };
			_processSocketCommandFunction(machineid, socketOutput2);
			return SendResult.NO_ERROR;
		}


		private bool OpenPort(string symbolicName, out IntPtr handle)
		{
			handle = IntPtr.Zero;
			try
			{
				// Share mode 0 asks for exclusive access, so a device already opened elsewhere
				// comes back as an invalid handle.
				handle = CreateFile(symbolicName, (GENERIC_READ | GENERIC_WRITE), 0, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
			}
			catch (Exception)
			{
				handle = IntPtr.Zero;
				return false;
			}

			// Comparing through ToInt64 lets the -1 handle match in both 32-bit and 64-bit
			// processes. Every failure leaves handle as IntPtr.Zero.
			if (handle.ToInt64() == INVALID_HANDLE_VALUE)
			{
				handle = IntPtr.Zero;
				return false;
			}

			return true;
		}

		private bool ClosePort(IntPtr handle)
		{
			return CloseHandle(handle);
		}
	}
}
