/*
 * Sends five commands for one machine through SendingQueue's enqueue function and checks that
 * those reaching the peer keep their order. The one without a protcol and the snmp one that throws
 * come between the UI commands, and they must not stop or reorder the later commands. The peer
 * takes three connections and records the last byte of each request.
 */
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Communications;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Core
{
    public class SendingQueueTests
    {
        [Fact]
        public async Task KeepsOneMachinesCommandsInOrder()
        {
            var arrived = new List<byte>();
            // Three connections are expected, one per uicommand. The peer records each request's
            // last byte, which here is the command's single data byte.
            var (_, done) = TestPeer.Serve("127.0.0.15", 9500, 3, s =>
            {
                var buffer = new byte[256];
                var count = s.Read(buffer);
                arrived.Add(buffer[count - 1]);
                s.Write("ACK\0"u8);
            });
            var results = new List<SendResult>();
            var allSent = new TaskCompletionSource();
            // The results callback can run off the test thread, so the list is locked. The task is
            // completed when the third result arrives.
            var queue = new SendingQueue((id, c) => { }, id => IPAddress.Parse("127.0.0.15"), id => null,
                (id, r) => { lock (results) { results.Add(r); if (results.Count == 3) allSent.SetResult(); } },
                () => throw new InvalidOperationException());

            var enqueue = queue.GetEnqueueFunction("m1")!;
            enqueue(new SocketCommand { protcol = "uicommand", data = new byte[] { 1 } });
            enqueue(new SocketCommand { data = new byte[] { 9 } });
            enqueue(new SocketCommand { protcol = "snmp", data = new JObject { ["mib"] = "x" } });  // 送り手が例外を投げる
            enqueue(new SocketCommand { protcol = "uicommand", data = new byte[] { 2 } });
            enqueue(new SocketCommand { protcol = "uicommand", data = new byte[] { 3 } });

            await done;
            await allSent.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The bytes 1, 2, 3 show the three UI commands reached the peer in the order they were
            // enqueued.
            Assert.Equal(new byte[] { 1, 2, 3 }, arrived);
            Assert.All(results, r => Assert.Equal(SendResult.NO_ERROR, r));
        }
    }
}
