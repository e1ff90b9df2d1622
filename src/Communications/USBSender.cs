/*
 * Handles "usb" commands on Windows: it maps the machine id to a device path through the injected
 * lookup, opens it with CreateFile like USBDeviceIDSender, writes the command's bytes with
 * WriteFile and reads the printer's answer with ReadFile. The answer goes to the host callback as
 * a new usb command. Each failure instead sends an empty usb command and returns COMMAND_ERROR for
 * a missing path or unusable data, or OFFLINE when opening, writing or reading fails (which is
 * always the case away from Windows, where kernel32 cannot be loaded).
 */
using BrivaVo.Common;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class USBSender : ISender
	{
		private readonly Action<string, SocketCommand> _processSocketCommandFunction;
		private readonly Func<string, string?> _symbolGetFunction;

		#region imports

		[DllImport("kernel32", SetLastError = true)]
		private static extern IntPtr CreateFile(string FileName, uint DesiredAccess, uint ShareMode, uint SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, int hTemplateFile);

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		private static uint FILE_ATTRIBUTE_NORMAL = 0x80;
		private static uint GENERIC_READ = 0x80000000;
		private static uint GENERIC_WRITE = 0x40000000;
		static uint OPEN_EXISTING = 3;
		static int INVALID_HANDLE_VALUE = -1;

		#endregion

		public USBSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string?> symbolGetFunction)
		{
			_processSocketCommandFunction = processSocketCommandFunction;
			_symbolGetFunction = symbolGetFunction;
		}

		public bool IsSupported(string machineid, SocketCommand command)
		{
			return command.protcol == "usb";
		}

		public Task<SendResult> Send(string machineid, SocketCommand command)
		{
			var symbol = _symbolGetFunction(machineid);
			if (string.IsNullOrEmpty(symbol) || command.data is not byte[] data)
			{
				_processSocketCommandFunction(machineid, new SocketCommand { protcol = "usb" });
				return Task.FromResult(SendResult.COMMAND_ERROR);
			}

			IntPtr handle = IntPtr.Zero;
			try
			{
				handle = CreateFile(symbol, (GENERIC_READ | GENERIC_WRITE), 0, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
				if (handle.ToInt64() == INVALID_HANDLE_VALUE)
				{
					handle = IntPtr.Zero;
					throw new InvalidOperationException("Failed to open the device.");
				}

				if (!WriteFile(handle, data, data.Length, out int written, IntPtr.Zero) || written != data.Length)
				{
					throw new InvalidOperationException("Failed to write to the device.");
				}

				var buffer = new byte[4096];
				if (!ReadFile(handle, buffer, buffer.Length, out int read, IntPtr.Zero))
				{
					throw new InvalidOperationException("Failed to read from the device.");
				}

				// -- success ------
				_processSocketCommandFunction(machineid, new SocketCommand { protcol = "usb", arrivalTime = DateTimeOffset.Now, data = buffer[..read] });
				return Task.FromResult(SendResult.NO_ERROR);
			}
			catch (Exception)
			{
				// -- error ------
				_processSocketCommandFunction(machineid, new SocketCommand { protcol = "usb" });
				return Task.FromResult(SendResult.OFFLINE);
			}
			finally
			{
				if (handle != IntPtr.Zero)
				{
					CloseHandle(handle);
				}
			}
		}
	}
}
