// Namespaces the handler pieces import (VmESXiHandler.cs, .4.cs, .5.cs) without using a type of them: the
// Thrift services and helper libraries they belonged to are not part of this repository. Declaring them keeps
// the pieces' using directives as they are.
namespace RPC.AGENT { }
namespace RPC.Client { }
namespace RPC.FS { }
namespace RPC.RDISK { }
namespace RPC.SCHE { }
namespace RPC.WORKER { }
namespace SystemInfo { }
namespace SystemShell { }
namespace ThriftVMQuery { }
namespace VMHelper.Config { }
namespace VMHelper.Lib { }
namespace VMHelper.NativeVm { }
namespace VMHelper.SnapshotCatalog { }
namespace VMM65.Commons { }
namespace VimApi { }
