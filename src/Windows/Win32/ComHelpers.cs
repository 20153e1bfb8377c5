/*
 * The support types that the interop structs declare: a struct that stands for a COM interface
 * names its interface ID (IComIID) and can fill a function table whose slots call a managed
 * implementation (IVTable). ComHelpers finds that managed implementation behind a native pointer.
 */
using global::System;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32;

internal interface IComIID
{
    static abstract ref readonly Guid Guid { get; }
}

internal unsafe interface IVTable
{
    /// <summary>The complete function table, IUnknown slots included.</summary>
    static abstract void* VTable { get; }
}

internal unsafe interface IVTable<TComInterface, TVTable> : IVTable
    where TComInterface : unmanaged, IVTable<TComInterface, TVTable>
    where TVTable : unmanaged
{
    /// <summary>Fills the slots after IUnknown's with the struct's native entry points.</summary>
    static abstract void PopulateVTable(TVTable* vtable);
}

internal static unsafe class ComHelpers
{
    private static readonly HRESULT E_NOINTERFACE = (HRESULT)unchecked((int)0x80004002);

    /// <summary>
    /// The native pointer of a COM callable wrapper made by ComWrappers leads back to the managed
    /// object; it must implement TInterface.
    /// </summary>
    internal static HRESULT UnwrapCCW<TThis, TInterface>(TThis* thisPtr, out TInterface @object)
        where TThis : unmanaged
        where TInterface : class
    {
        if (ComWrappers.ComInterfaceDispatch.GetInstance<object>((ComWrappers.ComInterfaceDispatch*)thisPtr) is TInterface found)
        {
            @object = found;
            return (HRESULT)0;
        }
        @object = null!;
        return E_NOINTERFACE;
    }

    /// <summary>
    /// Builds TComInterface's function table once: IUnknown from ComWrappers, the rest from
    /// PopulateVTable. It lives as long as the type.
    /// </summary>
    internal static void* CreateVTable<TComInterface, TVTable>()
        where TComInterface : unmanaged, IVTable<TComInterface, TVTable>
        where TVTable : unmanaged
    {
        var vtable = (void**)global::System.Runtime.CompilerServices.RuntimeHelpers.AllocateTypeAssociatedMemory(
            typeof(TComInterface), sizeof(TVTable));
        ComWrappers.GetIUnknownImpl(out var queryInterface, out var addRef, out var release);
        vtable[0] = (void*)queryInterface;
        vtable[1] = (void*)addRef;
        vtable[2] = (void*)release;
        TComInterface.PopulateVTable((TVTable*)vtable);
        return vtable;
    }
}
