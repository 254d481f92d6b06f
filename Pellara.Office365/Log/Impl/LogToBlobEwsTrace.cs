namespace Pellara.Office365.Log.Impl
{
    /// <summary>
    /// Adds nothing to LogToBlob.
    /// </summary>
    internal class LogToBlobEwsTrace : LogToBlob
    {
    }

    /// <summary>
    /// The message info.
    /// </summary>
    internal class MessageInfo
    {
        /// <summary>
        /// The is write log.
        /// </summary>
        public bool IsWriteLog;

        /// <summary>
        /// The message.
        /// </summary>
        public string Message;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageInfo" /> class.
        /// </summary>
        /// <param name="msg">
        /// The message.
        /// </param>
        /// <param name="isWriteToLog">
        /// The is write to log.
        /// </param>
        public MessageInfo(string msg, bool isWriteToLog)
        {
            this.Message = msg;
            this.IsWriteLog = isWriteToLog;
        }
    }
}
