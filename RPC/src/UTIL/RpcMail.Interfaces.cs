namespace RPC.UTIL
{
  public partial class RpcMail
  {
    /// <summary>
    /// The mail service declares no calls.
    /// </summary>
    public interface ISync {
    }

    public interface Iface : ISync {
    }
  }
}
