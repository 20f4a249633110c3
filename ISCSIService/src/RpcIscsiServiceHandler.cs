using Newtonsoft.Json;
using RPC.VM;
using AddTargetRequest = WELBELOR.HyperV.Common.AddTargetReq;

namespace ISCSIService
{
    /// <summary>
    /// RpcIscsiService: the JSON requests go to ISCSIMoniter, its replies go back as JSON. A body that is not JSON of
    /// the request counts as no request.
    /// </summary>
    internal class RpcIscsiServiceHandler : RpcIscsiService.Iface
    {
        public string CreateTarget(string strJson)
        {
            return JsonConvert.SerializeObject(ISCSIMoniter.AddTarget(Parse<AddTargetRequest>(strJson)));
        }

        public string RemoveTarget(string strJson)
        {
            return JsonConvert.SerializeObject(ISCSIMoniter.RemoveTarget(Parse<RemoveTargetRequest>(strJson)));
        }

        private static T Parse<T>(string strJson) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(strJson ?? "");
            }
            catch (JsonException ex)
            {
                Program.OnLogEntry("rpc", "invalid request:" + ex.Message);
                return null;
            }
        }
    }
}
