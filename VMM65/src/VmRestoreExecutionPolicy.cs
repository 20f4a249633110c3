namespace VMM65 {
    /// <summary>
    /// Free ESXi hosts are restored through SSH. All other hosts use the paid SDK provider.
    /// </summary>
    internal sealed class VmRestoreExecutionPolicy {
        private VmRestoreExecutionPolicy(VmRestoreProviderKind providerKind){ ProviderKind = providerKind; }
        internal VmRestoreProviderKind ProviderKind { get; private set; }
        internal static VmRestoreExecutionPolicy Create(bool isFreeEsxi){
            return new VmRestoreExecutionPolicy(isFreeEsxi
                ? VmRestoreProviderKind.FreeSsh : VmRestoreProviderKind.PaidSdk);
        }
    }
}
