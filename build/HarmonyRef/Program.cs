// Build tool: Lib.Harmony 2.4.3 gives netstandard builds its API through the Lib.Harmony.Ref package, which
// the package registry here does not serve. This writes the same compile-time reference from the package's
// net48 build by pointing its mscorlib references at netstandard 2.1, which defines every type it names.
// Usage: HarmonyRef <net48 0Harmony.dll> <output 0Harmony.dll>
using System;
using Mono.Cecil;

using ModuleDefinition module = ModuleDefinition.ReadModule(args[0]);
foreach (AssemblyNameReference reference in module.AssemblyReferences)
{
    if (reference.Name != "mscorlib") continue;
    reference.Name = "netstandard";
    reference.Version = new Version(2, 1, 0, 0);
    reference.PublicKeyToken = new byte[] { 0xcc, 0x7b, 0x13, 0xff, 0xcd, 0x2d, 0xdd, 0x51 };
}
module.Write(args[1]);
