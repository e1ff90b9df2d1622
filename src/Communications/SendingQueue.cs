/*
 * Queues socket commands per machine id and sends them one at a time per machine from a background
 * polling loop. GetEnqueueFunction lazily creates a queue and a gate timer for a machine and
 * returns the enqueue delegate; the loop takes one command from each machine whose gate is open,
 * gives it to the first sender that supports it, and closes the gate until that send finishes and
 * a 50 ms pause has passed. Different machines are served concurrently.
 */
using BrivaVo.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using BrivaVo.ConnectHub.Core.Dlls;

namespace BrivaVo.ConnectHub.Core.Communications {
    public sealed class SendThreadTimer {
        /// <summary>
        /// Starts true so a new machine's first command can go out at once.
        /// </summary>
        private bool timeout = true;
        private System.Timers.Timer? _timer;

        public bool IsTimeout() {
            return timeout;
        }
        /// <summary>
        /// Closes the gate and prepares a fresh one-shot timer without starting it; StartTimer runs
        /// it once the send completes.
        /// </summary>
        public void ResetTimer() {
            timeout = false;
            _timer = new System.Timers.Timer {
                Interval = 50,  // 50ms
                AutoReset = false
            };
            _timer.Elapsed += (sender, e) => {
                // Only the current timer may reopen the gate, so an older timer replaced by
                // ResetTimer cannot end a newer wait.
                if (object.Equals(sender, _timer)) {
                    timeout = true;
                }
            };
            _timer.Stop();
        }
        public void StartTimer() {
            if (_timer != null)
                _timer.Start();
        }
        public void StopTimer() {
            if (_timer != null) {
                _timer.Stop();
            }
        }
    }

    public sealed class SocketCommandQueue {
        private ConcurrentQueue<SocketCommand> commandList = new ConcurrentQueue<SocketCommand>();
        /// <summary>
        /// コマンドキュー系処理
        /// </summary>
        /// <param name="command"></param>
        /// <returns>常にtrue</returns>
        /// <remarks>任意の数のキューを保持することを想定したつくり</remarks>
        public bool Enqueue(SocketCommand command) {
            commandList.Enqueue(command);
            return true;
        }

        public SocketCommand Dequeue() {
            SocketCommand command;
            commandList.TryDequeue(out command);

            // An empty queue yields a new blank command rather than null.
            return command ?? new SocketCommand();
        }

        public bool IsEmpty() {
            return commandList.IsEmpty;
        }
    }


    public class SendingQueue {
        /// <summary>
        /// Both dictionaries are keyed by machine id and filled together in GetEnqueueFunction.
        /// </summary>
        private ConcurrentDictionary<string, SendThreadTimer> threadTimers = new ConcurrentDictionary<string, SendThreadTimer>();
        private ConcurrentDictionary<string, SocketCommandQueue> queues = new ConcurrentDictionary<string, SocketCommandQueue>();
        private List<ISender> senders;
        private Action<string, SendResult> _setSendResult;
        public SendingQueue(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction, Func<string, string?> symbolGetFunction, Action<string, SendResult> setSendResult, Func<DLLManager> dllManagerGetFunction) {
            _setSendResult = setSendResult;
            // Order matters: SendThread uses the first sender whose IsSupported accepts a command.
            senders = new List<ISender> {
                new DummySender(),
                new SNMPSender(processSocketCommandFunction, ipAddressGetFunction),
                new UICommandSender(processSocketCommandFunction, ipAddressGetFunction),
                new RemoteCommandSender(processSocketCommandFunction, ipAddressGetFunction),
                new BulkDataSender(processSocketCommandFunction, ipAddressGetFunction),
                new PanelApkSender(processSocketCommandFunction, ipAddressGetFunction, dllManagerGetFunction),
                new EndianCheckSender(processSocketCommandFunction, ipAddressGetFunction),
                new USBSender(processSocketCommandFunction, symbolGetFunction),
                new USBDeviceIDSender(processSocketCommandFunction, symbolGetFunction),
            };
            // The polling loop starts at construction and has no exit.
            Task.Run(() => SendThread());
        }


        public Func<SocketCommand, Boolean>? GetEnqueueFunction(string machineid) {
            // TryAdd does nothing when another caller added the key first, so concurrent first
            // calls end up sharing one timer and one queue.
            if (!threadTimers.ContainsKey(machineid)) {
                threadTimers.TryAdd(machineid, new SendThreadTimer());
            }
            if (!queues.ContainsKey(machineid)) {
                queues.TryAdd(machineid, new SocketCommandQueue());
            }
            SocketCommandQueue? queue;
            if (!queues.TryGetValue(machineid, out queue)) {
                return null;
            }
            // Callers keep this delegate and push commands straight into the machine's queue.
            return queue.Enqueue;
        }


        private async void SendThread() {
            while (true) {
                await Task.Delay(10);
                foreach (var queue in queues) {
                    SendThreadTimer timer;
                    // A machine with a send in progress, or within 50 ms of its last one, is
                    // skipped this round.
                    if (threadTimers.TryGetValue(queue.Key, out timer) && timer.IsTimeout()) {
                        SocketCommandQueue socketCommandQueue = queue.Value;
                        if (socketCommandQueue != null) {
                            if (!socketCommandQueue.IsEmpty()) {
                                SocketCommand command = socketCommandQueue.Dequeue();
                                // Commands with an empty protcol are dropped unsent.
                                if (command.protcol != string.Empty) {
                                    foreach (var sender in senders) {
                                        if (sender != null) {
                                            if (sender.IsSupported(queue.Key, command)) {
                                                // Closing the gate before starting the send keeps a
                                                // machine's commands strictly in order; a command no
                                                // sender supports is dropped and leaves the gate
                                                // open.
                                                timer.ResetTimer();

                                                // The send is not awaited so the loop can serve
                                                // other machines; the result is reported and the 50
                                                // ms timer started only afterwards.
                                                _ = Task.Run(async () => {
                                                    try {
                                                        SendResult result = await sender.Send(queue.Key, command);
                                                        _setSendResult(queue.Key, result);
                                                    }
                                                    finally {
                                                        // 送り手が例外を投げても次のコマンドへ進む
                                                        timer.StartTimer();
                                                    }
                                                });
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
