/*
 * Carries an operation's error code and text, a path, an image size and log lines; Logs starts as
 * an empty list.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.Common
{
    public class RTResponse
    {
        public RTResponse()
        {
            Logs = new List<string>();
        }
        public int IError { get; set; }
        public string ErrText { get; set; }
        public string Path { get; set; }

        public long ImageSize { get; set; }

        public List<string> Logs { get; set; }
    }
}
