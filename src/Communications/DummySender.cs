/*
 * Sender that never accepts a command, so SendingQueue never selects it.
 */
using BrivaVo.Common;
using System.Threading.Tasks;
using static BrivaVo.Common.Constants;

namespace BrivaVo.ConnectHub.Core.Communications {
    public class DummySender : ISender {
        public bool IsSupported(string machineid, SocketCommand command) {
            return false;
        }
        public Task<SendResult> Send(string machineid, SocketCommand command) {
            return Task.FromResult(SendResult.NO_ERROR);
        }
    }
}
