/*
 * コンソールでのサインイン画面。認可URLを表示し、ブラウザーが戻された先のアドレスを標準入力から読む。
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;

namespace BrivaVo.ConnectHub
{
    /// <summary>
    /// Implements MSAL's custom web UI so sign-in works with console text: the user opens the
    /// printed address and pastes back the address the browser ends on.
    /// </summary>
    public class ConsoleWebUi : ICustomWebUi
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        public ConsoleWebUi(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            _output.WriteLine("Open this address in a browser and sign in:");
            _output.WriteLine(authorizationUri.AbsoluteUri);
            _output.WriteLine($"Then enter the address the browser was sent back to ({redirectUri.AbsoluteUri}...):");

            // End of input gives null here, and the check below rejects it just like an empty
            // line.
            var line = (await _input.ReadLineAsync(cancellationToken))?.Trim();
            if (string.IsNullOrEmpty(line) || !line.StartsWith(redirectUri.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                // HubConsole.SignIn catches any exception from sign-in and prints its message.
                throw new MsalClientException(MsalError.AuthenticationCanceledError, "No address of the redirect URI was entered.");
            }
            // The Uri constructor throws if the rest of the line isn't a valid URI.
            return new Uri(line);
        }
    }
}
