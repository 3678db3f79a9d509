/*
 * Holds one packet's transaction id, command and data lines, plus an optional wait handle that the
 * writer sets once the packet is flushed or dropped after shutdown. Disposing closes that handle.
 */
namespace Ixrodor.Providers.P2P
{
    using System.Threading;

    /// <summary>
    /// 通信トランザクションです。
    /// </summary>
    internal class Transaction : DisposableImpl
    {
        /// <summary>
        /// コマンド識別子が指定されたコマンドを生成します。
        /// </summary>
        /// <param name="tid"></param>
        public Transaction(int tid)
        {
            this.TransactionId = tid;
        }

        /// <summary>
        /// シグナルを解放します。
        /// </summary>
        protected override void DisposeImpl()
        {
            // The handle is nulled after closing, so the writer's null checks skip it.
            if (Signal != null)
            {
                Signal.Close();
                Signal = null;
            }
        }

        /// <summary>
        /// 新しい Signal と結合します。
        /// </summary>
        public void PrepareSignal()
        {
            // Creates an unsignaled manual-reset event. It must be set up before the writer sends
            // the transaction for the writer to signal it.
            this.Signal = Chronos.CreateManualResetEvent(false);
        }

        public int TransactionId;
        public string Command;
        public string[] RequestData;
        public EventWaitHandle Signal;
    }
}
