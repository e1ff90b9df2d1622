/*
 * Handles "endiancheck" commands, which ask a printer for its byte order. It connects over TCP to
 * port 9502 of the machine and writes the 32-bit value 0x01020304 in network order; the printer
 * answers with the same value written in its own order. The answer goes to the host callback as an
 * endiancheck command whose data is "big" or "little". A reply that is neither, or any failure,
 * notifies an empty command of the same protocol and reports NO_RESPONSE or OFFLINE.
 */
using BrivaVo.Common;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class EndianCheckSender : ISender
	{
		private const int ENDIAN_CHECK_PORT = 9502;

		private static readonly byte[] CHECK_VALUE = { 0x01, 0x02, 0x03, 0x04 };

		private readonly Action<string, SocketCommand> ProcessSocket;
		private readonly Func<string, IPAddress> GetIPAddress;

		public EndianCheckSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
		{
			ProcessSocket = processSocketCommandFunction;
			GetIPAddress = ipAddressGetFunction;
		}

		public bool IsSupported(string machineid, SocketCommand command)
		{
			return Equals(command.protcol, "endiancheck");
		}

		public async Task<SendResult> Send(string machineid, SocketCommand command)
		{
			var ip = GetIPAddress(machineid);
			if (ip == null || ip.Equals(IPAddress.Any))
			{
				ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
				return SendResult.OFFLINE;
			}

			try
			{
				using var tcpClient = new TcpClient();
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				await tcpClient.ConnectAsync(ip, ENDIAN_CHECK_PORT, timeout.Token);
				using var stream = tcpClient.GetStream();
				await stream.WriteAsync(CHECK_VALUE, timeout.Token);

				var reply = new byte[CHECK_VALUE.Length];
				await stream.ReadExactlyAsync(reply, timeout.Token);

				// 送った順のままならビッグエンディアン、逆順ならリトルエンディアン
				string? endian = null;
				if (reply.SequenceEqual(CHECK_VALUE))
				{
					endian = "big";
				}
				else if (reply.SequenceEqual(CHECK_VALUE.Reverse()))
				{
					endian = "little";
				}

				if (endian == null)
				{
					ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
					return SendResult.NO_RESPONSE;
				}
				ProcessSocket(machineid, new SocketCommand
				{
					protcol = command.protcol,
					arrivalTime = DateTimeOffset.Now,
					data = endian
				});
				return SendResult.NO_ERROR;
			}
			catch (Exception)
			{
				ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
				return SendResult.OFFLINE;
			}
		}
	}
}
