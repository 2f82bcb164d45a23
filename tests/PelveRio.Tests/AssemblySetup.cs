using System.Runtime.CompilerServices;

// The parts share process-wide state (environment, user folders, the Revit-thread bridge): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelveRio.Tests
{
    internal static class AssemblySetup
    {
        // Mono marks a type broken for the whole run once the tool registry's scan of every type fails on it;
        // Filter Studio's handler is loaded first so that scan can't spoil it.
        [ModuleInitializer]
        internal static void LoadBeforeToolScan() => RuntimeHelpers.RunClassConstructor(typeof(PelveRio.FilterStudio.Core.StudioHandler).TypeHandle);
    }
}
