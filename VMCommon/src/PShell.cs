using System;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace VMCommon
{
    /// <summary>
    /// Small PowerShell helpers of the exporters: where a log line comes from, and the real target of a path that
    /// may be a link.
    /// </summary>
    public static class PShell
    {
        /// <summary>File name of the calling method's source (empty when the build has no line information).</summary>
        public static string CurrentFile()
        {
            return new StackFrame(1, true).GetFileName() ?? "";
        }

        public static int CurrentLine()
        {
            return new StackFrame(1, true).GetFileLineNumber();
        }

        /// <summary>
        /// The path a link points at (the path itself when it is no link), asked of the host behind the connection
        /// (null: the local machine). "Error:..." when the path cannot be read.
        /// </summary>
        public static string GetTruthPath(WSManConnectionInfo connect, string path)
        {
            try
            {
                using (Runspace runspace = connect == null ? RunspaceFactory.CreateRunspace() : RunspaceFactory.CreateRunspace(connect))
                {
                    runspace.Open();
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        ps.AddScript("$i=Get-Item -LiteralPath '" + path.Replace("'", "''") + "';if($i.LinkType){$i.Target}else{$i.FullName}");
                        var output = ps.Invoke();
                        if (ps.Streams.Error.Count > 0)
                            return "Error:" + ps.Streams.Error[0].ToString();
                        var target = output.Where(o => o != null).Select(o => o.ToString()).LastOrDefault();
                        return string.IsNullOrEmpty(target) ? "Error:no target for " + path : target;
                    }
                }
            }
            catch (Exception ex)
            {
                return "Error:" + ex.Message;
            }
        }
    }
}
