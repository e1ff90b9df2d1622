/*
 * Runs EventScheduler with OfflineHub, which points the SQLite store at a temporary folder and
 * lets the D2C function be swapped. The other members of OfflineHub throw when called. One test
 * forces the splash stage to NO_CERTIFICATE and checks that the next SplashProcess call starts
 * again at certificate checking and ends. The other starts the periodic process with a D2C call
 * that always fails and checks that the test process keeps running.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub.Core.Commander;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using BrivaVo.ConnectHub.Core.Interface.Model;
using BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub.Core.Scheduler;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Core
{
    public class SplashTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Pooled connections can keep hub.db open, and then deleting the folder would fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task CallAfterMissingCertificateChecksItAgain()
        {
            // この機械のルートストアには証明書があるので、前回の呼び出しが NO_CERTIFICATE で
            // 終わった状態を直接作る
            var scheduler = new EventScheduler(new OfflineHub(_folder));
            // The stage is set through reflection, since the test cannot otherwise reach the
            // NO_CERTIFICATE stage on this machine.
            typeof(EventScheduler).GetProperty(nameof(EventScheduler.SplashStage))!.SetValue(scheduler, EventScheduler.SplashProcessStage.NO_CERTIFICATE);
            var stages = new List<EventScheduler.SplashProcessStage>();
            // Each change notification records the current stage. The first recorded stage must be
            // CHECK_CERTIFICATE.
            scheduler.PropertyChanged += (sender, e) => stages.Add(scheduler.SplashStage);

            // 次の呼び出しは証明書の確認に戻り、回り続けずに終わる（その先はこの機械の証明書しだい）
            var again = Task.Run(() => scheduler.SplashProcess(false));
            // WhenAny returns the call itself only if it ends within 10 seconds. Otherwise it
            // returns the delay, and Assert.Same fails.
            Assert.Same(again, await Task.WhenAny(again, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(EventScheduler.SplashProcessStage.CHECK_CERTIFICATE, stages[0]);
        }

        [Fact]
        public async Task PeriodicLoopWhoseCloudCallThrowsLeavesTheProcessRunning()
        {
            // オンラインの開始はサインインの確認で止まる（アカウントを持たない相手）が、オンラインのまま
            var called = new TaskCompletionSource();
            var scheduler = new EventScheduler(new OfflineHub(_folder, request =>
            {
                called.TrySetResult();
                return Task.FromException<JObject>(new HttpRequestException("no route"));
            }));
            // Going online reaches GetAccountManagerInterface, which throws
            // InvalidOperationException. That exception reaches the caller directly.
            await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.SplashProcess(true));

            // ハブのバージョン確認の例外はタスクに残り、プロセスを落とさない
            scheduler.StartPeriodicProcess();
            await called.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The short wait leaves time for the periodic task to meet the failed D2C call. A
            // crash from that exception would take the test run down with it.
            await Task.Delay(500);
        }

        /// <summary>
        /// オフラインで証明書の確認までに届く部品だけを持つ相手
        /// </summary>
        private sealed class OfflineHub(string folder, Func<JObject, Task<JObject>>? d2c = null) : IEventSchedulerInitializer, ISQLiteAccessorInitializer
        {
            public string GetFolderPath() => folder;

            public string GetDBFileName() => "hub.db";

            /// <summary>
            /// The hub passes itself as the initializer, so the database lands in the test folder
            /// under the name hub.db.
            /// </summary>
            public ILocalResourceAccessor GetSQLiteAccessorInstance() => new SQLiteAccessor(this);

            // クラウドに届かないときの D2C の答え
            public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => d2c ?? (request => Task.FromResult(new JObject()));

            public IAccountManager GetAccountManagerInterface() => throw new InvalidOperationException();

            public DLLManager GetDllManagerInstance() => throw new InvalidOperationException();

            public PrinterCommander GetPrinterCommanderInstance() => throw new InvalidOperationException();
        }
    }
}
