namespace VMM65
{
    internal static class VsphereSnapshotFaultClassifier
    {
        internal static bool IsQuiesceFailure(Vim25Api.MethodFault fault)
        {
            // A quiesce fault may be nested as a fault cause; search the whole cause chain.
            for (Vim25Api.MethodFault current = fault; current != null;
                current = current.faultCause == null ? null : current.faultCause.fault)
            {
                if (current is Vim25Api.ApplicationQuiesceFault ||
                    current is Vim25Api.FilesystemQuiesceFault)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
