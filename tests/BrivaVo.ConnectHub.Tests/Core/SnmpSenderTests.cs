/*
 * Runs SNMPSender against a UDP agent on port 161 of a loopback address that sends back a
 * hand-built SNMPv1 GetResponse. The tests check the encoded OID in the request, the octet string
 * handed to the callback, and the results for an unusable address and for an agent that never
 * answers.
 */
using System.Net;
using System.Net.Sockets;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Communications;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Core
{
    public class SnmpSenderTests
    {
        private static readonly SocketCommand Get = new() { protcol = "snmp", data = new JObject { ["mib"] = "1.3.6.1.2.1.1.1.0" } };

        /// <summary>
        /// Writes the length as a single byte, the BER short form. That holds only for bodies of at
        /// most 127 bytes, which all bodies here are.
        /// </summary>
        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var body = parts.SelectMany(x => x).ToArray();
            return [tag, (byte)body.Length, .. body];
        }

        [Theory]
        [InlineData("1.3.6.1.2.1.1.1.0")]
        [InlineData(".1.3.6.1.2.1.1.1.0")]
        public async Task GetGivesTheOctetStringExactly(string mib)
        {
            byte[] request = [];
            using var agent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.10"), 161));
            // A 10-second receive timeout keeps the agent thread from blocking forever if no
            // request comes.
            agent.Client.ReceiveTimeout = 10000;
            var answer = Task.Factory.StartNew(() =>
            {
                IPEndPoint? from = null;
                request = agent.Receive(ref from);
                // SNMPv1 GetResponse: version, community, PDU(request-id, error-status, error-index, varbinds)
                var varbind = Tlv(0x30, Tlv(0x06, [0x2B, 6, 1, 2, 1, 1, 1, 0]), Tlv(0x04, "BV-Printer 1.2"u8.ToArray()));
                var pdu = Tlv(0xA2, Tlv(0x02, [0, 0, 0, 1]), Tlv(0x02, [0]), Tlv(0x02, [0]), Tlv(0x30, varbind));
                agent.Send(Tlv(0x30, Tlv(0x02, [0]), Tlv(0x04, "public"u8.ToArray()), pdu), from);
            }, TaskCreationOptions.LongRunning);
            SocketCommand? got = null;
            var sender = new SNMPSender((id, c) => got = c, id => IPAddress.Parse("127.0.0.10"));

            // The MIB is given with and without a leading dot. Both must give the same encoding.
            Assert.Equal(SendResult.NO_ERROR, await Task.Run(() => sender.Send("m1", new SocketCommand { protcol = "snmp", data = new JObject { ["mib"] = mib } })));
            await answer;
            // The last 12 bytes are the varbind: tag 6 with length 8 for the OID, then tag 5 with
            // length 0, an empty NULL value. The leading 1.3 is encoded as the one byte 0x2B,
            // which is 40 × 1 + 3 = 43.
            Assert.Equal(new byte[] { 6, 8, 0x2B, 6, 1, 2, 1, 1, 1, 0, 5, 0 }, request[^12..]);
            Assert.Equal("BV-Printer 1.2", got?.data as string);
        }

        [Fact]
        public async Task OfflineOrSilentMachineGivesNoText()
        {
            var calls = new List<SocketCommand>();
            // IPAddress.Any as the machine address yields OFFLINE before any send, and the
            // callback is never called.
            var offline = new SNMPSender((id, c) => calls.Add(c), id => IPAddress.Any);
            Assert.Equal(SendResult.OFFLINE, await offline.Send("m1", Get));
            Assert.Empty(calls);

            var silent = new SNMPSender((id, c) => calls.Add(c), id => IPAddress.Parse("127.0.0.11"));
            Assert.Equal(SendResult.NO_RESPONSE, await Task.Run(() => silent.Send("m1", Get)));
            Assert.Null(Assert.Single(calls).data);
        }
    }
}
