/*
 * Implements the native-callable side of a seekable output stream. ABI_Write, ABI_Seek and
 * ABI_SetSize each look up the managed stream behind the dispatch pointer, forward their arguments
 * unchanged and return an HRESULT, converting any exception so it never reaches native code.
 * CreateManagedVirtualFunctionTable builds a six-slot table: IUnknown first, then Write, Seek and
 * SetSize. The sequential stream vtable in the writer's file uses this same table.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.Marshalling;

[DynamicInterfaceCastableImplementation]
interface IOutStreamComAdapter : SharpSevenZip.IOutStream
{
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_Write(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, System.IntPtr data, uint size, System.IntPtr processedSize)
    {
        int __retVal = default;
        try
        {
            // data and processedSize stay raw pointers, and Write's int result is returned as the
            // HRESULT, so the managed method decides the status.
            __retVal = System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IOutStream>(__this_native).Write(data, size, processedSize);
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_Seek(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, long offset, global::System.IO.SeekOrigin seekOrigin, System.IntPtr newPosition)
    {
        int __retVal = default;
        try
        {
            // The origin arrives typed as SeekOrigin with no range check. Native 0, 1 and 2 arrive
            // as Begin, Current and End, and any other value passes through as an undefined enum
            // value.
            System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IOutStream>(__this_native).Seek(offset, seekOrigin, newPosition);
            // Seek returns nothing, so success is reported as 0.
            __retVal = 0;
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvMemberFunction)])]
    internal static unsafe int ABI_SetSize(System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch* __this_native, ulong newSize)
    {
        int __retVal = default;
        try
        {
            // SetSize's own int result becomes the HRESULT.
            __retVal = System.Runtime.InteropServices.ComWrappers.ComInterfaceDispatch.GetInstance<SharpSevenZip.IOutStream>(__this_native).SetSize(newSize);
        }
        catch (global::System.Exception __exception)
        {
            __retVal = global::System.Runtime.InteropServices.Marshalling.ExceptionAsHResultMarshaller<int>.ConvertToUnmanaged(__exception);
        }
        return __retVal;
    }

    /// <summary>
    /// Builds the stream's method table: IUnknown's three slots, then Write, Seek and SetSize.
    /// </summary>
    internal static unsafe void** CreateManagedVirtualFunctionTable()
    {
        // Six slots, one more than the archive tables, to hold the third stream method.
        void** vtable = (void**)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(IOutStreamComAdapter), sizeof(void*) * 6);
        ComWrappers.GetIUnknownImpl(out *(IntPtr*)&vtable[0], out *(IntPtr*)&vtable[1], out *(IntPtr*)&vtable[2]);
        vtable[3] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, IntPtr, uint, IntPtr, int>)&ABI_Write;
        vtable[4] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, long, global::System.IO.SeekOrigin, IntPtr, int>)&ABI_Seek;
        // SetSize must stay in the last slot, because native callers index the table by position.
        vtable[5] = (delegate* unmanaged[MemberFunction]<ComWrappers.ComInterfaceDispatch*, ulong, int>)&ABI_SetSize;
        return vtable;
    }
}

class InArchiveVtable : IIUnknownInterfaceType
{
    static unsafe void** _vtable;
    public static unsafe void** ManagedVirtualMethodTable
    {
        get
        {
            // Built on first read; later reads return the cached pointer.
            if (_vtable == null)
            {
                _vtable = IInArchiveComAdapter.CreateManagedVirtualFunctionTable();
            }
            return _vtable;
        }
    }

    /// <summary>
    /// The identifier that pairs the reader's table with its native interface.
    /// </summary>
    public static Guid Iid { get; } = new Guid([0x69, 0xF, 0x17, 0x23, 0xC1, 0x40, 0x8A, 0x27, 0x0, 0x0, 0x0, 0x6, 0x0, 0x60, 0x0, 0x0]);
}
