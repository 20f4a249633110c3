/*
 * Converts one virtual disk by running Convert-VHD through PSHelper, passing the Percent event,
 * this file's share of the total size and the current task so progress and status can be reported.
 * The outcome is written onto the shared CopyContext: Success, ErrorMessage, Cancel, the task's
 * CopyFiles and, on an exception, the task status and Logs. Set strShareConn before calling
 * ConvertWithProgress to run a share-connection command ahead of the conversion.
 */
using WELBELOR.HyperV.Common;
using Newtonsoft.Json;
using System;
using System.Management;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;

namespace WELBELOR.HyperV.API
{
    public class VhdConverter
    {
        /// <summary>
        /// Convert Process (output)
        /// </summary>
        public event EventHandler Percent = null;

        private CopyContext copyContext;
        private decimal filePercent = 0;
        /// <summary>
        /// PowerShell text put before the conversion command, joined with a semicolon. When it is
        /// empty, the command gets a null connection instead of Context.Connect.
        /// </summary>
        public string strShareConn = "";
        public string ShareName = "";
        public string SharePath = "";
        private BackupContext Context = null;

        public VhdConverter(BackupContext context, CopyContext copyContext)
        {
            this.Context = context;
            this.copyContext = copyContext;
            // This file's fraction of the whole copy, rounded to two decimals: 250 of 1000 gives
            // 0.25. The division throws when TotalSize is zero.
            filePercent = Math.Round(Convert.ToDecimal(copyContext.CurrentFileSize) / copyContext.TotalSize, 2);
        }

        public string Connect(string cfgDir)
        {
            return "";
        }

        /// <summary>
        /// Wraps the value in single quotes, doubling each apostrophe or typographic single quote
        /// so that PowerShell reads it literally.
        /// </summary>
        private static string QuotePS(string value)
        {
            var sb = new StringBuilder("'");
            foreach (var c in value ?? "")
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
                sb.Append(c);
            }
            return sb.Append('\'').ToString();
        }

        public void ConvertWithProgress(string sourcePath, string destinationPath, string parentPath = null)
        {
            try
            {
                 
                var scope = Context.ScopeWMI;
                var cmdText = "Convert-VHD -Path " + QuotePS(sourcePath) + " -DestinationPath " + QuotePS(destinationPath);
                // With a parent, the output is a differencing disk on that parent. Otherwise it is
                // a dynamic disk.
                if (!string.IsNullOrEmpty(parentPath))
                    cmdText = cmdText + " -ParentPath " + QuotePS(parentPath) + " -VHDType Differencing";
                else
                    cmdText += " -VHDType Dynamic";
                var connect = Context.Connect;
                if (!String.IsNullOrEmpty(strShareConn))
                {
                    cmdText = strShareConn + ";" + cmdText;
                }
                else
                {
                    connect = null;
                    scope = WmiHelper.Instance.GetScope(WmiHelper.NAMESPACE_HYPER_V2);
                }
                

                int vi = 0;
                vi = 0;
                // Makes up to 10 attempts. A non-empty result stops at once as a failure, marked
                // as cancelled when the task status is Deleted. An empty result counts only once
                // the destination file exists; otherwise it waits 2 seconds and runs the command
                // again. Ten misses leave Success false with no ErrorMessage set.
                do
                {
                    string strRet = PSHelper.ExecuteCommandWithProcess(connect, cmdText, Percent, filePercent, copyContext.CurrentTask);
                    if (!String.IsNullOrEmpty(strRet))
                    {
                        copyContext.Success = false;
                        if (copyContext.CurrentTask.TaskStatus == (int)Common.Constant.BackupTaskStatus.Deleted)
                        {
                            copyContext.Cancel = true;
                            copyContext.ErrorMessage = "task has been cancelled...";
                        }
                        else
                        {
                            copyContext.ErrorMessage = "[VhdConvert]"+strRet;
                        }
                        break;
                    }
                    else
                    {
                        if (System.IO.File.Exists(destinationPath))
                        {
                            copyContext.Success = true;
                            break;
                        }
                        else
                        {
                            copyContext.Success = false;
                            Thread.Sleep(2000);
                        }
                    }
                } while (++vi < 10);
                // Only a confirmed destination is added to the task's CopyFiles.
                if (copyContext.Success)
                {
                    copyContext.CurrentTask.CopyFiles.Add(destinationPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception marks both the copy and the whole task as failed.
                copyContext.Logs.Add("Copy exception: " + ex.Message);
                copyContext.CurrentTask.TaskStatus = (int)Common.Constant.BackupTaskStatus.Failed;
                copyContext.ErrorMessage = "Copy failed:"+ex.Message;
                copyContext.Success = false;
            }
        }
    }
}
