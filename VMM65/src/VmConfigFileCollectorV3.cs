/*
 * Checks the backup root for vm.vmx and vm.nvram and reports their state as the vmFiles array used
 * by the manifest. A present vmx is rewritten in place as UTF-8 without a BOM, with its .encoding
 * line set to UTF-8. A present nvram is left byte-for-byte untouched. Missing files are only
 * logged and marked pending, so nothing here fails on their absence.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using VMHelper;

namespace VMM65
{
    internal sealed class VmConfigFileCollectorV3
    {
        public JArray CollectOrMarkPending(string backupRoot)
        {
            var vmxPath = Path.Combine(backupRoot, "vm.vmx");
            var nvramPath = Path.Combine(backupRoot, "vm.nvram");
            var vmxStatus = "pending_collected_by_utilservice";
            var nvramStatus = "pending_collected_by_utilservice";

            if (File.Exists(vmxPath))
            {
                NormalizeVmxToUtf8(vmxPath);
                vmxStatus = "collected_utf8";
            }
            else
            {
                CLog.WriteLine("[VmConfigFileCollectorV3] vm.vmx is not collected yet; manifest marks it pending.");
            }

            if (File.Exists(nvramPath))
            {
                nvramStatus = "collected_raw";
            }
            else
            {
                CLog.WriteLine("[VmConfigFileCollectorV3] vm.nvram is not collected yet; manifest marks it pending.");
            }

            return BackupManifestStoreV3.BuildVmFiles(vmxStatus, nvramStatus);
        }

        /// <summary>
        /// Decodes with strict UTF-8 when the bytes validate, else with Encoding.Default. The file
        /// is always rewritten, even when it was already UTF-8.
        /// </summary>
        private static void NormalizeVmxToUtf8(string vmxPath)
        {
            var bytes = File.ReadAllBytes(vmxPath);
            Encoding encoding = LooksLikeUtf8(bytes)
                ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                : Encoding.Default;

            string text = encoding.GetString(bytes);
            string normalized = NormalizeEncodingLine(text);
            File.WriteAllText(vmxPath, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// The strict decoder throws DecoderFallbackException on the first invalid byte sequence,
        /// which this method turns into false.
        /// </summary>
        private static bool LooksLikeUtf8(byte[] bytes)
        {
            try
            {
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts CRLF and lone CR to LF before splitting, then rejoins with Environment.NewLine,
        /// so line endings change too. Only the first line starting with .encoding, ignoring
        /// leading whitespace and case, is replaced. When no such line exists, the setting is
        /// inserted as the new first line.
        /// </summary>
        private static string NormalizeEncodingLine(string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' });
            bool replaced = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith(".encoding", StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = ".encoding = \"UTF-8\"";
                    replaced = true;
                    break;
                }
            }

            if (!replaced)
                return ".encoding = \"UTF-8\"" + Environment.NewLine + string.Join(Environment.NewLine, lines);

            return string.Join(Environment.NewLine, lines);
        }
    }
}
