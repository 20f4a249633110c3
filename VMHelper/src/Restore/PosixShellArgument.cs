/*
 * Wraps a value in single quotes for a POSIX shell, rewriting each embedded quote: it's becomes
 * 'it'"'"'s'.
 */
using System;

namespace VMHelper.Restore
{
    public static class PosixShellArgument
    {
        public static string Quote(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return "'" + value.Replace("'", "'\"'\"'") + "'";
        }
    }
}
