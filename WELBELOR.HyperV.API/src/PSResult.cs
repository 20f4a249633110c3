/*
 * Result wrapper for PSHelper's typed executors: Succeeded and ErrorMessage report the outcome,
 * and the payload is in Data for single-object calls or in Datas for list calls. Datas starts as
 * an empty list; ErrorCode is never set here.
 */
using System.Collections.Generic;

namespace WELBELOR.HyperV.API
{
    public class PSResult<T>
    {
        public PSResult()
        {
            this.Datas = new List<T>();
        }

        public static PSResult<T> ErrorResult(string message)
        {
            return new PSResult<T>() { Succeeded = false, ErrorMessage = message, Data = default(T) };
        }

        public static PSResult<T> SuccessResult(T t)
        {
            return new PSResult<T>() { Succeeded = true, ErrorMessage = "", Data = t };
        }

        public static PSResult<T> SuccessResult(List<T> ts)
        {
            return new PSResult<T>() { Succeeded = true, ErrorMessage = "", Datas = ts };
        }

        public bool Succeeded { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public T Data { get; set; }

        public List<T> Datas { get; set; }
    }
}
