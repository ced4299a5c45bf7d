/*
 * Lets native code call a managed archive reader through COM. Each ABI_ method is an unmanaged
 * entry point: it recovers the managed object behind the dispatch pointer, converts the native
 * arguments, calls the matching interface method and returns an HRESULT.
 * CreateManagedVirtualFunctionTable places those entry points in the slot order native callers
 * index by. The class at the end of the file builds the writer's table lazily on first use and
 * pairs it with an interface identifier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

[DynamicInterfaceCastableImplementation]
partial interface IInArchiveComAdapter : SharpSevenZip.IInArchive
{
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_Close(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native)
    {
        int __retVal = default;
        try
        {
            System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IInArchive>(__this_native).Close();
            // Close returns nothing, so success is reported as 0 (S_OK).
            __retVal = 0;
        }
        catch (global::System.Exception __exception)
        {
            // No exception may escape an UnmanagedCallersOnly method, so the exception's HResult
            // is returned to the native caller instead.
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_Extract(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, uint* __indexes_native, uint numItems, int testMode, void* __extractCallback_native)
    {
        uint[] __indexes_managed = default;
        global::SharpSevenZip.IArchiveExtractCallback __extractCallback_managed = default;
        int __retVal = default;
        int __indexes_native_numElements;
        Unsafe.SkipInit(out __indexes_native_numElements);
        try
        {
            __extractCallback_managed = ComInterfaceMarshaller<global::SharpSevenZip.IArchiveExtractCallback>.ConvertToManaged(__extractCallback_native);
            // Checked cast: a count above int.MaxValue throws OverflowException, which the catch
            // turns into an HRESULT before anything is copied.
            __indexes_native_numElements = checked((int)numItems);
            __indexes_managed = ArrayMarshaller<uint, uint>.AllocateContainerForManagedElements(__indexes_native, __indexes_native_numElements);
            // Copies the native indexes into a new managed array of numItems elements, so the
            // managed method gets its own array rather than the caller's buffer; for example,
            // numItems 3 yields a three-element array.
            ArrayMarshaller<uint, uint>.GetUnmanagedValuesSource(__indexes_native, __indexes_native_numElements).CopyTo(ArrayMarshaller<uint, uint>.GetManagedValuesDestination(__indexes_managed));
            // Extract's own int result is passed back unchanged as the HRESULT, and numItems is
            // passed again alongside the array.
            __retVal = System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IInArchive>(__this_native).Extract(__indexes_managed, numItems, testMode, __extractCallback_managed);
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    /// <summary>
    /// Builds the reader's method table: IUnknown's three slots, then Close and Extract.
    /// </summary>
    internal static unsafe void** CreateManagedVirtualFunctionTable()
    {
        // Five pointer-sized slots in memory tied to the type's lifetime, so the table stays valid
        // while native code holds pointers into it.
        void** vtable = (void**)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(IInArchiveComAdapter), sizeof(void*) * 5);
        // Slots 0 to 2 take the runtime's QueryInterface, AddRef and Release. The interface
        // methods must follow in native declaration order, or callers reach the wrong method.
        ComWrappers.GetIUnknownImpl(out *(IntPtr*)&vtable[0], out *(IntPtr*)&vtable[1], out *(IntPtr*)&vtable[2]);
        vtable[3] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, int>)&ABI_Close;
        vtable[4] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, uint*, uint, int, void*, int>)&ABI_Extract;
        return vtable;
    }
}

class OutArchiveVtable : IIUnknownInterfaceType
{
    static unsafe void** _vtable;
    public static unsafe void** ManagedVirtualMethodTable
    {
        get
        {
            // Built once on first read, then cached in the static field.
            if (_vtable == null)
            {
                _vtable = IOutArchiveComAdapter.CreateManagedVirtualFunctionTable();
            }
            return _vtable;
        }
    }

    /// <summary>
    /// The identifier native code asks for to get this table; it must match byte for byte.
    /// </summary>
    public static Guid Iid { get; } = new Guid([0x69, 0xF, 0x17, 0x23, 0xC1, 0x40, 0x8A, 0x27, 0x0, 0x0, 0x0, 0x6, 0x0, 0xA0, 0x0, 0x0]);
}
