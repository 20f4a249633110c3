namespace RPC.TASK
{

/// <summary>
/// Error and status codes compared with int values, so they are int constants. Every
/// spelling of one meaning carries the same value.
/// </summary>
public static class TaskStatus
{
  public const int Cancelling = 5;
  public const int kTaskStoped = 5;
}

/// <summary>
/// Error and status codes compared with int values, so they are int constants. Every
/// spelling of one meaning carries the same value.
/// </summary>
public static class rpc_task_status
{
  public const int STATUS_CANCELED = 5;
}

}
