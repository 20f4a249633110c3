namespace ISCSIService
{
    /// <summary>
    /// JSON body of RpcIscsiService.RemoveTarget: the target by its IQN, or the targets of a task (the flag then
    /// comes from OperType). DeleteFlag "0" keeps the image, "1" deletes it, "2" deletes it with its links.
    /// </summary>
    public class RemoveTargetRequest
    {
        public string TargetIQN { get; set; }

        public string InitiatorIPAddress { get; set; }

        public string DeleteFlag { get; set; }

        public string OperType { get; set; }

        public int iTaskID { get; set; }
    }
}
