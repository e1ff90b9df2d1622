/*
 * Handles "remotecommand" commands whose data is a JSON object (the command name and its
 * argument). It connects over TCP to port 9501 of the machine, writes the object as one line of
 * JSON and reads one line of JSON back, which goes to the host callback as a new remotecommand.
 * Like SNMPSender, every failure also notifies the callback with an empty command of the same
 * protocol, so the model can answer its caller, and reports OFFLINE (NO_RESPONSE when the data or
 * the reply is not a JSON object).
 */
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class RemoteCommandSender : ISender
	{
		private const int REMOTE_COMMAND_PORT = 9501;

		private readonly Action<string, SocketCommand> ProcessSocket;
		private readonly Func<string, IPAddress> GetIPAddress;

		public RemoteCommandSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
		{
			ProcessSocket = processSocketCommandFunction;
			GetIPAddress = ipAddressGetFunction;
		}

		public bool IsSupported(string machineid, SocketCommand command)
		{
			return Equals(command.protcol, "remotecommand");
		}

		public async Task<SendResult> Send(string machineid, SocketCommand command)
		{
			if (command.data is not JObject request)
			{
				ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
				return SendResult.NO_RESPONSE;
			}

			var ip = GetIPAddress(machineid);
			if (ip == null || ip.Equals(IPAddress.Any))
			{
				ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
				return SendResult.OFFLINE;
			}

			try
			{
				// 接続は5秒、応答は20秒まで待つ
				using var tcpClient = new TcpClient();
				using (var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
				{
					await tcpClient.ConnectAsync(ip, REMOTE_COMMAND_PORT, connectTimeout.Token);
				}
				using var stream = tcpClient.GetStream();
				using var replyTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

				var line = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
				await stream.WriteAsync(line, replyTimeout.Token);

				using var reader = new StreamReader(stream, Encoding.UTF8);
				var reply = JsonParser.FromObject<JObject>(await reader.ReadLineAsync(replyTimeout.Token));
				if (reply == null)
				{
					ProcessSocket(machineid, new SocketCommand { protcol = command.protcol });
					return SendResult.NO_RESPONSE;
				}

				ProcessSocket(machineid, new SocketCommand
				{
					protcol = command.protcol,
					arrivalTime = DateTimeOffset.Now,
					data = reply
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
