/*
 * ネットワーク接続の確認
 */
namespace BrivaVo.ConnectHub.Core.Utility
{
    public static class Network
    {
        /// <summary>
        /// クライアントのベースアドレスが何らかの応答を返せば true。ベースアドレスがない、または届かなければ false
        /// </summary>
        public static async Task<bool> IsConnectedNetwork(HttpClient client)
        {
            if (client.BaseAddress == null)
            {
                return false;
            }
            try
            {
                // Only the headers are awaited, and the response is disposed unread, so any HTTP
                // status, even 404 or 500, counts as connected.
                using var response = await client.GetAsync(client.BaseAddress, HttpCompletionOption.ResponseHeadersRead);
                return true;
            }
            catch (Exception)
            {
                // A DNS failure, refused connection, timeout or cancellation gives false here
                // instead of an exception.
                return false;
            }
        }
    }
}
