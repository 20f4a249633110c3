/*
 * Rewrites virtual machine configuration (.vmx) and disk descriptor (.vmdk) text files so that
 * backed-up disk chains can be attached or restored from a new place. Most methods read a whole
 * file with ReadFileAllLines, change matching "key = value" lines and write the file back, and
 * SaveFileAllLines skips paths starting with "[". The Copy* methods get generations from
 * BackupTree.GetBackupHistory and walk them newest to oldest. They copy descriptors, hard-link the
 * -flat, -delta and -ctk data files through PowerShell with cmd mklink as fallback, then relink
 * parentFileNameHint and parentCID through ChangeParent and ChangeParentID.
 * ExecuteCommandWithProcess runs PowerShell scripts and gathers their errors through the static
 * dicErrors map that Error_DataAdded fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace GARVEVAN.SshIns
{
    /// <summary>
    /// Holds only static members; the one piece of shared state is dicErrors, which ties PowerShell
    /// error events to the call that started the script.
    /// </summary>
    public class InstantHelper
    {
        /// <summary>
        /// Rewrites each disk fileName line of the .vmx by position: the n-th line whose value ends
        /// in .vmdk gets tree.DiskNames[n], or tree.RestoreDiskNames[n] when RestoreSnapshotName is
        /// set. In that second case the restore descriptor's parentCID is also set to
        /// ditCID[DiskNames[n]]. Other lines are copied unchanged. Returns a message when a local
        /// config path is missing, otherwise an empty string. The lists must hold at least as many
        /// entries as there are matching lines, or the indexer throws.
        /// </summary>
        public static string ChangedConfigDiskName(BackupTree tree, string cfgFile, string spchar, Dictionary<string, string> ditCID)
        {
            // Paths beginning with "[" skip the local existence check; for them a failed read
            // gives no lines and SaveFileAllLines writes nothing, so the call ends without a
            // change.
            if (!cfgFile.StartsWith("[") && !File.Exists(cfgFile))
            {
                return "config file not exist:" + cfgFile;
            }
            string[] cfgLines = ReadFileAllLines(cfgFile);
            List<string> newCfgLines = new List<string>();
            int index = -1;
            foreach (var ln in cfgLines)
            {
                // IndexOf must be greater than zero, so the key has to follow a device prefix, as
                // in scsi0:0.fileName = "disk.vmdk"; a line that starts with .fileName is copied
                // unchanged.
                if (ln.IndexOf(".fileName = \"") > 0 && ln.EndsWith(".vmdk\""))
                {
                    // index counts matching lines only, starting at 0 for the first disk line, so
                    // the list entries must follow the order of the disk lines in the .vmx.
                    index++;
                    // ok and iLen locate the start of the quoted value: in 'scsi0:0.fileName =
                    // "a.vmdk"' ok points at "= \"" and ok + 3 is the first character of a.vmdk;
                    // the 2-character form covers "=\"" without a space.
                    int ok = ln.IndexOf("= \"");
                    int iLen = 3;
                    if (ok < 0)
                    {
                        ok = ln.IndexOf("=\"");
                        iLen = 2;
                    }
                    string newLine = "";
                    if (string.IsNullOrEmpty(tree.RestoreSnapshotName))
                        newLine = ln.Substring(0, ok + iLen) + tree.DiskNames[index] + "\"";
                    else
                    {
                        // The line keeps everything up to the opening quote and only the path
                        // between the quotes is swapped.
                        newLine = ln.Substring(0, ok + iLen) + tree.RestoreDiskNames[index] + "\"";
                        string cName = tree.RestoreDiskNames[index];
                        // ditCID is looked up by the original disk name; a missing key throws
                        // KeyNotFoundException, so the caller must supply an entry for every disk
                        // in DiskNames.
                        string pCName = ditCID[tree.DiskNames[index]];
                        // The restore descriptor is resolved in the .vmx's own directory by the
                        // three-argument ChangeParentID.
                        ChangeParentID(cName, pCName, cfgFile);
                    }
                    newCfgLines.Add(newLine);
                }
                else
                {
                    newCfgLines.Add(ln);
                }
            }
            // The .vmx is written once, after all lines are built, so an exception while building
            // them leaves the .vmx itself unwritten.
            SaveFileAllLines(cfgFile, newCfgLines.ToArray());
            return "";
        }

        /// <summary>
        /// Replaces disk paths by name instead of position. A fileName line is rewritten with
        /// newDisks[i] for the first i whose new or old disk, reduced by GetOriDiskName, matches
        /// the line's current base name. Lines with no match stay as they are. oldDisks must be at
        /// least as long as newDisks. Always returns an empty string.
        /// </summary>
        public static string ChangedConfigDiskName(string cfgFile, List<string> newDisks, List<string> oldDisks, bool onlyName = false,bool useBaseDisk=false)
        {
            string[] cfgLines = ReadFileAllLines(cfgFile);
            List<string> newCfgLines = new List<string>();
            int index = -1;
            foreach (var ln in cfgLines)
            {
                if (ln.IndexOf(".fileName = \"") > 0 && ln.EndsWith(".vmdk\""))
                {
                    index++;
                    int ok = ln.IndexOf("= \"");
                    int iLen = 3;
                    if (ok < 0)
                    {
                        ok = ln.IndexOf("=\"");
                        iLen = 2;
                    }
                    // The current value without quotes; GetOriDiskName then drops a six-digit
                    // numeric suffix, so "/x/d-000002.vmdk" is compared as "/x/d.vmdk".
                    string oldDiskName = ln.Substring(ok + iLen).Replace("\"","");
                    oldDiskName = GetOriDiskName(oldDiskName);
                    bool hasReplace = false;
                    for (int i = 0; i < newDisks.Count; i++)
                    {
                        string newDisk = newDisks[i];
                        string oldDisk = oldDisks[i];
                        string theName = GetOriDiskName(newDisk);
                        string oldName = GetOriDiskName(oldDisk);
                        // With onlyName both candidates are cut to their file names, using the
                        // separator found in the new disk's path for both, so full paths in the
                        // lists are compared by file name only.
                        if (onlyName)
                        {
                            string split = theName.IndexOf("\\") >= 0 ? "\\" : "/";
                            theName = theName.Substring(theName.LastIndexOf(split) + 1);
                            oldName = oldName.Substring(oldName.LastIndexOf(split) + 1);
                        }
                        // A candidate matches when the line's base name equals it or ends with it
                        // after a "/" or "\". For example "/vm/d.vmdk" matches theName "d.vmdk".
                        // Both the new and the old name are tried, so a line that already carries
                        // the new name is matched too.
                        if (oldDiskName != theName && !oldDiskName.EndsWith("/"+theName) && !oldDiskName.EndsWith("\\"+theName)
                            && oldDiskName!=oldName && !oldDiskName.EndsWith("/"+oldName) && !oldDiskName.EndsWith("\\"+oldName))
                        {
                            continue;
                        }
                        // By default the line gets newDisks[i] exactly as given, suffix included;
                        // with useBaseDisk it gets theName, the base name, which is the file name
                        // only when onlyName is set.
                        string replaceVal = ln.Substring(0, ok + iLen) + newDisk + "\"";
                        if((useBaseDisk)) replaceVal = ln.Substring(0, ok + iLen) + theName + "\"";
                        newCfgLines.Add( replaceVal);
                        hasReplace = true;
                        // Only the first matching pair is applied to a line.
                        break;
                    }
                    if(!hasReplace)
                        newCfgLines.Add(ln);
                }
                else
                {
                    newCfgLines.Add(ln);
                }
            }
            SaveFileAllLines(cfgFile, newCfgLines.ToArray());
            return "";
        }     
        /// <summary>
        /// Builds the descriptor path next to cfgFile: for a "[" path the directory ends at the
        /// last "/", otherwise at the last "\". Example: cfgFile "C:\vm\a.vmx" and disk
        /// "a-000001.vmdk" give "C:\vm\a-000001.vmdk".
        /// </summary>
        private static void ChangeParentID(string disk, string parentID, string cfgFile)
        {
            string pathTo = cfgFile.Substring(0, cfgFile.LastIndexOf("/") + 1) + disk;
            if (!cfgFile.StartsWith("["))
                pathTo = cfgFile.Substring(0, cfgFile.LastIndexOf("\\") + 1) + disk;
            ChangeParentID(pathTo, parentID);
        }
        /// <summary>
        /// Sets the first parentCID= line of a descriptor to parentID and rewrites the file only
        /// when the value differs. Nothing happens when parentID is empty, when the file cannot be
        /// read or when it has no parentCID= line; a missing line is not added.
        /// </summary>
        private static void ChangeParentID(string disk, string parentID)
        {
            if (string.IsNullOrEmpty(parentID)) return;
            List<string> cLines = ReadFileAllLines(disk).ToList();
            // An exact existing match returns before the loop, so no write happens.
            string equalLine = cLines.Find(ln => ln == "parentCID=" + parentID);
            if (!string.IsNullOrEmpty(equalLine)) return;

            for (int i = 0; i < cLines.Count; i++)
            {
                string ln = cLines[i];
                if (ln.StartsWith("parentCID="))
                {
                    string subCid = ln.Substring("parentCID=".Length);
                    if (parentID != subCid)
                    {
                        cLines[i] = "parentCID=" + parentID;
                        SaveFileAllLines(disk, cLines.ToArray());
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Returns the text after the first line starting with CID=, unchanged, or an empty string
        /// when no such line exists or the file cannot be read. parentCID= lines do not start with
        /// CID=, so they are never taken.
        /// </summary>
        private static string GetCID(string disk)
        {
            string[] cLines = ReadFileAllLines(disk);
            for (int i = 0; i < cLines.Length; i++)
            {
                string ln = cLines[i];
                if (ln.StartsWith("CID="))
                {
                    string oldCID = ln.Substring("CID=".Length);
                    return oldCID;                  
                }
            }
            return "";
        }
        /// <summary>
        /// Compares a descriptor's CID with its parentCID; reading stops once both values have been
        /// found, and a missing line leaves its variable at its initial value. CopyFilesIns uses a
        /// true result to leave that descriptor out of the copy.
        /// </summary>
        private static bool SameCIDAndParentID(string disk)
        {
            string[] cLines = ReadFileAllLines(disk);
            string cid = "";
            string parentID = "";
            for (int i = 0; i < cLines.Length; i++)
            {
                string ln = cLines[i];
                if (ln.StartsWith("CID="))
                {
                    cid = ln.Substring("CID=".Length);
                }
                if (ln.StartsWith("parentCID="))
                {
                    parentID = ln.Substring("parentCID=".Length);
                }
                if (!string.IsNullOrEmpty(cid) && !string.IsNullOrEmpty(parentID))
                {
                    break;
                }
            }
            return cid == parentID;
        
        }
        /// <summary>
        /// Returns all lines, or an empty array on any exception, whose message is discarded.
        /// Callers treat an empty result as nothing to change, so a missing file and an empty file
        /// look the same to them.
        /// </summary>
        public static string[] ReadFileAllLines(string fn)
        {
            try
            {
                return System.IO.File.ReadAllLines(fn);
            }
            catch (IOException ex)
            {
                string msg = ex.Message;
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return new string[] { };
        }
        /// <summary>
        /// Overwrites fn with the given lines in StreamWriter's default UTF-8 encoding. A name
        /// starting with "[" is skipped without writing, and the result is an empty string in both
        /// cases.
        /// </summary>
        public static string SaveFileAllLines(string fn,string[] lines)
        {
                if (!fn.StartsWith("["))
                { 
                    StreamWriter cfg = new StreamWriter(fn);
                    foreach (var ln in lines)
                        cfg.WriteLine(ln);
                    cfg.Close();
                    return "";
                }
            return "";
        }
        /// <summary>
        /// Makes a working copy of the source .vmx. The first .vmx whose name does not end in
        /// _ins.vmx is copied under the same name ending in _ins.vmx, and every addressType value
        /// in it is set to "generated". UUIDs are regenerated when changeId is true, and vmName
        /// receives the displayName. Returns the copy's path, or "Error: code:N,message:..." where
        /// N is the last step reached.
        /// </summary>
        public static string GetConfigFile(string fullPath, bool changeId,out string vmName, string dsName=null, bool returnLocalFile = false)
        {
            vmName = "";
            string cfgFile = "";
            string cfgInsSuffix = "_ins.vmx";
            string cfgInsFile = "";
            // msg is a step marker advanced after each stage: a failure while reading the source
            // .vmx reports "Error: code:2,..." and one while opening the copy for writing reports
            // code 3.
            string msg = "0";
            var cfgs = new List<string>();
            try
            {
                try
                {
                    cfgs = Directory.GetFiles(fullPath, "*.vmx").ToList();
                }
                catch (Exception ex)
                {
                    // When listing fails for a path with the "\\?\" prefix, the prefix is removed
                    // and the listing is tried once more; any other failure is rethrown to the
                    // outer catch.
                    if (fullPath.StartsWith("\\\\?\\"))
                    {
                        fullPath = fullPath.Substring(4);
                        cfgs = Directory.GetFiles(fullPath, "*.vmx").ToList();
                    }
                    else { throw ex; }
                }

                msg = "1";
                // If every .vmx already ends in _ins.vmx, Find returns null, the next line throws
                // and the result is "Error: code:1,...". Example: "C:\b\vm.vmx" gives the copy
                // "C:\b\vm_ins.vmx".
                cfgFile = cfgs.Find(f => !f.EndsWith(cfgInsSuffix));
                cfgInsFile = cfgFile.Replace(".vmx", cfgInsSuffix);
                // A previous copy is deleted only when the directory listing shows one.
                if (cfgs.Exists(f => f.EndsWith(cfgInsSuffix)))
                    File.Delete(cfgInsFile);

                msg = "2";
                string[] cfgLines = File.ReadAllLines(cfgFile);
                msg = "3";
                StreamWriter cfgIns = new StreamWriter(cfgInsFile);

                foreach (var ln in cfgLines)
                {
                    if (ln.IndexOf(".addressType=") > 0 || ln.IndexOf(".addressType =") > 0)
                    {
                        // Keeps the key and the "=" and replaces the value: 'ethernet0.addressType
                        // = "static"' becomes 'ethernet0.addressType ="generated"', with no space
                        // after "=". IndexOf must be above zero, so the line needs a prefix before
                        // the key.
                        cfgIns.WriteLine(ln.Substring(0, ln.IndexOf("=") + 1) + "\"generated\"");
                    }
                    else
                    {
                        cfgIns.WriteLine(ln);
                    }
                }
                cfgIns.Close();
                msg = "4";

                // From here on the copy is the file worked on; the source .vmx is not changed.
                cfgFile = cfgInsFile;
                if (changeId)
                    ChangeUUID(cfgFile, "\\");
                msg = "5";
                string[] cfgLinesIns = File.ReadAllLines(cfgFile);
                msg = "6";
                foreach (var ln in cfgLinesIns)
                {
                    if (ln.StartsWith("displayName = ") || ln.StartsWith("displayName="))
                    {
                        // The first displayName line wins; its quotes and surrounding spaces are
                        // removed.
                        vmName = ln.Substring(ln.IndexOf("=") + 1).Replace("\"", "").Trim();
                        break;
                    }
                }
                msg = "7";
            }
            catch (Exception ex)
            {
                msg = "Error: code:" + msg + ",message:" + ex.Message;
                return msg;
            }

            return cfgInsFile;
        }
        /// <summary>
        /// Creates a renamed copy of a .vmx in destPath. The source is "&lt;vmName&gt;.vmx" in
        /// fullPath if present, else the first .vmx found. The copy gets new UUIDs from ChangeUUID
        /// and displayName newVmName, and the first .nvram in fullPath is copied next to it. An
        /// empty vmName is replaced by newVmName. Returns the new path, or an empty string when
        /// fullPath holds no .vmx.
        /// </summary>
        public static string GetInsConfigFile(string fullPath, string destPath, string vmName, string newVmName)
        {
            bool debug = string.IsNullOrEmpty(vmName);
            if (string.IsNullOrEmpty(vmName)) vmName = newVmName;
            string cfgFile = "";
            string cfgInsFile = "";
            string cfgInsSuffix = vmName + ".vmx";
            string snshotFile = fullPath + "\\sn";
            var cfgs = Directory.GetFiles(fullPath, "*.vmx").ToList();
            if (cfgs.Count == 0) return "";
            // The name is matched after either separator, so "\" and "/" listings both work; only
            // when neither finds it is the first listed .vmx used.
            cfgFile = cfgs.Find(f => f.EndsWith("\\" + cfgInsSuffix));
            if(string.IsNullOrEmpty(cfgFile))
                cfgFile = cfgs.Find(f => f.EndsWith("/" + cfgInsSuffix));
            if (string.IsNullOrEmpty(cfgFile))
            {
                cfgFile = cfgs[0];
            }
            // A "<vmName>.vmx" already in destPath is deleted. A vmName with any character outside
            // 0 to 127 then switches the target to vmcfg.vmx; otherwise the name becomes
            // "<vmName>_ins.vmx". Example: vmName "web" gives "<destPath>/web_ins.vmx" on a "/"
            // system.
            cfgInsFile = destPath + Path.DirectorySeparatorChar + cfgInsSuffix;
            if (File.Exists(cfgInsFile)) File.Delete(cfgInsFile);
            if (Regex.IsMatch(vmName, @"[^\u0000-\u007F]"))
            {
                cfgInsFile = Path.Combine(destPath, "vmcfg.vmx");
                if (File.Exists(cfgInsFile)) 
                    File.Delete(cfgInsFile);
            }          
            else {
                cfgInsFile = cfgInsFile.Replace(".vmx", "_ins.vmx");
            }
            // The source is copied line by line first so that ChangeUUID can rewrite the copy in
            // place.
            string[] cfgLines = ReadFileAllLines(cfgFile);
            StreamWriter cfgIns = new StreamWriter(cfgInsFile);
            foreach (var ln in cfgLines)
                cfgIns.WriteLine(ln);
            cfgIns.Close();
            ChangeUUID(cfgInsFile, "\\");

            // Second pass over the copy: every displayName line is replaced with newVmName.
            // File.ReadAllLines has read everything before the writer truncates the same file.
            List<string> cfgLinesIns = File.ReadAllLines(cfgInsFile).ToList();
            StreamWriter cfgFinal = new StreamWriter(cfgInsFile, false);          
            foreach (var ln in cfgLinesIns)
            {
                if (ln.StartsWith("displayName = ") || ln.StartsWith("displayName="))
                    cfgFinal.WriteLine("displayName = \"" + newVmName + "\"");
                else
                {
                    cfgFinal.WriteLine(ln);
                }
            }
            cfgFinal.Close();
            // File.Copy is called without overwrite, so an .nvram of the same name already in
            // destPath makes it throw.
            var nvrams = Directory.GetFiles(fullPath, "*.nvram").ToList();
            var nvram = nvrams.Find(f => f.EndsWith(".nvram"));
            if (!string.IsNullOrEmpty(nvram))
                File.Copy(nvram, Path.Combine(destPath, Path.GetFileName(nvram)));
            return cfgInsFile;
        }
        /// <summary>
        /// Edits the first .vmx in fullPath in place, giving it new UUIDs and displayName
        /// newVmName. Returns its path, or an empty string when there is none.
        /// </summary>
        public static string GetInsConfigFile(string fullPath, string newVmName)
        {
            string[] cfgs = Directory.GetFiles(fullPath, "*.vmx");
            if (cfgs.Length == 0) return "";
            ChangeUUID((cfgs[0]), "\\", newVmName);
            return cfgs[0];
        }
        /// <summary>
        /// Copies a .vmx in fullPath to "&lt;newVmName&gt;.vmx" in the same directory, with new
        /// UUIDs and displayName newVmName, and returns the copy's path. The source is the first
        /// .vmx whose name does not end in "&lt;newVmName&gt;.vmx". If all do, the first one is
        /// copied to "&lt;newVmName&gt;-1.vmx" and vmName reports "&lt;newVmName&gt;-1", while
        /// displayName is still set to newVmName.
        /// </summary>
        public static string GetConfigFile(string fullPath, string newVmName,out string vmName)
        {
            vmName = newVmName;
            string cfgFile = "";
            string cfgInsSuffix = newVmName + ".vmx";
            string cfgInsFile = "";
            var cfgs = Directory.GetFiles(fullPath, "*.vmx").ToList();
            if (cfgs.Count == 0) return "";
            cfgFile = cfgs.Find(f => !f.EndsWith(cfgInsSuffix));
            if (string.IsNullOrEmpty(cfgFile))
            {
                cfgInsSuffix = (newVmName) + "-1.vmx";
                cfgFile = cfgs[0];
                vmName = newVmName + "-1";
            }
            // The directory is cut at the last backslash, so fullPath is expected to use "\"
            // separators.
            cfgInsFile = cfgFile.Substring(0, cfgFile.LastIndexOf("\\") + 1) + cfgInsSuffix;
            // An existing target file is deleted before the copy is written.
            if (cfgs.Exists(f => f.EndsWith(cfgInsSuffix)))
                File.Delete(cfgInsFile);
            string[] cfgLines = ReadFileAllLines(cfgFile);
            StreamWriter cfgIns = new StreamWriter(cfgInsFile);
            foreach (var ln in cfgLines)
                cfgIns.WriteLine(ln);
            cfgIns.Close();
            ChangeUUID(cfgInsFile, "\\");
            string[] cfgLinesIns = File.ReadAllLines(cfgInsFile);
            int lastLn = cfgLinesIns.Length;
            StreamWriter cfgFinal = new StreamWriter(cfgInsFile, false);
            foreach (var ln in cfgLinesIns)
            {
                if (ln.StartsWith("displayName = ") || ln.StartsWith("displayName="))
                    cfgFinal.WriteLine("displayName = \"" + newVmName + "\"");
                else
                    cfgFinal.WriteLine(ln);
            }
            cfgFinal.Close();
            return cfgInsFile;
        }

        /// <summary>
        /// Public entry to ChangeUUID for the .vmx at fullPath; the file is edited in place and
        /// displayName is replaced only when newVmName is not empty.
        /// </summary>
        public static void ChangeConfigUUID(string fullPath, string splitChar, string newVmName = "")
        {
            bool isDs = fullPath.StartsWith("[");
            string cfgFullPath = fullPath;
            ChangeUUID(cfgFullPath, splitChar, newVmName);
        }
        /// <summary>
        /// Gives a .vmx new identity values in one pass and rewrites it. uuid.bios keeps all but
        /// its last 8 characters and takes the last 8 of a fresh GetNewID value, and vc.uuid gets a
        /// second fresh value. vmci0.id is incremented, addressType values become "generated" and
        /// the last 8 characters of ethernet0.generatedAddress are replaced. On write,
        /// sched.swap.derivedName, migrate.hostLog, uuid.bios and uuid.location lines are left out.
        /// </summary>
        private static void ChangeUUID(string fullPath, string splitChar, string newVmName = "")
        {
            string cfgFile = fullPath;
            string[] cfgLines = File.ReadAllLines(cfgFile);
            int lastLn = cfgLines.Length;
            string newBios = GetNewID();
            string newVC = GetNewID();
            // replaceNum counts uuid.bios, uuid.location, vc.uuid, vmci0.id and MAC edits. After
            // the fifth the scan stops, so matching lines further down, addressType lines
            // included, are not changed.
            int replaceNum = 0;
            for (int i=0;i<cfgLines.Length;i++)
            {
                if (cfgLines[i].StartsWith("uuid.bios =") || cfgLines[i].StartsWith("uuid.bios="))
                {
                    int iInd = cfgLines[i].IndexOf("=");
                    string oldBios = cfgLines[i].Substring(iInd + 1).Replace("\"", "");
                    // Example: an old value ending "0c 0d 0e" and a fresh one ending "a1 b2 c3"
                    // give a value ending "a1 b2 c3", since the last 8 characters are three pairs
                    // and two spaces. The old value needs at least 8 characters. From here newBios
                    // holds the merged value for the lines that follow.
                    newBios = oldBios.Substring(0, oldBios.Length - 8) + newBios.Substring(newBios.Length - 8);
                    cfgLines[i] = "uuid.bios = \"" + newBios + "\"";
                    replaceNum++;
                }
                else if (cfgLines[i].StartsWith("uuid.location =") || cfgLines[i].StartsWith("uuid.location="))
                {
                    // uuid.location takes newBios as it stands: after a uuid.bios line it is the
                    // merged value, but if this line comes first it is the plain GetNewID value.
                    cfgLines[i] = "uuid.location = \"" + newBios + "\"";
                    replaceNum++;
                }
                else if (cfgLines[i].StartsWith("vc.uuid =") || cfgLines[i].StartsWith("vc.uuid="))
                {
                    cfgLines[i] = "vc.uuid = \"" + newVC + "\"";
                    replaceNum++;
                }
                else if (cfgLines[i].StartsWith("vmci0.id = \"") || cfgLines[i].StartsWith("vmci0.id="))
                {
                    string oldInc = cfgLines[i].Substring(cfgLines[i].IndexOf("=") + 1);
                    oldInc = oldInc.Replace("\"", "").Trim();
                    long changeInc = 0;
                    long.TryParse(oldInc, out changeInc);
                    // Example: "5" becomes "6"; a value that does not parse becomes 1.
                    cfgLines[i] = string.Format("vmci0.id = \"{0}\"", changeInc + 1);
                    replaceNum++;
                }
                else if (cfgLines[i].IndexOf(".addressType=") > 0 || cfgLines[i].IndexOf(".addressType =") > 0)
                {
                    cfgLines[i]= cfgLines[i].Substring(0, cfgLines[i].IndexOf("=") + 1) + "\"generated\"";
                }
                else if (cfgLines[i].StartsWith("ethernet0.generatedAddress = \"") || cfgLines[i].StartsWith("ethernet0.generatedAddress="))
                {
                    string oldMac = cfgLines[i].Substring(cfgLines[i].IndexOf("=") + 1);
                    oldMac = oldMac.Replace("\"", "").Trim();
                    // Example: "0a:0b:0c:aa:bb:cc" keeps "0a:0b:0c:" and, with newBios ending "a1
                    // b2 c3", becomes "0a:0b:0c:a1:b2:c3". The newBios used is the one current at
                    // this line, merged only if uuid.bios came earlier.
                    oldMac = oldMac.Substring(0, oldMac.Length - 8) + newBios.Substring(newBios.Length - 8).Replace(" ", ":");
                    cfgLines[i] = "ethernet0.generatedAddress = \"" + oldMac + "\"";
                    replaceNum++;
                }

                if (replaceNum == 5)
                {
                    break;
                }
            }

            // The file is reopened for writing only after the whole array has been built in
            // memory.
            StreamWriter cfgIns = new StreamWriter(cfgFile,false);
            foreach (var ln in cfgLines)
            {
                // Lines matching these keys are not written at all, so the uuid.bios and
                // uuid.location values computed above do not reach the file; only the MAC suffix
                // carries part of newBios.
                if (ln.StartsWith("sched.swap.derivedName = \"") || ln.StartsWith("sched.swap.derivedName=")
                    || ln.StartsWith("migrate.hostLog = \"") || ln.StartsWith("migrate.hostLog=") ||

                    ln.StartsWith("uuid.bios = \"") || ln.StartsWith("uuid.bios=") ||
                        ln.StartsWith("uuid.location = \"") || ln.StartsWith("uuid.location=")
                    )
                {
                    continue;
                }   
                // displayName is replaced only for a non-empty newVmName; otherwise the line is
                // kept.
                if (!string.IsNullOrEmpty(newVmName) && (ln.StartsWith("displayName = ") || ln.StartsWith("displayName=")))                   
                    cfgIns.WriteLine("displayName = \"" + newVmName + "\"");
                else
                    cfgIns.WriteLine(ln);
            }

            cfgIns.Close();

        }
        /// <summary>
        /// Formats a new GUID as 16 hex pairs separated by spaces, with "-" in place of the space
        /// after the eighth pair. Example: "0123456789abcdef0123456789abcdef" becomes "01 23 45 67
        /// 89 ab cd ef-01 23 45 67 89 ab cd ef", 47 characters long. i is odd at the second digit
        /// of each pair, and i == 15 ends the eighth pair.
        /// </summary>
        private static string GetNewID()
        {
            string id = Guid.NewGuid().ToString().Replace("-", "");
            string newID = "";
            for (int i = 0; i < id.Length; i++)
            {
                newID += id[i].ToString();
                if (i % 2 != 0 && !(i == id.Length - 1))
                    newID += i == 15 ? "-" : " ";
            }
            return newID;
        }
        /// <summary>
        /// Turns the uuid.bios value into GUID layout 8-4-4-4-12. Example: "01 23 45 67 89 ab cd
        /// ef-01 23 45 67 89 ab cd ef" splits into 16 pairs and becomes
        /// "01234567-89ab-cdef-0123-456789abcdef". Only the spaced form uuid.bios = " is
        /// recognised. No such line gives an empty string, and fewer than 10 pairs makes the
        /// indexing throw.
        /// </summary>
        public static string GetUUIDByConfig(string cfgFile)
        {
            string[] cfgLines = ReadFileAllLines(cfgFile);
            string uuid = "";
            string sler = "uuid.bios = \"";
            foreach (var ln in cfgLines)
                if (ln.StartsWith(sler))
                {
                    uuid = ln.Substring(ln.IndexOf(sler) + sler.Length);
                    break;
                }
            if (string.IsNullOrEmpty(uuid)) return "";
            // The "-" becomes a separator like the spaces and the closing quote is dropped, so
            // each token is one hex pair.
            string[] uuids = uuid.Replace("-", " ").Replace("\"","").Split(new char[] { ' ' });
            string vmID = uuids[0] + uuids[1] + uuids[2] + uuids[3] + "-" + uuids[4] + uuids[5] + "-" + uuids[6] + uuids[7] + "-" + uuids[8] + uuids[9] + "-";
            for (int i = 10; i < uuids.Length; i++) vmID += uuids[i];
            return vmID;
        }
        /// <summary>
        /// Returns the integer between the first two single quotes of retReg, e.g. "created '42'"
        /// gives 42. It gives 0 when the first quote is missing or at position 0, or when the text
        /// does not parse. A first quote with no second one makes Substring throw.
        /// </summary>
        public static int GetVmIDByRegister(string retReg)
        {
            int vmID = 0;
            int iInd = retReg.IndexOf("'");
            if (iInd > 0)
            {
                string vmIDStr = retReg.Substring(iInd + 1, retReg.IndexOf("'", iInd + 1) - iInd - 1);
                int.TryParse(vmIDStr, out vmID);

            }
            return vmID;
        }
        public static List<string> GetOriDiskName(List<string> ds)
        {
            List<string> oriDs = new List<string>();
            foreach (var d in ds)
            {
                oriDs.Add(GetOriDiskName(d));
            }
            return oriDs;
        }
        /// <summary>
        /// Removes a trailing "-NNNNNN" suffix of exactly six digits with a value above zero,
        /// keeping ".vmdk": "d-000003.vmdk" gives "d.vmdk". "d-000000.vmdk", "d-flat.vmdk" and
        /// "my-disk.vmdk" come back unchanged. A dash only in a directory leaves a non-number after
        /// it, so such a path is returned as is.
        /// </summary>
        public static string GetOriDiskName(string disk)
        {

            int index = disk.LastIndexOf("-");
            if (index < 0)
            {
                return disk;
            }
            else
            {
                string after = disk.Substring(index + 1).Replace(".vmdk", "");
                int afterInt = 0;
                int.TryParse(after, out afterInt);
                if (afterInt > 0 && after.Length == 6)
                {
                    // Substring(0, index) keeps any directory part: "/vm/d-000012.vmdk" gives
                    // "/vm/d.vmdk".
                    return disk.Substring(0, index) + ".vmdk";
                }

                return disk;
            }
        }
        /// <summary>
        /// Returns the number after the last dash when that text is exactly six characters, e.g.
        /// "d-000012.vmdk" gives 12. No dash, another length or a non-number gives 0.
        /// </summary>
        public static int GetDiskNumber(string disk)
        {
            int index = disk.LastIndexOf("-");
            if (index < 0)
            {
                return 0;
            }
            else
            {
                string after = disk.Substring(index + 1).Replace(".vmdk", "");
                int num = 0;
                if(after.Length==6) int.TryParse(after, out num);
                return num;
            }
        }
        /// <summary>
        /// Produces a new disk name from qty. With no dash, "d.vmdk" and qty 2 give "d_2.vmdk". A
        /// six-digit positive suffix keeps its number: "d-000003.vmdk" gives "d_2-000003.vmdk".
        /// Otherwise the text after the dash is read as a number, qty is added and the result is
        /// written at the same width without the dash: "d-12.vmdk" with qty 3 gives "d15.vmdk", and
        /// "d-000000.vmdk" with qty 2 gives "d000002.vmdk".
        /// </summary>
        public static string RenameDisk(string disk, int qty)
        {
            int index = disk.LastIndexOf("-");
            if (index < 0)
            {
                return disk.Replace(".vmdk", string.Format("_{0}.vmdk", qty));
            }
            else
            {
                string after = disk.Substring(index + 1).Replace(".vmdk", "");

                int num = 0;
                if (after.Length == 6)
                {
                    int.TryParse(after, out num);
                    if (num > 0)
                        return disk.Substring(0, index) + string.Format("_{0}-", qty) + after + ".vmdk";
                }
                int.TryParse(after, out num);
                // The format has one zero per character of the old suffix, so a suffix over 10
                // characters makes Substring throw; a non-numeric suffix counts as 0, so
                // "my-disk.vmdk" with qty 1 gives "my0001.vmdk".
                return disk.Substring(0, index) + (num + qty).ToString("0000000000".Substring(0, after.Length)) + ".vmdk";
            }
        }
        /// <summary>
        /// Removes the first workingDir line, with or without spaces. It then either appends
        /// workingDir = "&lt;strDesPath&gt;" at the end or, with removeDir, removes the first
        /// fileSearchPath line instead. Only one line of each key is removed.
        /// </summary>
        public static void AddConfig(string cfgFile, string strDesPath, bool removeDir = false)
        {
            var cfgLines = File.ReadAllLines(cfgFile).ToList();
            int lastLn = cfgLines.Count;

            var wdLine = cfgLines.Find(ln => ln.StartsWith("workingDir ="));
            if (string.IsNullOrEmpty(wdLine)) wdLine = cfgLines.Find(ln => ln.StartsWith("workingDir="));
            if (!string.IsNullOrEmpty(wdLine)) cfgLines.Remove(wdLine);

            if (!removeDir)
            {
                cfgLines.Add("workingDir = \"" + strDesPath + "\"");
            }
            else
            {
                var fsLine = cfgLines.Find(ln => ln.StartsWith("fileSearchPath ="));
                if (string.IsNullOrEmpty(fsLine)) fsLine = cfgLines.Find(ln => ln.StartsWith("fileSearchPath="));
                if (!string.IsNullOrEmpty(fsLine)) cfgLines.Remove(fsLine);
            }
            StreamWriter cfgFinal = new StreamWriter(cfgFile, false);
            foreach (var ln in cfgLines)
            {
                cfgFinal.WriteLine(ln);
            }
            cfgFinal.Close();
        }
        /// <summary>
        /// Gives the name a disk should take beside diskNames. The file name after the last "/" is
        /// reduced to its base name. If an entry with the same base name, ignoring case, exists,
        /// the result is that base with the entry's number plus one: "d-000001.vmdk" against
        /// ["d-000002.vmdk"] gives "d-000003.vmdk". isFull returns "d.vmdk" instead, and so does a
        /// name with no match.
        /// </summary>
        public static string GetNewDiskName(string filename, List<string> diskNames, bool isFull)
        {
            if (filename.IndexOf("/") > 0) filename = filename.Substring(filename.LastIndexOf("/") + 1);
            string oriName = GetOriDiskName(filename);
            foreach (var name in diskNames)
            {
                string oriName2 = GetOriDiskName(name);
                if (oriName2.ToLower() == oriName.ToLower())
                {
                    if (isFull) return oriName;
                    int num = GetDiskNumber(name) + 1;
                    return oriName.Replace(".vmdk", "-" + num.ToString("000000") + ".vmdk");
                }

            }
            return oriName;
        }
        /// <summary>
        /// Rewrites the encoding= line of a descriptor from the BodyName of Encoding.Default: a
        /// name containing "gb" or "big" gives GBK, one containing "iso" or "windows-" gives UTF-8,
        /// and others keep the line. An unreadable or empty file returns before the writer would
        /// truncate it.
        /// </summary>
        private static void ChangeCode(string f)
        {
            List<string> destLines = ReadFileAllLines(f).ToList();
            if (destLines.Count == 0) return;
            StreamWriter d = new StreamWriter(f, false);
            foreach (var ln in destLines)
            {
                if (ln.StartsWith("encoding="))
                {
                    string encoding = Encoding.Default.BodyName.ToLower();
                    if (encoding.IndexOf("gb") >= 0 || encoding.IndexOf("big") >= 0)
                    {
                        d.WriteLine("encoding=\"GBK\"");
                    }
                    else if (encoding.IndexOf("iso") >= 0 || encoding.IndexOf("windows-") >= 0)
                    {
                        d.WriteLine("encoding=\"UTF-8\"");
                    }
                    else
                    {                 
                        d.WriteLine(ln);
                    }

                }
                else
                {
                    d.WriteLine(ln);
                }
            }
            d.Close();
        }
        /// <summary>
        /// Points a child descriptor at parentPath: every parentFileNameHint= line becomes the
        /// quoted parentPath, and with operCode the encoding= line is rewritten as in ChangeCode.
        /// With operCid, the CID of parentPath is resolved next to childFile with "\" and applied
        /// with ChangeParentID after the rewrite. When the hint already matches exactly, the file
        /// is not rewritten but the CID step still runs.
        /// </summary>
        public static void ChangeParent(string childFile, string parentPath, bool operCid = false, bool operCode = false)
        {
            List<string> destLines = ReadFileAllLines(childFile).ToList();

            string newParentCID = "";
            if (operCid)
            {
                // parentPath is taken as relative to the child's directory: child
                // "C:\b\d-000002.vmdk" and parent "d-000001.vmdk" read "C:\b\d-000001.vmdk".
                string parentPahtAll = childFile.Substring(0, childFile.LastIndexOf("\\") + 1) + parentPath;
                newParentCID = GetCID(parentPahtAll);
            }
            string findChar = "parentFileNameHint=";
            // The comparison includes the quotes, so only an exactly equal hint line counts as
            // already set.
            string sameLength = destLines.Find(ln => ln == findChar + "\"" + parentPath + "\"");
            if (!string.IsNullOrEmpty(sameLength))
            {
                if (operCid && !string.IsNullOrEmpty(newParentCID))
                    ChangeParentID(childFile, newParentCID);
                return;
            }
            // An empty line list returns here, before the StreamWriter would create or truncate
            // childFile.
            if (destLines.Count == 0) return;
            StreamWriter d = new StreamWriter(childFile, false);

            foreach (var ln in destLines)
            {
                if (ln.StartsWith(findChar))
                {
                    d.WriteLine(findChar + "\"" + parentPath + "\"");
                }
                else if (ln.StartsWith("encoding=") && operCode)
                {
                    string encoding = Encoding.Default.BodyName.ToLower();

                    if (encoding.IndexOf("gb") >= 0 || encoding.IndexOf("big") >= 0)
                    {
                        d.WriteLine("encoding=\"GBK\"");
                    }
                    else if (encoding.IndexOf("iso") >= 0 || encoding.IndexOf("windows-") >= 0)
                    {
                        d.WriteLine("encoding=\"UTF-8\"");
                    }
                    else
                    {

                        d.WriteLine(ln);
                    }
                }
                else
                {
                    d.WriteLine(ln);
                }
            }
            d.Close();
            // Runs only after Close, because ChangeParentID reads the file again and must see the
            // lines just written.
            if (operCid && !string.IsNullOrEmpty(newParentCID))
                ChangeParentID(childFile, newParentCID);
        }
        /// <summary>
        /// Returns the encoding named by the first encoding= line, or Encoding.Default when there
        /// is none. The Substring skips the opening quote and Replace drops the closing one, so
        /// encoding="UTF-8" gives "UTF-8". An unknown name makes Encoding.GetEncoding throw.
        /// </summary>
        private static Encoding GetEncoding(string[] lines)
        {
            Encoding encoding = Encoding.Default;
            foreach (var ln in lines)
            {
                if (ln.StartsWith("encoding="))
                {
                    string encodingStr = ln.Substring("encoding=".Length+1).Replace("\"", "");

                    encoding = Encoding.GetEncoding(encodingStr); break;
                }
            }
            return encoding;
        }
        /// <summary>
        /// Replaces the directory of parentFileNameHint with p and keeps the parent's file name:
        /// "a/b/p.vmdk" with p "/x" becomes "/x/p.vmdk". With convert2GBK the line goes through
        /// ASCII unless the encoding is GBK (code page 936), and the encoding line is set to "GBK".
        /// </summary>
        public static void ChangePath(string diskName, string p, bool convert2GBK = false)
        {
          
            string[] destLines = ReadFileAllLines(diskName);
            Encoding encoding = GetEncoding(destLines);
            string findChar = "parentFileNameHint=";
            // The file is written back in the encoding it declares, and the writer truncates it at
            // once, so destLines must already be in memory.
            StreamWriter d = new StreamWriter(diskName, false, encoding);
       
            foreach (var ln in destLines)
            {               
                if (ln.StartsWith(findChar))
                {
                    string srcPath = ln.Substring(findChar.Length);
                    // The separator is chosen by looking at the whole line, and only the parent's
                    // file name after its last occurrence is kept.
                    string split = ln.IndexOf("\\") > 0 ? "\\" : "/";
                    srcPath = srcPath.Substring(srcPath.LastIndexOf(split) + 1).Replace("\"", "");
                    // The new line is encoded with Encoding.Default and decoded with the declared
                    // encoding, so when both are the same encoding the text passes through
                    // unchanged.
                    string dLine = encoding.GetString(Encoding.Default.GetBytes(findChar + "\"" + p + "/" + srcPath + "\""));
                    if (encoding.CodePage != 936 & convert2GBK)
                        dLine = Encoding.ASCII.GetString(Encoding.Default.GetBytes(findChar + "\"" + p + "/" + srcPath + "\""));
                    d.WriteLine(dLine);
                }
                else if (ln.StartsWith("encoding=") && convert2GBK)
                {
                    d.WriteLine("encoding=\"GBK\"");
                }
                else
                    d.WriteLine(ln);
            }
            d.Close();
        }
        /// <summary>
        /// Points the extent lines at "&lt;descriptor&gt;-flat.vmdk": for desname
        /// "C:\x\d-000001.vmdk" the flat name is "d-000001-flat.vmdk". On each RW or RO line the
        /// first quoted text is taken as the old name and every occurrence of it on that line is
        /// replaced. The descriptor is read fully before the writer truncates it.
        /// </summary>
        public static void ChangeFlat(string desname)
        {
            string flatName = desname.Replace(".vmdk", "-flat.vmdk");
            if (flatName.IndexOf("\\") > 0) flatName = flatName.Substring(flatName.LastIndexOf("\\") + 1);
            else flatName = flatName.Substring(flatName.LastIndexOf("/") + 1);
            var destLines = File.ReadAllLines(desname);
            StreamWriter d = new StreamWriter(desname);
            foreach (var ln in destLines)
            {
                if (ln.StartsWith("RW ") || ln.StartsWith("RO "))
                {
                    int i = ln.IndexOf("\"");
                    int j = ln.IndexOf("\"", i + 1);
                    string oldFlat = ln.Substring(i + 1, j - i - 1);
                    d.WriteLine(ln.Replace(oldFlat, flatName));
                }
                else
                    d.WriteLine(ln);
            }
            d.Close();
        }
        /// <summary>
        /// Relinks delta descriptors of a backup chain to parents seen through a datastore path.
        /// For each generation i from newest down to 1, each disk with a six-digit suffix is
        /// matched by base name to a disk of generation i-1. Its hint becomes datastorePath plus
        /// the parent's directory relative to nfsBasePath, and its parentCID the CID of the
        /// parent's local descriptor. The oldest generation is not changed.
        /// </summary>
        public static void ChangePath(string nfsBasePath, string strLastVerPath, string datastorePath)
        {
            var backTrees = BackupTree.GetBackupHistory(strLastVerPath);
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            for (int i = backTrees.Count - 1; i >= 1; i--)
            {
                var disks = backTrees[i].DiskNames;
                var parentDisks = backTrees[i - 1].DiskNames;
                string sd = backTrees[i - 1].SaveDirectory;
                // Only the part of SaveDirectory after its first separator is kept, so "vm\v1"
                // gives "v1"; a separator at position 0 is left in place.
                if (sd.IndexOf("\\") > 0) sd = sd.Substring(sd.IndexOf("\\") + 1);
                if (sd.IndexOf("/") > 0) sd = sd.Substring(sd.IndexOf("/") + 1);
                string savePath = basePath + sd + split;
                // Example: basePath "D:\nfs\vm\", sd "v1", nfsBasePath "D:\nfs" and datastorePath
                // "/mnt/ds" give savePath "vm\v1\". savePath2 is then "/mnt/ds/vm/v1" once the
                // trailing "/" is cut. basePath must start with nfsBasePath plus one separator.
                savePath = savePath.Substring(nfsBasePath.Length + 1);
                string savePath2 = datastorePath + "/" + savePath.Replace("\\", "/");
                savePath2 = savePath2.EndsWith("/") ? savePath2.Substring(0, savePath2.Length - 1) : savePath2;
                foreach (var disk in disks)
                {
                    string diskOri = GetOriDiskName(disk);
                    // A name that GetOriDiskName leaves unchanged has no six-digit suffix and is
                    // skipped.
                    if(diskOri==disk)
                    {
                        continue;
                    }
                    string parentName = "";
                    foreach (var pdk in parentDisks)
                    {
                        if (GetOriDiskName(pdk) == diskOri)
                        {
                            parentName = pdk;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(parentName))
                    {
                        string cidPath = savePath2 + "/" + parentName;
                        // The child is edited in its own generation's directory, which uses
                        // SaveDirectory as stored rather than the trimmed sd.
                        string cfgFile = basePath + backTrees[i].SaveDirectory + split + disk;
                        ChangeParent(cfgFile, cidPath);
                        // The CID comes from the parent's local copy, while the hint names the
                        // datastore path.
                        string cid = GetCID(basePath + sd + split + parentName);                                            
                        ChangeParentID(cfgFile, cid);
                    }                  
                }
            }
        }
        /// <summary>
        /// Sets ddb.deletable = "false" in each listed descriptor through DisableDelete.
        /// </summary>
        public static void ChangeFlag(List<string> incFiles)
        {
            foreach (var file in incFiles)
            {
                DisableDelete(file, "false");
            }
        }
        /// <summary>
        /// Relinks every generation's descriptors to local paths, from newest to oldest. A disk
        /// matched by base name in the previous generation gets its hint set to that parent's full
        /// local path and its parentCID to the parent's CID, after read-only is cleared. An
        /// unmatched disk only has read-only cleared and, with operCode, its encoding line
        /// rewritten. For i above 0, sd names the previous generation's directory; for i equal to 0
        /// it names its own.
        /// </summary>
        public static void ChangePath(string strLastVerPath,bool operCode=true)
        {
            var backTrees = BackupTree.GetBackupHistory(strLastVerPath);
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            for (int i = backTrees.Count-1; i >=0; i--)
            {
                var disks = backTrees[i].DiskNames;
                var parentDisks = i == 0 ? new List<string>() : backTrees[i - 1].DiskNames;
                string sd = i == 0 ? backTrees[i].SaveDirectory : backTrees[i - 1].SaveDirectory;
                if (sd.IndexOf("\\") > 0) sd = sd.Substring(sd.IndexOf("\\") + 1);
                if (sd.IndexOf("/") > 0) sd = sd.Substring(sd.IndexOf("/") + 1);
                string savePath = basePath + sd + split;
                foreach (var disk in disks)
                {
                    string diskOri = GetOriDiskName(disk);
                    string parentName = "";                   
                    foreach (var pdk in parentDisks)
                    {
                        if (GetOriDiskName(pdk) == diskOri)
                        {
                            parentName = pdk;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(parentName))
                    {
                        string cidPath = savePath + parentName;
                        string cfgFile = basePath + backTrees[i].SaveDirectory + split + disk;
                        // Read-only is cleared first because ChangeParent and ChangeParentID open
                        // the file for writing.
                        DisableReadOnly(cfgFile);
                        // The parent's CID is read before the child is touched. ChangeParent runs
                        // with operCid false and ChangeParentID applies this CID afterwards, so
                        // the hint is written before the parentCID line is edited.
                        string cid = GetCID(basePath + sd + split + parentName);
                        ChangeParent(cfgFile, cidPath, false, operCode);
                        ChangeParentID(cfgFile, cid);
                    }
                    else
                    {
                        string cfgFile = savePath + disk;
                        DisableReadOnly(cfgFile);
                        if (operCode) ChangeCode(cfgFile);
                    }
                }
            }
        }
        /// <summary>
        /// Moves every disk fileName line to directory fullPath: with fullPath "/new",
        /// 'scsi0:0.fileName = "/old/d.vmdk"' gets the value "/new/d.vmdk". Only "/" is treated as
        /// a separator, so a value holding only "\" is appended whole after fullPath.
        /// </summary>
        public static void ChangeDiskPath(string cfgPath,string fullPath)
        {
            if (!fullPath.EndsWith("/")) fullPath = fullPath + "/";
            string[] cfgLines = ReadFileAllLines(cfgPath);
            StreamWriter cfgIns1 = new StreamWriter(cfgPath);
            foreach (var ln in cfgLines)
            {
                if ((ln.IndexOf(".fileName = ") > 0 || ln.IndexOf(".fileName=") > 0) && ln.EndsWith(".vmdk\""))
                {
                    // The value starts after the first quote of the line, and its quotes are
                    // removed.
                    string dln = ln.Substring(ln.IndexOf("\"") + 1).Replace("\"", "");

                    if (dln.IndexOf("/") > 0) dln = dln.Substring(dln.LastIndexOf("/") + 1);
                    dln = ln.Substring(0, ln.IndexOf("\"") + 1) + fullPath + dln + "\"";
                    cfgIns1.WriteLine(dln);
                }
                else
                {

                    cfgIns1.WriteLine(ln);
                }
            }
            cfgIns1.Close();
        }
        /// <summary>
        /// Clears the ReadOnly attribute when it is set; any error, such as a missing file, is
        /// swallowed.
        /// </summary>
        private static void DisableReadOnly(string f)
        {
            try
            {
                var fileAttributes = File.GetAttributes(f);

                if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    fileAttributes = fileAttributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(f, fileAttributes);
                }
            }
            catch(Exception ex)
            {
                string msg = ex.Message;
            }
        }
        /// <summary>
        /// Builds a usable copy of a backup chain in strDestPath, walking generations from newest
        /// to oldest. Each descriptor is copied, made writable and pointed at its base-name match
        /// in the previous generation by bare file name, and the data files next to it are
        /// hard-linked. For i above 0 its parentCID is taken from the parent's source descriptor.
        /// Newest-generation descriptors get ddb.deletable "false". Returns linked destination
        /// files followed by newly copied descriptors, then the link targets and the copy records.
        /// </summary>
        public static Tuple<List<string>,List<string>,List<string>> CopyFiles(string strLastVerPath, string strDestPath, List<string> independents, bool isRestore = false)
        {
            var backTrees = BackupTree.GetBackupHistory(strLastVerPath);
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            List<string> delFiles = new List<string>() { "-flat.vmdk", "-delta.vmdk", "-ctk.vmdk" };
            List<string> incFiles = new List<string>();
            List<string> parentFiles = new List<string>();
            List<string> exitFiles = new List<string>();
            List<string> exitsDes = new List<string>();           
            for (int i = backTrees.Count - 1; i >= 0; i--)
            {
                var disks = backTrees[i].DiskNames;
                var parentDisks = i >= 1 ? backTrees[i - 1].DiskNames : new List<string>();
                string sd = backTrees[i].SaveDirectory;
                if (sd.IndexOf("\\") > 0) sd = sd.Substring(sd.IndexOf("\\") + 1);
                if (sd.IndexOf("/") > 0) sd = sd.Substring(sd.IndexOf("/") + 1);
                string savePath = basePath + sd + split;
                if (isRestore)
                {
                    string restoreAci = savePath + "backup.aci";
                    if (File.Exists(restoreAci))
                    {
                        // With isRestore each generation's backup.aci is linked as
                        // "<dest><sep><i>backup.aci", for example "2backup.aci" for i = 2, so the
                        // generations do not collide.
                        string restoreAci2 = strDestPath + split + i.ToString()+ "backup.aci";

                        string cmd = "New-Item -ItemType SymbolicLink -Path " + QuotePowerShell(restoreAci2) + " -Target " + QuotePowerShell(restoreAci);
                        string ret = ExecuteCommandWithProcess(cmd);
                        // On a PowerShell error the fallback is CreateLink with isDir false, which
                        // runs mklink /H; the result of the fallback is not checked.
                        if (!string.IsNullOrEmpty(ret))                  
                            ret = CreateLink(restoreAci2, restoreAci, false);
                    }
                }     
                foreach (var disk in disks)
                {
                    string oriDisk = GetOriDiskName(disk);
                    string parentDisk = "";
                    foreach (var pdisk in parentDisks)
                    {
                        if (GetOriDiskName(pdisk) == oriDisk)
                        {
                            parentDisk = pdisk;
                            break;
                        }
                    }
                    // savePath already ends with a separator, so the doubled one is collapsed:
                    // "D:\b\v1\" and "d.vmdk" give "D:\b\v1\d.vmdk".
                    string srcDisk = (savePath +split+ disk).Replace(split + split, split);
                    string destDisk = strDestPath + split + disk;
                    // A destination that already exists, for example from a newer generation with
                    // the same file name, is overwritten and recorded with "2:". A new copy is
                    // recorded with "1:" and also listed in parentFiles. When names repeat, the
                    // oldest generation's descriptor is the one left.
                    if (File.Exists(destDisk))
                    {
                        exitFiles.Add("2:src:" + srcDisk + ",des:" + destDisk);
                        File.Copy(srcDisk, destDisk, true);
                    }
                    else
                    {
                        exitFiles.Add("1:src:" + srcDisk + ",des:" + destDisk);
                        File.Copy(srcDisk, destDisk);
                        parentFiles.Add(destDisk);
                    }
                    DisableReadOnly(destDisk);
                    if (!string.IsNullOrEmpty(parentDisk))
                        ChangeParent(destDisk, parentDisk, false, false);
                    if (i == backTrees.Count - 1) DisableDelete(destDisk, "false");
                    // For "d.vmdk", the files "d-flat.vmdk", "d-delta.vmdk" and "d-ctk.vmdk" are
                    // looked for next to the source. Each one found is hard-linked under the same
                    // name in strDestPath instead of being copied. Only links that succeed are
                    // recorded, the link in incFiles and its target in exitsDes.
                    foreach (var f in delFiles)
                    {
                        string allName = srcDisk.Replace(".vmdk", f);
                        if (!File.Exists(allName))
                        {
                            continue;
                        }
                        string destName = destDisk.Replace(".vmdk", f);

                        string cmd = "New-Item -ItemType HardLink -Path " + QuotePowerShell(destName) + " -Target " + QuotePowerShell(allName);

                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            ret = CreateLink(destName, allName, false);
                        }
                        if (string.IsNullOrEmpty(ret))
                        {
                            incFiles.Add(destName);
                            exitsDes.Add(allName);
                        }
                    }

                 
                    if (i > 0)
                    {
                        string pathTo1 = basePath + backTrees[i - 1].SaveDirectory + split + parentDisk;
                        // pathTo2 keeps its preset value unless the parent's source descriptor
                        // exists; with no parent, pathTo1 ends in the separator and names no file.
                        string pathTo2 = "ffffffff";
                        if (File.Exists(pathTo1))
                            pathTo2 = GetCID(pathTo1);
                        // An independent disk whose copy has no parentFileNameHint line gets the
                        // preset value instead of a parent CID; ChangeParentID only replaces an
                        // existing parentCID line.
                        if (independents.Exists(id => id.EndsWith(disk)))
                        {
                            var diskLns = ReadFileAllLines(destDisk).ToList();
                            if (!diskLns.Exists(ln => ln.StartsWith("parentFileNameHint")))
                                pathTo2 = "ffffffff";
                        }

                        ChangeParentID(destDisk, pathTo2);
                    }                  
                }
            }
            // Item1 lists linked data files first, then the descriptors copied fresh; overwritten
            // descriptors are not in it.
            incFiles.AddRange(parentFiles);
            var result = new Tuple<List<string>, List<string>, List<string>>(incFiles, exitsDes, exitFiles);
            return result;

        }
        /// <summary>
        /// Single-directory variant: each .vmdk in strLastVerPath that ends in -flat, -delta or
        /// -ctk is hard-linked into strDestPath. Each other .vmdk is copied there and given
        /// ddb.deletable "false". No parent fields are changed, and the returned tuple has the same
        /// layout as CopyFiles.
        /// </summary>
        public static Tuple<List<string>, List<string>, List<string>> CopyFilesForVhd(string strLastVerPath, string strDestPath, List<string> independents,bool isRestore = false)
        {
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            List<string> delFiles = new List<string>() { "-flat.vmdk", "-delta.vmdk", "-ctk.vmdk" };
            List<string> incFiles = new List<string>();
            List<string> parentFiles = new List<string>();
            List<string> exitFiles = new List<string>();
            List<string> exitsDes = new List<string>();
            var files = Directory.GetFiles(strLastVerPath, "*.vmdk");
            foreach(var f in files)
            {
                // d is the file name after the last separator, and the destination keeps that
                // name.
                string d = f.Substring(f.LastIndexOf(split)+1);
                string dest = strDestPath + split + d;
                bool isOk = false;
                foreach (var df in delFiles)
                {
                    // isOk ends true only when a suffix matched, whether or not the link
                    // succeeded, so a data file is never copied as a descriptor.
                    isOk = false;
                    if (f.EndsWith(df))
                    {
                        string delFile = dest;
                        string cmd = "New-Item -ItemType HardLink -Path " + QuotePowerShell(delFile) + " -Target " + QuotePowerShell(f);

                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            ret = CreateLink(delFile, f, false);
                        }
                        if (string.IsNullOrEmpty(ret))
                        {
                            incFiles.Add(delFile);
                                exitsDes.Add(f);
                        }

                        isOk = true;
                        break;
                    }
                }
                if (isOk) continue;
                    exitFiles.Add("1:src:" + f + ",des:" + dest);
                    // File.Copy without overwrite throws if the destination already exists.
                    File.Copy(f, dest);
                    parentFiles.Add(dest);
                    DisableDelete(dest, "false");             
            }
            incFiles.AddRange(parentFiles);
            return new Tuple<List<string>, List<string>, List<string>>(incFiles, exitsDes, exitFiles);
        }
        /// <summary>
        /// Changes the leading "RW " of every extent line to "RO "; nothing is written when no line
        /// starts with "RW ".
        /// </summary>
        private static void SetVmdkRW(string dest)
        {
            List<string> destCfg = ReadFileAllLines(dest).ToList();
            string flatRw = destCfg.Find(l => l.StartsWith("RW "));
            if (string.IsNullOrEmpty(flatRw)) return;
            StreamWriter cfgIns1 = new StreamWriter(dest);
            foreach (var ln in destCfg)
            {
                if (ln.StartsWith("RW "))
                {
                    cfgIns1.WriteLine(ln.Replace("RW ", "RO "));
                }
                else
                {
                    cfgIns1.WriteLine(ln);
                }
            }
            cfgIns1.Close();
        }
        /// <summary>
        /// Variant of CopyFiles that builds each disk's chain from its own entries. A first pass
        /// groups descriptors by base name across all generations, leaving out any whose CID equals
        /// its parentCID. A second pass copies each group from newest to oldest, linking each copy
        /// to the next older entry's source descriptor. If a descriptor was left out and cfgFile is
        /// given, the matching fileName lines are then pointed at the newest entry under
        /// destEsxiPath.
        /// </summary>
        public static Tuple<List<string>, List<string>, List<string>> CopyFilesIns(string strLastVerPath, string strDestPath, List<string> independents, bool isRestore = false, string cfgFile = null, string destEsxiPath = null)
        {
            var backTrees = BackupTree.GetBackupHistory(strLastVerPath);
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            List<string> delFiles = new List<string>() { "-flat.vmdk", "-delta.vmdk", "-ctk.vmdk" };
            List<string> incFiles = new List<string>();
            List<string> parentFiles = new List<string>();
            List<string> exitFiles = new List<string>();
            List<string> exitsDes = new List<string>();
            Dictionary<string, List<TempInsEntity>> dict = new Dictionary<string, List<TempInsEntity>>();
            bool cfgSame = false;
            for (int i = backTrees.Count - 1; i >= 0; i--)
            {
                var disks = backTrees[i].DiskNames;
                var parentDisks = i >= 1 ? backTrees[i - 1].DiskNames : new List<string>();
                string sd = backTrees[i].SaveDirectory;
                if (sd.IndexOf("\\") > 0) sd = sd.Substring(sd.IndexOf("\\") + 1);
                if (sd.IndexOf("/") > 0) sd = sd.Substring(sd.IndexOf("/") + 1);
                string savePath = basePath + sd + split;
                // Per generation, only the first disk that is kept carries the backup.aci link.
                bool hasRestoreAci = false;
                foreach (var disk in disks)
                {
                    string oriDisk = GetOriDiskName(disk);
                    string parentDisk = "";
                    foreach (var pdisk in parentDisks)
                    {
                        if (GetOriDiskName(pdisk) == oriDisk)
                        {
                            parentDisk = pdisk;
                            break;
                        }
                    }
                    string srcDisk = (savePath + split + disk).Replace(split + split, split);
                    // Such a descriptor is not copied at all, and cfgSame triggers the .vmx
                    // rewrite at the end.
                    if (SameCIDAndParentID(srcDisk))
                    {
                        cfgSame = true;
                        continue;
                    }
                    TempInsEntity ent = new TempInsEntity() { DiskName = disk };
                    if (isRestore && !hasRestoreAci)
                    {
                        string restoreAci = savePath + "backup.aci";
                        if (File.Exists(restoreAci))
                        {
                            string restoreAci2 = strDestPath + split + i.ToString() + "backup.aci";                            
                            ent.srcACI = restoreAci;
                            ent.descACI = restoreAci2;
                            hasRestoreAci = true;
                        }
                    }                 
                    string destDisk = strDestPath + split + disk;
                    if (!dict.ContainsKey(oriDisk)) dict.Add(oriDisk, new List<TempInsEntity>());
                    ent.srcDisk = srcDisk;
                    ent.dest = destDisk;
                    // Generations arrive newest first and each entry goes to the front, so every
                    // list ends up oldest first. Example: v0 "d.vmdk", v1 "d-000001.vmdk" and v2
                    // "d-000002.vmdk" give [d.vmdk, d-000001.vmdk, d-000002.vmdk] under the key
                    // "d.vmdk".
                    dict[oriDisk].Insert(0, ent);                                                                                                 
                }              
            }
            foreach (var key in dict.Keys)
            {
                // j runs from the newest entry to the oldest, so entry j-1 is always the next
                // older one.
                for (int j = dict[key].Count-1; j >= 0; j--)
                {
                    TempInsEntity entity = dict[key][j];
                    // The backup.aci link for an entry is made just before its descriptor copy,
                    // with the same mklink fallback as in CopyFiles.
                    if (isRestore&& !string.IsNullOrEmpty(entity.srcACI))
                    {
                        string cmd = "New-Item -ItemType SymbolicLink -Path " + QuotePowerShell(entity.descACI) + " -Target " + QuotePowerShell(entity.srcACI);
                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                            ret = CreateLink(entity.descACI, entity.srcACI, false);
                    }

                    exitFiles.Add("1:src:" + entity.srcDisk + ",des:" + entity.dest);
                    // File.Copy without overwrite throws if the same file name is copied into
                    // strDestPath twice.
                    File.Copy(entity.srcDisk, entity.dest);
                    parentFiles.Add(entity.dest);
                    DisableReadOnly(entity.dest);
                    if (j != 0)
                        ChangeParent(entity.dest, dict[key][j-1].srcDisk, false, false);
                    // Only the newest entry of each group is marked ddb.deletable "false".
                    if (j == dict[key].Count-1) DisableDelete(entity.dest, "false");
                    foreach (var f in delFiles)
                    {
                        string allName = entity.srcDisk.Replace(".vmdk", f);
                        if (!File.Exists(allName))
                        {                  
                            continue;
                        }
                        string destName = entity.dest.Replace(".vmdk", f);       
                        string cmd = "New-Item -ItemType HardLink -Path " + QuotePowerShell(destName) + " -Target " + QuotePowerShell(allName);

                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            ret = CreateLink(destName, allName, false);
                        }
                        if (string.IsNullOrEmpty(ret))
                        {
                            incFiles.Add(destName);
                            exitsDes.Add(allName);
                        }
                    }


                    if (j > 0)
                    {
                        // The parent CID is read from the previous entry's source descriptor,
                        // which srcDisk holds as a full path.
                        string pathTo1 = dict[key][j-1].srcDisk;
                        // The preset value stays when that source descriptor does not exist.
                        string pathTo2 = "ffffffff";
                        if (File.Exists(pathTo1))
                            pathTo2 = GetCID(pathTo1);
                        // As in CopyFiles, an independent disk whose copy lacks a
                        // parentFileNameHint line keeps the preset value.
                        if (independents.Exists(id => id.EndsWith(entity.DiskName)))
                        {
                            var diskLns = ReadFileAllLines(entity.dest).ToList();
                            if (!diskLns.Exists(ln => ln.StartsWith("parentFileNameHint")))
                                pathTo2 = "ffffffff";
                        }                     

                        ChangeParentID(entity.dest, pathTo2);
                    }
                }
            }
            if (cfgSame && !string.IsNullOrEmpty(cfgFile))
            {
                string[] lines = ReadFileAllLines(cfgFile);
                StreamWriter sw = new StreamWriter(cfgFile);
                // Only the spaced form ".fileName =" is recognised, and a line where it is missing
                // or at position 0 is written unchanged.
                string sl = ".fileName =";               
                foreach (var ln in lines)
                {
                    if (ln.IndexOf(sl) <= 0)
                    {
                        sw.WriteLine(ln);
                        continue;
                    }

                    // The value after the key, with quotes removed and trimmed, is reduced to its
                    // base name and looked up among the group keys.
                    string sss = ln.Substring(ln.IndexOf(sl) + sl.Length).Replace("\"", "").Trim();
                    string ss = GetOriDiskName(sss);
                    if (!dict.ContainsKey(ss))
                    {
                        sw.WriteLine(ln);
                    }
                    else
                    {
                        // The newest entry's name is placed under destEsxiPath; a value whose base
                        // name is not a key keeps its line.
                        string theDisk = destEsxiPath + "/" + dict[ss][dict[ss].Count - 1].DiskName;
                        string ln2 = ln.Substring(0, ln.IndexOf(sl) + sl.Length) + "\"" + theDisk + "\"";
                        sw.WriteLine(ln2);
                    }
   
                }
                sw.Close();
            }
            incFiles.AddRange(parentFiles);
            return new Tuple<List<string>, List<string>, List<string>>(incFiles, exitsDes, exitFiles);
        }
       
        /// <summary>
        /// Sets every ddb.deletable line of a descriptor to flag, or appends one when none exists.
        /// It returns early when the existing line already contains flag after its start, e.g.
        /// 'ddb.deletable = "false"' with flag "false". With flag "true", a descriptor without the
        /// line is left alone.
        /// </summary>
        private static void DisableDelete(string dest, string flag = "false")
        {
            List<string> cfgs = ReadFileAllLines(dest).ToList();
            string ddb_delete = cfgs.Find(l => l.StartsWith("ddb.deletable"));
            if (!string.IsNullOrEmpty(ddb_delete))
            {
                if (ddb_delete.IndexOf(flag) > 0) return;
            }
            if (flag == "true" && string.IsNullOrEmpty(ddb_delete)) return;
            bool reWrite = false;
            StreamWriter cfgIns = new StreamWriter(dest);
            foreach (var ln in cfgs)
            {
                if (ln.StartsWith("ddb.deletable"))
                {
                    cfgIns.WriteLine("ddb.deletable = \"" + flag + "\"");
                    reWrite = true;
                }
                else
                {
                    cfgIns.WriteLine(ln);
                }
            }
            if (!reWrite) cfgIns.WriteLine("ddb.deletable = \"" + flag + "\"");
            cfgIns.Close();

        }
        /// <summary>
        /// Drops disks from a .vmx by device key. For each disk, the first line containing =
        /// "&lt;disk&gt;" gives the text before .fileName, e.g. "scsi0:1" from 'scsi0:1.fileName =
        /// "d.vmdk"'. Every line starting with that key plus "." is left out, and the dot keeps
        /// "scsi0:1." from matching "scsi0:10." lines. The found line must contain .fileName or
        /// Substring throws.
        /// </summary>
        public static void RemoveDisk(string cfgFile, List<string> disks)
        {
            string[] cfgLines = ReadFileAllLines(cfgFile);
            List<string> keys = new List<string>();
            foreach (var disk in disks)
            {
                for (int i = 0; i < cfgLines.Length; i++)
                {
                    string ln = cfgLines[i];
                    if (ln.IndexOf("= \"" + disk + "\"") > 0)
                    {
                        string key = ln.Substring(0, ln.IndexOf(".fileName"));
                        keys.Add(key);
                        break;
                    }
                }
            }
          StreamWriter  cfgIns1 = new StreamWriter(cfgFile);
            int li = 0;
            while (li < cfgLines.Length)
            {               
                bool isContain = false;
                foreach(var key in keys)
                {
                    if (cfgLines[li].StartsWith(key + "."))
                    {
                        isContain = true;
                        break;
                    }
                }  
                if (!isContain) cfgIns1.WriteLine(cfgLines[li]);

                li++;
            }
            cfgIns1.Close();
        }
        /// <summary>
        /// Copies only the newest generation plus one parent per disk into strDestPath. For each
        /// newest disk, older generations are searched, newest first, for a disk named exactly like
        /// its base name, and that parent's descriptor is copied too. Both get their data files
        /// hard-linked, and the child's hint is set to the parent's bare name and its parentCID to
        /// the parent's CID. Returns the same tuple layout as CopyFiles.
        /// </summary>
        public static Tuple<List<string>, List<string>, List<string>> CopyFilesForInc(string strLastVerPath, string strDestPath, List<string> independents)
        {
            var backTrees = BackupTree.GetBackupHistory(strLastVerPath);
            string split = strLastVerPath.IndexOf("\\") >= 0 ? "\\" : "/";
            string basePath = strLastVerPath.Substring(0, strLastVerPath.LastIndexOf(split) + 1);
            List<string> delFiles = new List<string>() { "-flat.vmdk", "-delta.vmdk", "-ctk.vmdk" };
            List<string> incFiles = new List<string>();
            List<string> parentFiles = new List<string>();
            List<string> exits=new List<string>();
            List<string> exitsDes = new List<string>();
            int i = backTrees.Count - 1;
            var disks = backTrees[i].DiskNames;
            var parentDisks = i >= 1 ? backTrees[i - 1].DiskNames : new List<string>();
            string sd = backTrees[i].SaveDirectory;
                if (sd.IndexOf("\\") > 0) sd = sd.Substring(sd.IndexOf("\\") + 1);
                if (sd.IndexOf("/") > 0) sd = sd.Substring(sd.IndexOf("/") + 1);
                string savePath = basePath + sd + split;
            string sd2 = "";
            foreach (var disk in disks)
                {
                    string oriDisk = GetOriDiskName(disk);
                    string parentDisk = "";
                // sd2 is set only on a match and is not reset per disk, so it keeps the last found
                // directory when a disk has no parent; pathTo1 then names no file because
                // parentDisk is empty.
                for (int j = i - 1; j >= 0; j--)
                {
                    parentDisks = backTrees[j].DiskNames;
                    foreach (var pdisk in parentDisks)
                    {
                        // pdisk is compared as is, not through GetOriDiskName, so only a parent
                        // named exactly like the base name counts.
                        if (pdisk == oriDisk)
                        {
                            parentDisk = pdisk;
                            sd2 = backTrees[j].SaveDirectory;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(parentDisk))
                    {
                        break;
                    }
                }
                string srcDisk = (savePath + split + disk).Replace(split + split, split);
                    string destDisk = strDestPath + split + disk;
                    if (File.Exists(destDisk))
                    {
                        exits.Add("2:src:" + srcDisk + ",des:" + destDisk);
                        File.Copy(srcDisk, destDisk, true);
                    }
                    else
                    {
                        exits.Add("1:src:" + srcDisk + ",des:" + destDisk);
                        File.Copy(srcDisk, destDisk);
                        parentFiles.Add(destDisk);
                    }
                    DisableReadOnly(destDisk);
                    if (!string.IsNullOrEmpty(parentDisk))
                        ChangeParent(destDisk, parentDisk, false, false);
                foreach (var f in delFiles)
                    {
                        string allName = srcDisk.Replace(".vmdk", f);
                        if (!File.Exists(allName))
                        {
                            continue;
                        }
                        string destName = destDisk.Replace(".vmdk", f);

                        string cmd = "New-Item -ItemType HardLink -Path " + QuotePowerShell(destName) + " -Target " + QuotePowerShell(allName);

                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            ret = CreateLink(destName, allName, false);
                        }
                        if (string.IsNullOrEmpty(ret))
                        {
                            incFiles.Add(destName);
                            exitsDes.Add(allName);
                        }
                    }
                if (!string.IsNullOrEmpty(parentDisk)) {
                    // sd2 is used as stored and doubled separators are collapsed, so basePath
                    // "D:\b\" and sd2 "v0" give "D:\b\v0\d.vmdk". File.Copy without overwrite
                    // throws if that parent is already in strDestPath.
                    string srcDisk2 = (basePath + split + sd2 + split + parentDisk).Replace(split + split, split);
                    string destDisk2 = strDestPath + split + parentDisk;
                    File.Copy(srcDisk2, destDisk2);
                    parentFiles.Add(destDisk2);
                    foreach (var f in delFiles)
                    {
                        string allName = srcDisk2.Replace(".vmdk", f);
                        if (!File.Exists(allName))
                        {
                            continue;
                        }
                        string destName = destDisk2.Replace(".vmdk", f);
                        string cmd = "New-Item -ItemType HardLink -Path " + QuotePowerShell(destName) + " -Target " + QuotePowerShell(allName);

                        string ret = ExecuteCommandWithProcess(cmd);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            ret = CreateLink(destName, allName, false);
                        }
                        if (string.IsNullOrEmpty(ret))
                        {
                            incFiles.Add(destName);
                            exitsDes.Add(allName);
                        }
                    }
                }


                if (i > 0)
                    {
                        string pathTo1 = basePath + sd2 + split + parentDisk;
                        string pathTo2 = "ffffffff";
                        if (File.Exists(pathTo1))
                            pathTo2 = GetCID(pathTo1);
                        if (independents.Exists(id => id.EndsWith(disk)))
                        {
                            var diskLns = ReadFileAllLines(destDisk).ToList();
                            if (!diskLns.Exists(ln => ln.StartsWith("parentFileNameHint")))
                                pathTo2 = "ffffffff";
                        }

                        ChangeParentID(destDisk, pathTo2);
                    }
                    
                }
                incFiles.AddRange(parentFiles);
                var result = new Tuple<List<string>, List<string>, List<string>>(incFiles, exitsDes, exits);
                return result;

        }
        /// <summary>
        /// Runs cmd /c mklink with /H for a file hard link or /D for a directory link. Success is
        /// judged only by an empty standard error, since the exit code is not read. Returns an
        /// empty string, or "Error: " followed by the error text or the exception message.
        /// </summary>
        public static string CreateLink(string linkPath,string targetPath,bool isDir=false)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = "/c mklink " + (isDir ? "/D" : "/H") + " \"" + linkPath + "\" \"" + targetPath + "\"";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(error))
                    {
                        return "Error: " + error;
                    }
                    return "";
                }
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }
        /// <summary>
        /// Error records per PowerShell instance, keyed by InstanceId text. Error_DataAdded fills
        /// it while a script runs, and ExecuteCommandWithProcess removes its own entry afterwards.
        /// Both lock the dictionary because the events arrive from the pipeline while the caller
        /// waits.
        /// </summary>
        private static Dictionary<string, List<ErrorRecord>> dicErrors = new Dictionary<string, List<ErrorRecord>>();
        private static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {

            // The sender is the error stream; the new record is read at e.Index and filed under
            // the instance that produced it.
            PSDataCollection<ErrorRecord> p = (PSDataCollection<ErrorRecord>)sender;
            ErrorRecord r = p[e.Index];
            lock (dicErrors)
            {
                if (!dicErrors.ContainsKey(e.PowerShellInstanceId.ToString())) dicErrors.Add(e.PowerShellInstanceId.ToString(), new List<ErrorRecord>());
                dicErrors[e.PowerShellInstanceId.ToString()].Add(r);
            }
        }
        private static void Output_DataAdded(object sender, DataAddedEventArgs e)
        {
        }
        /// <summary>
        /// Wraps a value as a PowerShell single-quoted literal. Each ' and each typographic single
        /// quote U+2018 to U+201B is doubled, since PowerShell accepts those as quote characters
        /// too. Example: "C:\it's" gives "'C:\it''s'", and null gives "''".
        /// </summary>
        private static string QuotePowerShell(string value)
        {
            string escaped = (value ?? "").Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
            return "'" + escaped + "'";
        }
        /// <summary>
        /// Runs a script in a new runspace and returns an empty string on success. Errors written
        /// by the script come back joined with commas. If there are none but the state is not
        /// Completed, the result is "Execute failed.", and an exception gives "Error:" with its
        /// message. The runspace is closed in finally.
        /// </summary>
        private static string ExecuteCommandWithProcess(string commandText)
        {
            string error = "";
            Runspace run = null;
            PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();

            output.DataAdded += Output_DataAdded;
            try
            {
                PowerShell ps = PowerShell.Create();
                ps.AddScript(commandText);
                ps.Streams.Error.DataAdded += Error_DataAdded;
                run = RunspaceFactory.CreateRunspace();

                try
                {
                    run.Open();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                ps.Runspace = run;
                // BeginInvoke sends results to output and the wait blocks until the script ends;
                // EndInvoke rethrows a terminating error into the catch.
                var ret = ps.BeginInvoke<PSObject, PSObject>(null, output);
                ret.AsyncWaitHandle.WaitOne();
                ps.EndInvoke(ret);
                // The handler is detached before this instance's entry is taken, so no record is
                // added to dicErrors after the removal.
                ps.Streams.Error.DataAdded -= Error_DataAdded;
                List<ErrorRecord> errors;
                lock (dicErrors)
                {
                    if (dicErrors.TryGetValue(ps.InstanceId.ToString(), out errors))
                        dicErrors.Remove(ps.InstanceId.ToString());
                }
                if (errors != null)
                {
                    // Only each record's exception message is kept.
                    error = string.Join(",", errors.Select(e => e.Exception.Message).ToArray());
                }
                else if (ps.InvocationStateInfo.State != PSInvocationState.Completed)
                {
                    error = "Execute failed.";
                }
            }
            catch (Exception ex)
            {
                error = "Error:" + ex.Message;
            }
            finally
            {
                output.DataAdded -= Output_DataAdded;
                if (run != null)
                {
                    run.Close();
                    run.Dispose();
                }
            }

            return error;
        }
        private static void logger(string msg)
        {
            // Appends one line to logger.txt in the application base directory, creating the file
            // if needed.
            string logFile = AppDomain.CurrentDomain.BaseDirectory + "logger.txt";
            StreamWriter write = new StreamWriter(logFile, true);
            write.WriteLine(msg);
            write.Close();
        }
        public static Tuple<string,bool,string,string> CheckLocalHost(string checkPath)
        {
            try
            {
                if (checkPath.StartsWith("\\\\") || checkPath.StartsWith("//"))
                    checkPath = checkPath.Substring(2);
                else return new Tuple<string, bool, string,string>("", false, "",checkPath);
                string host = "";
                foreach (var c in checkPath.ToArray())
                {
                    if(c.ToString() == "\\" || c.ToString() == "/")
                    {
                        break;
                    }
                    host += c.ToString();
                }
                // The rest starts one character after the host; a path with only a host and no
                // separator makes Substring throw, which ends in the catch.
                string ori = checkPath.Substring(checkPath.IndexOf(host) + host.Length + 1);
                if (host == "127.0.0.1" || host.ToString() == "localhost")
                {
                    return new Tuple<string, bool, string, string>("", true, host, ori);
                }

                string hostName = Dns.GetHostName();
                IPAddress[] ipArray = Dns.GetHostAddresses(hostName);
                foreach (IPAddress ipAddress in ipArray)
                {
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ipAddress.ToString() == host)
                        {
                            return new Tuple<string, bool, string, string>("", true, host, ori);
                        }
                    }
                }
                return new Tuple<string, bool, string, string>("", false, host, ori);
            }
            catch (Exception ex)
            {
                return new Tuple<string, bool, string, string>(ex.Message, false, "","");
            }
        }
        /// <summary>
        /// Renames a descriptor in diskSaveDirectory from the file name of oldDiskName to
        /// newDiskName, then each of its -delta, -ctk and -flat files that exists. After each such
        /// move the renamed descriptor is rewritten so its extent and changeTrackPath lines name
        /// the new file. Returns (0, oldDiskName), with its file name replaced when replaceOriName
        /// is set, or (-1, type and message) on any exception. Example: "[ds] vm/d-000001.vmdk" and
        /// "e.vmdk" give "[ds] vm/e.vmdk".
        /// </summary>
        public static Tuple<int, string> ChangeDiskName(string newDiskName, string oldDiskName, string diskSaveDirectory, bool replaceOriName = false)
        {
            try
            {
                string split = diskSaveDirectory.IndexOf("\\") >= 0 ? "\\" : "/";
                string[] files = new string[] { "-delta.vmdk", "-ctk.vmdk", "-flat.vmdk" };
                string oldName = oldDiskName.IndexOf("/") > 0 ? oldDiskName.Substring(oldDiskName.LastIndexOf("/") + 1) : oldDiskName;
                string oldNameOri = GetOriDiskName(oldName);
                if (replaceOriName)
                    oldDiskName = oldDiskName.Replace(oldName,newDiskName);
                string fullPath = diskSaveDirectory + split + oldName;
                string fullPathNew = diskSaveDirectory + split + newDiskName;
                // The descriptor moves first, so the rewrites below work on fullPathNew; an
                // exception after this point leaves the moves already made in place.
                System.IO.File.Move(fullPath,fullPathNew);
                foreach (var f in files)
                {
                    string oldNameF = oldName.Replace(".vmdk", f);
                    string newNameF = newDiskName.Replace(".vmdk", f);

                    string fullPathF = diskSaveDirectory + split + oldNameF;
                    string fullPathNewF= diskSaveDirectory + split + newNameF;
                    if (!System.IO.File.Exists(fullPathF))
                    {
                        continue;
                    }
                    System.IO.File.Move(fullPathF, fullPathNewF);
                    // The descriptor's extent or changeTrackPath line naming the renamed file,
                    // if any, is pointed at the new name.
                    //change link
                    string[] lines = ReadFileAllLines(fullPathNew);
                    StreamWriter stream = new StreamWriter(fullPathNew, false);
                    foreach (var line in lines)
                    {
                        // Example: 'RW 100 VMFS "d-000001-delta.vmdk"' becomes 'RW 100 VMFS
                        // "e-delta.vmdk"' when d-000001.vmdk is renamed to e.vmdk; the old name
                        // must appear after the start of the line.
                        if ((line.StartsWith("RW ") || line.StartsWith("rw ")|| line.StartsWith("RO ")) && line.IndexOf(oldNameF)>0)
                        {
                            stream.WriteLine(line.Replace(oldNameF, newNameF));
                        }else if(line.StartsWith("changeTrackPath=") && line.IndexOf(oldNameF) > 0)
                        {
                            stream.WriteLine(line.Replace(oldNameF, newNameF));
                        }
                        else
                            stream.WriteLine(line);
                    }
                    stream.Close();
                }
                return new Tuple<int, string>(0, oldDiskName);
            }catch(Exception ex)
            {
                return new Tuple<int, string>(-1, ",Type:" + ex.GetType().ToString() + ",Message:" + ex.Message);
            }
        }       
        /// <summary>
        /// Tidies the config directory. With isDel, the given .vmx and the first .vmsd and .vmsn in
        /// cfgSaveDirectory are deleted. Otherwise, on success and only when no "sn" subdirectory
        /// exists yet, it is created and the .vmx plus every .vmsd and .vmsn are moved into it. If
        /// sn already exists, nothing is moved.
        /// </summary>
        public static void ClearUp(string beforeAddDiskCfgFile, string cfgSaveDirectory, bool success, bool isDel = false)
        {
            if (isDel)
            {
                System.IO.File.Delete(beforeAddDiskCfgFile);
                var csd = System.IO.Directory.GetFiles(cfgSaveDirectory, "*.vmsd");
                if(csd.Length>0) System.IO.File.Delete(csd[0]);
                var csn = System.IO.Directory.GetFiles(cfgSaveDirectory, "*.vmsn");
                if (csn.Length > 0) System.IO.File.Delete(csn[0]);
            }
            else
            {

                string dirName = cfgSaveDirectory + "\\sn";
                if (!System.IO.Directory.Exists(dirName) & success)
                {
                    System.IO.Directory.CreateDirectory(dirName);
                    // Paths are split at "\", so cfgSaveDirectory and beforeAddDiskCfgFile are
                    // expected in that form.
                    System.IO.File.Move(beforeAddDiskCfgFile, dirName + "\\" + beforeAddDiskCfgFile.Substring(beforeAddDiskCfgFile.LastIndexOf("\\") + 1));
                    string[] namesEnd = System.IO.Directory.GetFiles(cfgSaveDirectory, "*.vmsd");
                    foreach (var f in namesEnd)
                    {
                        string f2 = dirName + "\\" + f.Substring(f.LastIndexOf("\\") + 1);
                        System.IO.File.Move(f, f2);
                    }
                    var names = System.IO.Directory.GetFiles(cfgSaveDirectory, "*.vmsn");
                    foreach (var n in names)
                        System.IO.File.Move(n, dirName + "\\" + n.Substring(n.LastIndexOf("\\") + 1));

                }
            }
        }
        /// <summary>
        /// Renames the first entry of diskNames whose base name equals newDiskName's, ignoring
        /// case, to newDiskName. Its companion files are handled as in the single-name overload,
        /// except that moving -flat does not rewrite the descriptor. With replaceOriName the
        /// caller's list entry is replaced in place. Returns (0, "") after the first match, (1,
        /// "Not found...") when nothing matches, or (-1, type and message) on an exception.
        /// Example: ["[ds] vm/d-000002.vmdk"] and "d-000003.vmdk" share the base "d.vmdk".
        /// </summary>
        public static Tuple<int, string> ChangeDiskName(string newDiskName, List<string> diskNames, string diskSaveDirectory, bool replaceOriName = false)
        {
            try
            {

                string newNameOri= GetOriDiskName(newDiskName);
                string split = diskSaveDirectory.IndexOf("\\") >= 0 ? "\\" : "/";
                string[] files = new string[] { "-delta.vmdk", "-ctk.vmdk", "-flat.vmdk" };
                int index = -1;
                foreach (var dName in diskNames)
                {
                    index++;
                    string oldName = dName.IndexOf("/") > 0 ? dName.Substring(dName.LastIndexOf("/") + 1) : dName;
                    string oldNameOri = GetOriDiskName(oldName);
                    if (oldNameOri.ToLower() != newNameOri.ToLower()) continue;

                    if (replaceOriName)
                        diskNames[index] = dName.Replace(oldName, newDiskName);
                    string fullPath = diskSaveDirectory + split + oldName;
                    string fullPathNew = diskSaveDirectory + split + newDiskName;
                    System.IO.File.Move(fullPath, fullPathNew);
                    foreach (var f in files)
                    {
                        string oldNameF = oldName.Replace(".vmdk", f);
                        string newNameF = newDiskName.Replace(".vmdk", f);

                        string fullPathF = diskSaveDirectory + split + oldNameF;
                        string fullPathNewF = diskSaveDirectory + split + newNameF;
                        if (!System.IO.File.Exists(fullPathF))
                        {
                            continue;
                        }
                        System.IO.File.Move(fullPathF, fullPathNewF);
                        // A moved -flat file skips the descriptor rewrite below; only -delta and
                        // -ctk moves trigger it.
                        if (f == "-flat.vmdk")
                        {
                            continue;
                        }
                        //change link
                        string[] lines = ReadFileAllLines(fullPathNew);
                        StreamWriter stream = new StreamWriter(fullPathNew, false);
                        foreach (var line in lines)
                        {
                            if ((line.StartsWith("RW ") || line.StartsWith("rw ") || line.StartsWith("RO ")) && line.IndexOf(oldNameF) > 0)
                            {
                                stream.WriteLine(line.Replace(oldNameF, newNameF));
                            }
                            else if (line.StartsWith("changeTrackPath=") && line.IndexOf(oldNameF) > 0)
                            {
                                stream.WriteLine(line.Replace(oldNameF, newNameF));
                            }
                            else
                                stream.WriteLine(line);
                        }
                        stream.Close();
                    }


                    return new Tuple<int, string>(0, "");
                }


            }
            catch (Exception ex)
            {
                return new Tuple<int, string>(-1, ",Type:" + ex.GetType().ToString() + ",Message:" + ex.Message);
            }
            return new Tuple<int, string>(1, "Not found equals disk name:"+ newDiskName);
        }       
        /// <summary>
        /// Sets memSize, numvcpus and cpuid.coresPerSocket when the matching new value is above
        /// zero and keeps the existing line otherwise. A key missing from the file is appended at
        /// the end when its value is positive. addressType values are also set to "generated".
        /// Returns an empty string or the exception message.
        /// </summary>
        public static string ModifyConfiguration(int newCpus, int coreNumOfCpu, long newMemorySize, string cfgFile)
        {
            try
            {
              string[] cfgLnes=  ReadFileAllLines(cfgFile);
                StreamWriter cfgIns1 = new StreamWriter(cfgFile, false);
                bool hasMem = false;
                bool hasCpu = false;
                bool hasCores = false;
                // Bytes are written in MB. Example: 4294967296 bytes gives "4096".
                string cfgMem = string.Format("memSize = \"{0}\"", (newMemorySize / 1024 / 1024));
                string cfgCpu = string.Format("numvcpus = \"{0}\"", newCpus);
                string cfgCore = string.Format("cpuid.coresPerSocket = \"{0}\"", coreNumOfCpu);
                foreach (var ln in cfgLnes)
                {
                    if (ln.StartsWith("memSize=") || ln.StartsWith("memSize ="))
                    {
                        hasMem = true;
                        // Integer division rounds down: 1610612736 bytes gives 1536, and any
                        // positive size under 1048576 bytes writes "0".
                        if (newMemorySize > 0) cfgIns1.WriteLine(cfgMem);
                        else cfgIns1.WriteLine(ln); 
                    }
                    else if (ln.StartsWith("numvcpus=") || ln.StartsWith("numvcpus ="))
                    {
                        hasCpu = true;
                        if (newCpus > 0) cfgIns1.WriteLine(cfgCpu);
                        else cfgIns1.WriteLine(ln);
                    }
                    else if (ln.StartsWith("cpuid.coresPerSocket=") || ln.StartsWith("cpuid.coresPerSocket ="))
                    {
                        hasCores = true;
                        if (coreNumOfCpu > 0) cfgIns1.WriteLine(cfgCore);
                        else cfgIns1.WriteLine(ln);
                    }
                    else if (ln.IndexOf(".addressType=") > 0 || ln.IndexOf(".addressType =") > 0)
                    {
                        cfgIns1.WriteLine(ln.Substring(0, ln.IndexOf("=") + 1) + "\"generated\"");
                    }
                    else
                    cfgIns1.WriteLine(ln);
                }
                // Missing keys are added after all existing lines, in the order memory, CPUs,
                // cores.
                if (!hasMem &&newMemorySize>0) cfgIns1.WriteLine(cfgMem);
                if (!hasCpu && newCpus > 0) cfgIns1.WriteLine(cfgCpu);
                if (!hasCores && coreNumOfCpu > 0) cfgIns1.WriteLine(cfgCore);

                cfgIns1.Close();
                return "";
            }catch(Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// For each disk with a numbered suffix, points its local descriptor at the next lower
        /// number. Example: nfsLocal "D:\nfs" and "[ds] vm/d-000002.vmdk" map to
        /// "D:\nfs\vm\d-000002.vmdk" with parent "d-000001.vmdk". ChangeParent runs only when that
        /// parent file exists locally, and it also sets parentCID. Returns an empty string or the
        /// first exception's message.
        /// </summary>
        public static string Rename(List<string> diskNames, string nfsLocal)
        {
            try
            {
                foreach (var partDisk in diskNames)
                {
                    string disk = partDisk.Substring(partDisk.LastIndexOf("/") + 1);
                    int num = GetDiskNumber(disk);
                    if (num <= 0)
                    {
                        continue;
                    }
                    // (num - 1) keeps six digits, so num 1 gives "-000000.vmdk", which the next
                    // line turns into the plain base name "d.vmdk".
                    string disk2 = disk.Substring(0, disk.LastIndexOf("-")+1) + (num - 1).ToString("000000") + ".vmdk";
                    disk2 = disk2.Replace("-000000.vmdk", ".vmdk");
                    // The part after "] " is taken as relative to nfsLocal, with every "/" turned
                    // into "\".
                    string theDiskFull = (nfsLocal + "\\" + partDisk.Substring(partDisk.IndexOf("] ") + 2)).Replace("/", "\\");
                    string theDisk2Full = theDiskFull.Substring(0, theDiskFull.LastIndexOf("\\") + 1) + disk2;
                    if (File.Exists(theDisk2Full))
                        InstantHelper.ChangeParent(theDiskFull, disk2, true);
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
