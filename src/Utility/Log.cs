/*
 * 実行中の様子を標準出力に書くロガー。1 行に時刻とレベルとメッセージを書く。
 */
namespace BrivaVo.ConnectHub.Core.Utility
{
    public static class Log
    {
        public static readonly Logger logger = new Logger(Console.Out);

        public class Logger
        {
            private readonly TextWriter _writer;

            public Logger(TextWriter writer)
            {
                _writer = writer;
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            private void Write(string level, string message)
            {
                // Locking on the writer keeps lines from concurrent threads whole, and every
                // Logger given the same writer shares this lock.
                lock (_writer)
                {
                    // Each line holds the local time to milliseconds, then the level in brackets,
                    // then the message as given.
                    _writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
                }
            }
        }
    }
}
