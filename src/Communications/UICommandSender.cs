/*
 * Handles "uicommand" commands that carry a byte array. It connects over TCP to port 9500 of the
 * machine, prefixes the payload with a size byte and the local IPv4 address, writes it, and reads
 * until a chunk ends in a zero byte with nothing more pending. A trimmed "ACK" reply simply
 * returns NO_ERROR, "NACK" is turned into an error notification built from the original command,
 * and any other reply minus its last byte goes to the host callback as a new uicommand. Every
 * failure closes what was opened and reports OFFLINE.
 */
using BrivaVo.Common;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class UICommandSender : ISender
	{
		private readonly Action<string, SocketCommand> ProcessSocket;
		private readonly Func<string, IPAddress> GetIPAddress;

		public UICommandSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
		{
			ProcessSocket = processSocketCommandFunction;
			GetIPAddress = ipAddressGetFunction;
		}


		public bool IsSupported(string machineid, SocketCommand command)
		{
			return Equals(command.protcol, "uicommand");
		}

		public Task<SendResult> Send(string machineid, SocketCommand command)
		{
			TcpClient? tcpClient = null;
			NetworkStream? stream = null;
			MemoryStream? memoryStream = null;

			try
			{
				var cmd = Array.Empty<byte>();
				if (command.data is byte[] dataByte)
				{
					cmd = dataByte;
				}
				else
				{
					return Task.FromResult(SendResult.OFFLINE);
				}


				tcpClient = new TcpClient();

				// starts async connecting
				var ip = GetIPAddress(machineid);
				if (ip.Equals(IPAddress.Any))
				{
					tcpClient.Close();
					return Task.FromResult(SendResult.OFFLINE);
				}
				var result = tcpClient.BeginConnect(ip, 9500, null, null);

				// waits for 5 second max
				var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

				if (!success)
				{
					throw new Exception("Failed to connect.");
				}

				// ends connecting
				tcpClient.EndConnect(result);

				// get network stream
				stream = tcpClient.GetStream();
				stream.ReadTimeout = 1000; // 1 seconds
				stream.WriteTimeout = 1000; // 1 seconds

				IPAddress clientIP = IPAddress.Any;
				if (tcpClient.Client.LocalEndPoint is IPEndPoint ipEndPoint)
				{
					clientIP = ipEndPoint.Address;
				}

				// IP address of client
				var ipBytes = clientIP.MapToIPv4().ToString().Split('.');
				var ipNums = new byte[] { byte.Parse(ipBytes[0]), byte.Parse(ipBytes[1]), byte.Parse(ipBytes[2]), byte.Parse(ipBytes[3]) };

				// command body
				byte size = (byte)(cmd.Length + ipNums.Length);
				var packet = new byte[size + 1];
				packet[0] = size;	//size
				ipNums.CopyTo(packet, 1);
				cmd.CopyTo(packet, (1 + ipNums.Length));

				// write data to stream
				stream.Write(packet, 0, packet.Length);

				// receives data
				memoryStream = new MemoryStream();
				var chunk = new byte[256];
				var readCount = 0;
				// Reading stops on a zero-length read, or once a chunk's last byte is zero with no
				// data pending. A read exceeding the 1 s timeout throws and is reported as
				// OFFLINE.
				do
				{
					readCount = stream.Read(chunk, 0, chunk.Length);
					if (readCount == 0)
					{
						break;
					}
					memoryStream.Write(chunk, 0, readCount);
				}
				while (stream.DataAvailable || chunk[readCount - 1] != 0);

				byte[] received = new byte[(int)memoryStream.Length];
				// GetBuffer can be longer than the written data, so only Length bytes are copied.
				Array.Copy(memoryStream.GetBuffer(), received, received.Length);
				var ack = System.Text.Encoding.UTF8.GetString(received, 0, received.Length);
				ack = ack.TrimEnd('\0');

				tcpClient.Close();
				stream.Close();
				memoryStream.Close();

				if (ack == "ACK")
				{
					return Task.FromResult(SendResult.NO_ERROR);
				}

				// コマンドエラーが起きた場合はエラーフラグとエラーコードを付けて通知する
				if (ack == "NACK")
				{
					// Modifies the caller's command and its byte array in place before forwarding
					// them to the callback.
					cmd[0] |= 0x20;
					var errorCode = new byte[] { 0xFF, 0xFF };
					command.data = cmd.Concat(errorCode).ToArray();
					command.arrivalTime = DateTimeOffset.Now;
					ProcessSocket(machineid, command);
					return Task.FromResult(SendResult.NO_ERROR);
				}

				// 応答データを通知する
				var reply = new byte[received.Length - 1];
				Array.Copy(received, reply, reply.Length);
				var replyCommand = new SocketCommand
				{
					protcol = "uicommand",
					arrivalTime = DateTimeOffset.Now,
					data = reply
				};
				ProcessSocket(machineid, replyCommand);

				return Task.FromResult(SendResult.NO_ERROR);

			}
			catch (ArgumentNullException)
			{
				return Task.FromResult(SendResult.OFFLINE);
			}
			catch (SocketException)
			{
				if (tcpClient != null)
				{
					tcpClient.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				if (memoryStream != null)
				{
					memoryStream.Close();
				}

				return Task.FromResult(SendResult.OFFLINE);
			}
			catch (Exception)
			{
				if (tcpClient != null)
				{
					tcpClient.Close();
				}
				if (stream != null)
				{
					stream.Close();
				}
				if (memoryStream != null)
				{
					memoryStream.Close();
				}

				return Task.FromResult(SendResult.OFFLINE);
			}
		}
	}
}
