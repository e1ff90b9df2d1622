using System.Net;
using System.Net.Sockets;

namespace BrivaVo.ConnectHub.Tests.Core
{
    /// <summary>
    /// テスト側の TCP の相手: count 回だけ順に接続を受け、ストリームを handler に渡す。
    /// スレッドプールが混んでも遅れないよう、専用スレッドで同期的に答える。
    /// </summary>
    internal static class TestPeer
    {
        /// <summary>
        /// The listener is started before this returns, so a client can connect at once. With port
        /// 0 the real port is read back from LocalEndpoint.
        /// </summary>
        public static (int Port, Task Done) Serve(string address, int port, int count, Action<NetworkStream> handler)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            var run = Task.Factory.StartNew(() =>
            {
                for (int i = 0; i < count; i++)
                {
                    using var client = listener.AcceptTcpClient();
                    // A handler blocked on a read throws after 10 seconds instead of hanging. The
                    // using statement closes each connection once its handler returns.
                    client.ReceiveTimeout = 10000;
                    handler(client.GetStream());
                }
            }, TaskCreationOptions.LongRunning);
            async Task Finish()
            {
                try
                {
                    // If the handlers do not finish within 15 seconds, WaitAsync throws. The
                    // finally block still stops the listener so the port is freed.
                    await run.WaitAsync(TimeSpan.FromSeconds(15));
                }
                finally
                {
                    listener.Stop();
                }
            }
            return (((IPEndPoint)listener.LocalEndpoint).Port, Finish());
        }
    }
}
