/*
 * Bit flags that can be combined; All is the five flags together, 1+2+4+8+16 = 31.
 */
using System;

namespace Setup.Core.Install;

[Flags]
public enum UninstallScope
{
    None = 0,
    Services = 1,
    Files = 2,
    WebSite = 4,
    PolkitRule = 8,
    ServiceUser = 16,
    All = Services | Files | WebSite | PolkitRule | ServiceUser,
}
