using System;
using System.Reflection;
using System.ComponentModel;

namespace WELBELOR.HyperV.Common
{
    /// <summary>
    /// Turns ErrCodes values into their Description text, or into a code and text pair.
    /// </summary>
    public class WelbelorEnum
    {
        /// <summary>
        /// Codes of a failed backup step.
        /// </summary>
        public enum BackupPerrorCode
        {
            ExecuteFailed = ErrCodes.Err4017
        }

        /// <summary>
        /// States of a VM that is not running, by the names VmMachineInfo.EnabledState carries (Msvm_ComputerSystem
        /// EnabledState 3 is "Disabled"; "Off" is the name PowerShell gives the same state).
        /// </summary>
        public enum EnableState
        {
            Off = 0,
            Disabled = 3
        }

        /// <summary>
        /// Falls back to the enum member name when the field has no DescriptionAttribute.
        /// </summary>
        public static string GetError(ErrCodes enumValue)
        {
            var strValue = enumValue.ToString();
            // For a value with no named member, ToString gives digits, GetField returns null, and
            // the next line throws.
            var fieldinfo = GetDescribedField(enumValue) ?? enumValue.GetType().GetField(strValue);
            var objs = fieldinfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (objs == null || objs.Length == 0) return strValue;
            var da = (DescriptionAttribute)objs[0];
            return da.Description;
        }

        /// <summary>
        /// A non-empty desc overrides the attribute text; the numeric code is always the enum's
        /// integer value.
        /// </summary>
        public static Tuple<int, string> GetErrorCode(ErrCodes enumValue,string desc="")
        {
            if (!string.IsNullOrEmpty(desc)) {
                return new Tuple<int, string>((int)enumValue, desc);
            }
            var fieldinfo = GetDescribedField(enumValue);
            if (fieldinfo == null) return new Tuple<int, string>((int)enumValue, "未知错误");
            var objs = fieldinfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (objs == null || objs.Length == 0) return new Tuple<int, string>((int)enumValue, "未知错误");
            var da = (DescriptionAttribute)objs[0];
            return new Tuple<int, string>((int)enumValue, da.Description);
        }
        /// <summary>
        /// enumValue is a plain int: the text is looked up on the ErrCodes member of that value.
        /// </summary>
        public static Tuple<int, string> GetErrorCode( int enumValue, string desc = "")
        {
            if (!string.IsNullOrEmpty(desc))
            {
                return new Tuple<int, string>(enumValue, desc);
            }
            var fieldinfo = GetDescribedField((ErrCodes)enumValue);
            // Guards the case where the digit string names no public field, so the default text
            // comes back.
            if (fieldinfo == null) return new Tuple<int, string>(enumValue, "未知错误");
            var objs = fieldinfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (objs == null || objs.Length == 0) return new Tuple<int, string>(enumValue, "未知错误");
            var da = (DescriptionAttribute)objs[0];
            return new Tuple<int, string>(enumValue, da.Description);
        }

        /// <summary>
        /// The member of this value that carries the Description (one meaning has several names; only
        /// one of them is described).
        /// </summary>
        private static FieldInfo GetDescribedField(ErrCodes enumValue)
        {
            foreach (var field in typeof(ErrCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if ((ErrCodes)field.GetValue(null) == enumValue && field.IsDefined(typeof(DescriptionAttribute), false))
                    return field;
            return null;
        }
    }
}
