namespace RPC.MSG
{
  /// <summary>
  /// JSON body of RpcIscsiService.CreateTarget. Path is "CB:&lt;target&gt;;&lt;parent&gt;", "CR:&lt;file&gt;" or
  /// "CI:&lt;file&gt;". Same fields as WELBELOR.HyperV.Common.AddTargetReq.
  /// </summary>
  public class AddTargetRequest
  {
    public string Path { get; set; }
    public bool IsBackup { get; set; }
    public int ITaskID { get; set; }
    public string BaseSharePath { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
  }

  /// <summary>
  /// JSON body of RpcIscsiService.RemoveTarget. DeleteFlag: "0" keep, "1" discard, "2" restore;
  /// InitiatorIPAddress carries "I2F" when an incremental backup became a full one.
  /// </summary>
  public class RemoveTargetRequest
  {
    public string TargetIQN { get; set; }
    public string InitiatorIPAddress { get; set; }
    public string DeleteFlag { get; set; }
    public string OperType { get; set; }
    public int ITaskID { get; set; }
  }
}
