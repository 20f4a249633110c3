/*
 * Asks the iSCSI service over Thrift to remove a target and returns a pair: error text, which is
 * empty on success, and the image size from the reply. The request and reply travel as JSON
 * strings.
 */
using Newtonsoft.Json;
using RPC.MSG;
using RPC.VM;
using System;
using Thrift.Protocol;
using Thrift.Transport;
using WELBELOR.HyperV.Common;

namespace AM.TransferServer
{
    partial class UtilMonitor
    {
        /// <summary>
        /// 调用iSCSI服务(RpcIscsiService.RemoveTarget)删除共享，返回错误信息(成功为空)和镜像大小
        /// </summary>
        static Tuple<string, long> RemoveIscsi(string targetIqn, string iscsiIP, int iscsiPort, string deleteFlag)
        {
            RemoveTargetRequest rt = new RemoveTargetRequest
            {
                TargetIQN = targetIqn,
                DeleteFlag = deleteFlag,
                InitiatorIPAddress = ""
            };
            try
            {
                // The framed transport and the "RpcIscsiService" multiplex name have to match how
                // the service registers its processor.
                using (TFramedTransport trans = new TFramedTransport(new TSocket(iscsiIP, iscsiPort)))
                {
                    using (TBinaryProtocol protocol = new TBinaryProtocol(trans))
                    {
                        TMultiplexedProtocol multi = new TMultiplexedProtocol(protocol, "RpcIscsiService");
                        var client = new RpcIscsiService.Client(multi);
                        trans.Open();
                        RTResponse resResult = JsonConvert.DeserializeObject<RTResponse>(client.RemoveTarget(JsonConvert.SerializeObject(rt)));
                        if (resResult.IError == 0)
                            return new Tuple<string, long>("", resResult.ImageSize);
                        // When IError is non-zero, the service's error text is passed on together
                        // with the size it reported.
                        return new Tuple<string, long>(resResult.ErrText, resResult.ImageSize);
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, Thrift and JSON failures all end here, with size 0.
                return new Tuple<string, long>(ex.Message, 0);
            }
        }
    }
}
