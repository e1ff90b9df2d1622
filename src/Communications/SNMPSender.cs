/*
 * Handles commands whose protocol is "snmp". It resolves the machine's address through the
 * injected lookup, reads the dotted OID and an optional community from the command's JSON data,
 * and issues an SNMP get through SNMPProtocol.Get. GetMibData walks the raw reply by reading ASN.1
 * length bytes at fixed offsets plus any accumulated long-form extras, and the trailing value
 * bytes are decoded as UTF-8. Either way the host callback is invoked: with an empty command of
 * the same protocol when no reply arrived, or with one carrying the decoded text, and the matching
 * SendResult is returned.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications
{
	public class SNMPSender : ISender
	{
		private readonly Action<string, SocketCommand> _processSocketCommandFunction;
		private readonly Func<string, IPAddress> _ipAddressGetFunction;

		public SNMPSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
		{
			_processSocketCommandFunction = processSocketCommandFunction;
			_ipAddressGetFunction = ipAddressGetFunction;
		}

		public bool IsSupported(string machineid, SocketCommand command)
		{
			return command.protcol == "snmp";
		}

		public Task<SendResult> Send(string machineid, SocketCommand command)
		{
			IPAddress ip = _ipAddressGetFunction(machineid);
			// An all-zero address from the lookup means the machine counts as offline, so no
			// packet is sent and the callback is not invoked.
			if(ip.Equals(IPAddress.Any))
			{
				return Task.FromResult(SendResult.OFFLINE);
			}

			// Anything other than a JSON object in data, including null, returns NO_RESPONSE
			// without notifying the callback; so does an object lacking "mib".
			if(command.data is not JObject data) return Task.FromResult(SendResult.NO_RESPONSE);

			if (data.ContainsKey("mib"))
			{
				var community = "";
				if (data.ContainsKey("community"))
				{
					community = BrivaVo.Common.Utility.JsonParser.ToObject<string>(data["community"]) ?? String.Empty;
				}

				string mib = BrivaVo.Common.Utility.JsonParser.ToObject<string>(data["mib"]);
				uint[] arrMib = mib?.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToUInt32(x)).ToArray() ?? Array.Empty<uint>();

				var byteRspn = new byte[1024];
				var retryCount = 3;
				var isResponsed = false;
				int recvByteNum = 0;
				// The pre-decrement runs the body only twice for a count of 3 (3 to 2, 2 to 1,
				// then 1 to 0 stops). Get returns -1 on a send or receive socket failure, so any
				// other value ends the loop.
				while (--retryCount > 0)
				{
					recvByteNum = SNMPProtocol.Get(byteRspn, ip, "get", arrMib, community, 2000, 2000);
					if (recvByteNum != -1)
					{
						isResponsed = true;
						break;
					}
				}

				if (!isResponsed)
				{
					_processSocketCommandFunction(machineid, new SocketCommand { protcol = command.protcol });
					return Task.FromResult(SendResult.NO_RESPONSE);
				}
				else
				{
					var mibBytes = new byte[1024];
					// GetMibData replaces the array through ref, so mibBytes ends up empty when
					// the reply is too short to parse.
					GetMibData(ref mibBytes, byteRspn, recvByteNum);

					var dataStr = Encoding.UTF8.GetString(mibBytes);
					_processSocketCommandFunction(machineid, new SocketCommand { protcol = command.protcol, data = dataStr });
					return Task.FromResult(SendResult.NO_ERROR);
				}
			}
			return Task.FromResult(SendResult.NO_RESPONSE);
		}

		private void GetMibData(ref byte[] mibBytes, byte[] recvBytes, int recvByteNum)
		{
			// anyidsが現れるまでのバイト数は不明なので、解析しながら進める

			int limit = Math.Min(Math.Max(recvByteNum, 0), recvBytes.Length);
			mibBytes = Array.Empty<byte>();

			// SEQUENCE (SNMP Message)。以下8バイトは必ず固定的
			// 30 xx 02 01 00 04 xx 70 75 62 6C 69 63 (32バイト)
			if (!TryReadByte(recvBytes, limit, 1, out var lengthByte)) return;
			// A length byte above 0x80 is in long form, where its low bits count the further
			// length bytes that follow; that count shifts every later offset. E.g. 0x81 adds 1,
			// while 0x30 or 0x80 adds 0.
			var messageExtraLength = (SNMPProtocol.ASN_LONG_LEN < lengthByte) ? lengthByte - SNMPProtocol.ASN_LONG_LEN : 0;
			if (!TryReadByte(recvBytes, limit, 3 + messageExtraLength, out var versionLength)) return;
			int startpos = messageExtraLength + versionLength;
			if (!TryReadByte(recvBytes, limit, 5 + startpos, out var communityLength)) return;
			startpos += communityLength;

			// GetResponse-PDU
			// xx xx xx xx 02 01 00 04 01 00 30 xx xx xx
			if (!TryReadByte(recvBytes, limit, 7 + startpos, out lengthByte)) return;
			var pduExtraLength = (SNMPProtocol.ASN_LONG_LEN < lengthByte) ? lengthByte - SNMPProtocol.ASN_LONG_LEN : 0;
			startpos += pduExtraLength;

			// request-id
			if (!TryReadByte(recvBytes, limit, 9 + startpos, out var requestIdLength)) return;
			startpos += requestIdLength;

			// error-status
			if (!TryReadByte(recvBytes, limit, 11 + startpos, out var errorStatusLength)) return;
			startpos += errorStatusLength;

			// error-index
			if (!TryReadByte(recvBytes, limit, 13 + startpos, out var errorIndexLength)) return;
			startpos += errorIndexLength;

			// varbind-list
			if (!TryReadByte(recvBytes, limit, 15 + startpos, out var varbindListLengthByte)) return;
			var varbindListExtraLength = (SNMPProtocol.ASN_LONG_LEN < varbindListLengthByte) ? varbindListLengthByte - SNMPProtocol.ASN_LONG_LEN : 0;
			startpos += varbindListExtraLength;

			// varbind
			if (!TryReadByte(recvBytes, limit, 17 + startpos, out var varbindLengthByte)) return;
			var varbindExtraLength = (SNMPProtocol.ASN_LONG_LEN < varbindLengthByte) ? varbindLengthByte - SNMPProtocol.ASN_LONG_LEN : 0;
			startpos += varbindExtraLength;

			// anyids
			if (!TryReadByte(recvBytes, limit, 19 + startpos, out var oidLength)) return;
			startpos += oidLength;
			if (!TryReadByte(recvBytes, limit, 21 + startpos, out lengthByte)) return;
			var valueExtraLength = (SNMPProtocol.ASN_LONG_LEN < lengthByte) ? lengthByte - SNMPProtocol.ASN_LONG_LEN : 0;
			startpos += valueExtraLength;

			// 取りたいmib情報は残りだけ
			int mibdatapos = (22 + startpos);
			if (mibdatapos > limit) return;
			// The value runs from mibdatapos to the end of the received datagram, e.g. with
			// recvByteNum 40 and mibdatapos 30 it is bytes 30 to 39.
			var mibdatalen = recvByteNum - mibdatapos;
			int mibdataend = Math.Min(mibdatapos + mibdatalen, recvBytes.Length);
			// 多めにデータをもらっている可能性があるので、オーバーする情報を省いて取る。普通ではない、めったにないことだが。。
			mibBytes = recvBytes[new Range(mibdatapos, mibdataend)];
		}

		/// <summary>
		/// Returns the byte at pos as a short only when pos lies in [0, limit). Otherwise value
		/// stays 0 and the false result makes GetMibData stop early.
		/// </summary>
		private static bool TryReadByte(byte[] bytes, int limit, int pos, out short value)
		{
			value = 0;
			if (pos < 0 || pos >= limit) return false;
			value = Convert.ToInt16(bytes[pos]);
			return true;
		}
	}
}
