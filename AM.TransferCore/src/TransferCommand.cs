/*
 * Message types for transfer commands: a command code paired with a JSON body string, event
 * arguments carrying a read-only command body plus a settable reply, and a response holding an
 * error code, message, log lines and an attachment string.
 */
using System;
using System.Collections.Generic;

namespace AM.TransferCore
{
    public class TransferCommand
    {
        public TransCmd Command { get; set; }

        public string CommandBodyJsonString { get; set; }
    }

    public class TransferCommandEventArgs : EventArgs
    {
        string cmdString = "";

        /// <summary>
        /// The body is fixed at construction and exposed only through the read-only CmdBody
        /// property.
        /// </summary>
        public TransferCommandEventArgs(string cmdString)
        {
            this.cmdString = cmdString;
        }

        public string CmdBody
        {
            get { return cmdString; }
        }

        public string ResponseData { get; set; }
    }

    public class TransferResponse
    {
        public TransferResponse()
        {
            // Logs starts as an empty list so entries can be added without a null check.
            Logs = new List<string>();
        }

        public int ErrCode { get; set; }

        public string ErrMessage { get; set; }

        public List<string> Logs { get; set; }

        public string ResponseAttach { get; set; }
    }
}
