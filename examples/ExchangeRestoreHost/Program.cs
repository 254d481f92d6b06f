// Does the native agent's part for the Exchange restore COM classes: creates RestoreForCom (user and password), or
// RestoreForComMFA (application and certificate) with --mfa, adds a listener that prints what the restore tells it, calls
// Restore with the data folder, the catalog folder and the restore XML read from a file, and prints the counters and
// CompleteStatus (0 failed, 1 success, 2 partial success).
//
// Command line: ExchangeRestoreHost.exe [--mfa] [--cancel <n>] <data folder> <catalog folder> <restore xml file>
//   --cancel <n>: the listener answers the n-th cancel check, and every later one, with true (the user cancels the job).
using System;
using System.IO;
using Pellara.Office365.Exchange.Com;
using Pellara.Office365.Exchange.Com.Impl;

namespace ExchangeRestoreHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool mfa = false;
            int cancelAt = 0;
            int first = 0;
            for (; first < args.Length && args[first].StartsWith("--"); first++)
            {
                if (args[first] == "--mfa")
                {
                    mfa = true;
                }
                else if (args[first] == "--cancel" && first + 1 < args.Length)
                {
                    cancelAt = int.Parse(args[++first]);
                }
            }
            if (args.Length - first != 3)
            {
                Console.Error.WriteLine("usage: ExchangeRestoreHost [--mfa] [--cancel <n>] <data folder> <catalog folder> <restore xml file>");
                return 2;
            }

            IRestore restore = mfa ? (IRestore)new RestoreForComMFA() : new RestoreForCom();
            restore.AddListener(new Listener(cancelAt));
            restore.Restore(args[first], args[first + 1], File.ReadAllText(args[first + 2]), 0, 0);

            Console.WriteLine("CompleteStatus: {0}", restore.CompleteStatus);
            Console.WriteLine("TotalMailboxCount: {0}", restore.TotalMailboxCount);
            Console.WriteLine("TotalFolderCount: {0}", restore.TotalFolderCount);
            Console.WriteLine("TotalItemCount: {0}", restore.TotalItemCount);
            Console.WriteLine("TotalItemSize: {0}", restore.TotalItemSize);
            Console.WriteLine("TotalFailedCount: {0}", restore.TotalFailedCount);
            Console.WriteLine("TotalSkipItemCount: {0}", restore.TotalSkipItemCount);
            Console.WriteLine("TotalSkipFolderCount: {0}", restore.TotalSkipFolderCount);
            return 0;
        }

        private class Listener : IProgressEvent
        {
            private readonly int _cancelAt;
            private int _checks;

            public Listener(int cancelAt)
            {
                _cancelAt = cancelAt;
            }

            public void OnReportTransferDataSize(int writeSize)
            {
                Console.WriteLine("transferred: {0} bytes", writeSize);
            }

            public void OnProgressChanged(int phase, double progressPercent, string message, string displayName, int index, int totalCount)
            {
                Console.WriteLine("progress: phase 0x{0:X}, {1:0.#}%, {2} ({3} of {4}): {5}", phase, progressPercent, displayName, index, totalCount, message);
            }

            public bool CheckJobCanceled()
            {
                _checks++;
                bool cancel = _cancelAt > 0 && _checks >= _cancelAt;
                if (cancel)
                {
                    Console.WriteLine("cancel check {0}: canceled", _checks);
                }
                return cancel;
            }

            public void OnShowMessageToActiveLog(int logType, int messageId, string message, string arg1, string arg2, string arg3)
            {
                Console.WriteLine("activity log: type {0}, id {1}: {2}", logType, messageId, message);
            }
        }
    }
}
