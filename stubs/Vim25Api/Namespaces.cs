// Stand-in for two namespaces of the vSphere client library that 003_VMM65 imports with `using` (COperater.cs and
// InstantOperater.StartBackup.cs: Vim25Service; InstantOperater.NfsConfigNvram.cs: Vim25Api.VimVsanService) without using any type of
// them. A namespace reaches another assembly only through a type in it, hence one empty marker type each.
namespace Vim25Service
{
    public static class NamespaceMarker { }
}

namespace Vim25Api.VimVsanService
{
    public static class NamespaceMarker { }
}
