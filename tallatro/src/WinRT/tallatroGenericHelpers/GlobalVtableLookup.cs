/*
 * Registers two lookups with the WinRT interop layer when the module loads, so that
 * NamedPipeSingleInstance is exposed to COM as Windows.Foundation.IClosable, the WinRT form of
 * IDisposable.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using WinRT;
namespace WinRT.tallatroGenericHelpers;

internal static class GlobalVtableLookup
{
    /// <summary>
    /// ModuleInitializer runs this once, before other code in the assembly runs, so both lookups
    /// exist before any wrapper is built.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializerAttribute]
    internal static void InitializeGlobalVtableLookup()
    {
        ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
        ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
    }

    private static ComWrappers.ComInterfaceEntry[]? LookupVtableEntries(Type type)
    {
        // This matches on the full type name as text, so renaming or moving that class makes both
        // lookups return null.
        if (type.ToString() is "tallatro.Infrastructure.SingleInstance.NamedPipeSingleInstance")
        {
            return [
                new ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.System.IDisposableMethods.IID,
                    Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                }];
        }
        return null;
    }

    private static string? LookupRuntimeClassName(Type type)
    {
        if (type.ToString() is "tallatro.Infrastructure.SingleInstance.NamedPipeSingleInstance")
        {
            return "Windows.Foundation.IClosable";
        }
        return null;
    }
}
