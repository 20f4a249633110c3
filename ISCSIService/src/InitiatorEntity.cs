/// <summary>
/// An initiator that logged in to a target.
/// </summary>
public class InitiatorEntity
{
    public string InitiatorName { get; set; }

    public string IPAddress { get; set; }
}
