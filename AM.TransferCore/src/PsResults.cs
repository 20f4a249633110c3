using System.Collections.Generic;

namespace AM.TransferCore
{
    /// <summary>
    /// Result of a PowerShell call (the shape of WELBELOR.HyperV.API.PSResult, which depends on this
    /// assembly): Datas holds the mapped output objects.
    /// </summary>
    public class PsResults<T>
    {
        public PsResults()
        {
            this.Datas = new List<T>();
        }

        public static PsResults<T> ErrorResult(string message)
        {
            return new PsResults<T>() { Succeeded = false, ErrorMessage = message };
        }

        public static PsResults<T> SuccessResult(List<T> ts)
        {
            return new PsResults<T>() { Succeeded = true, ErrorMessage = "", Datas = ts };
        }

        public bool Succeeded { get; set; }

        public string ErrorMessage { get; set; }

        public List<T> Datas { get; set; }
    }
}
