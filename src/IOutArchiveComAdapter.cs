/*
 * Exposes a managed archive writer to native COM callers. Two unmanaged entry points,
 * ABI_UpdateItems and ABI_GetFileTimeType, resolve the managed object behind the dispatch pointer
 * and call the interface method. Each reports an HRESULT, converting any exception instead of
 * throwing it. CreateManagedVirtualFunctionTable lays them out after IUnknown's three slots. The
 * class below caches the out-stream adapter's table under another identifier.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

[DynamicInterfaceCastableImplementation]
partial interface IOutArchiveComAdapter : SharpSevenZip.IOutArchive
{
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_UpdateItems(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, void* __outStream_native, uint numItems, void* __updateCallback_native)
    {
        global::SharpSevenZip.ISequentialOutStream __outStream_managed = default;
        global::SharpSevenZip.IArchiveUpdateCallback __updateCallback_managed = default;
        int __retVal = default;
        try
        {
            // Both interface pointers become managed wrappers before the call. If either
            // conversion throws, UpdateItems is never reached and the exception's HRESULT is
            // returned.
            __updateCallback_managed = ComInterfaceMarshaller<global::SharpSevenZip.IArchiveUpdateCallback>.ConvertToManaged(__updateCallback_native);
            __outStream_managed = ComInterfaceMarshaller<global::SharpSevenZip.ISequentialOutStream>.ConvertToManaged(__outStream_native);
            // UpdateItems' own int result is the HRESULT native code sees.
            __retVal = System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IOutArchive>(__this_native).UpdateItems(__outStream_managed, numItems, __updateCallback_managed);
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_GetFileTimeType(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, System.IntPtr type)
    {
        int __retVal = default;
        try
        {
            // The native pointer is passed through as a raw IntPtr, and because the method's
            // result isn't used, success reports 0.
            System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IOutArchive>(__this_native).GetFileTimeType(type);
            __retVal = 0;
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    /// <summary>
    /// Builds the writer's method table: IUnknown's three slots, then UpdateItems and
    /// GetFileTimeType.
    /// </summary>
    internal static unsafe void** CreateManagedVirtualFunctionTable()
    {
        // Same five-slot layout as the reader's table, but the memory belongs to this adapter
        // type.
        void** vtable = (void**)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(IOutArchiveComAdapter), sizeof(void*) * 5);
        ComWrappers.GetIUnknownImpl(out *(IntPtr*)&vtable[0], out *(IntPtr*)&vtable[1], out *(IntPtr*)&vtable[2]);
        // Slot 3 takes three native arguments after the dispatch pointer: the stream, the item
        // count and the callback.
        vtable[3] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, void*, uint, void*, int>)&ABI_UpdateItems;
        vtable[4] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, IntPtr, int>)&ABI_GetFileTimeType;
        return vtable;
    }
}

class SequentialOutStreamVtable : IIUnknownInterfaceType
{
    static unsafe void** _vtable;
    public static unsafe void** ManagedVirtualMethodTable
    {
        get
        {
            // Built on first access and reused after that.
            if (_vtable == null)
            {
                // The sequential stream identifier is served by the out-stream adapter's six-slot
                // table, in which Write sits at slot 3.
                _vtable = IOutStreamComAdapter.CreateManagedVirtualFunctionTable();
            }
            return _vtable;
        }
    }

    public static Guid Iid { get; } = new Guid([0x69, 0xF, 0x17, 0x23, 0xC1, 0x40, 0x8A, 0x27, 0x0, 0x0, 0x0, 0x3, 0x0, 0x2, 0x0, 0x0]);
}
