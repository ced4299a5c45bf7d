/*
 * Tests that managed classes exposed through ComClassVtables behave as native code sees them: each
 * test turns an object into a COM pointer, reads a function from its method table and calls it
 * with raw pointers. The results checked are the HRESULTs coming back, the values written through
 * out-pointers, and what the managed object recorded. TestStream and TestArchive record their
 * arguments and return fixed or test-chosen values, so each value seen from native code can be
 * traced back to managed code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using SharpSevenZip;
using Xunit;

/// <summary>
/// Records what native code hands the stream and answers with what each test sets.
/// </summary>
[ComExposedClass<ComClassVtables<TestStream>>]
class TestStream : IOutStream
{
    public byte[] Written;
    public int Result;
    /// <summary>
    /// When set, Write throws this instead of copying, so a test can check how a thrown exception
    /// reaches native code.
    /// </summary>
    public Exception Failure;

    public int Write(IntPtr data, uint size, IntPtr processedSize)
    {
        if (Failure != null)
        {
            throw Failure;
        }
        Written = new byte[size];
        Marshal.Copy(data, Written, 0, (int)size);
        Marshal.WriteInt32(processedSize, (int)size);
        return Result;
    }

    public void Seek(long offset, SeekOrigin seekOrigin, IntPtr newPosition)
    {
        // Adds the origin's enum value to the offset, so a test can tell from one written number
        // that both arguments arrived.
        Marshal.WriteInt64(newPosition, offset + (long)seekOrigin);
    }

    public int SetSize(ulong newSize)
    {
        // Echoes the requested size as the result, so a test can see that the return value reaches
        // native code unchanged.
        return (int)newSize;
    }
}

/// <summary>
/// Records each call native code makes on the reader and the writer.
/// </summary>
[ComExposedClass<ComClassVtables<TestArchive>>]
class TestArchive : IInArchive, IOutArchive
{
    public bool Closed;
    /// <summary>
    /// Counts calls that reach Extract or UpdateItems; the tests check that refused calls leave it
    /// unchanged.
    /// </summary>
    public int Calls;
    public uint[] Indexes;
    public uint NumItems;
    public int TestMode;
    public object Callback;
    public ISequentialOutStream OutStream;

    public void Close()
    {
        Closed = true;
    }

    public int Extract(uint[] indexes, uint numItems, int testMode, IArchiveExtractCallback extractCallback)
    {
        Calls++;
        (Indexes, NumItems, TestMode, Callback) = (indexes, numItems, testMode, extractCallback);
        return 7;
    }

    public int UpdateItems(ISequentialOutStream outStream, uint numItems, IArchiveUpdateCallback updateCallback)
    {
        Calls++;
        (OutStream, NumItems, Callback) = (outStream, numItems, updateCallback);
        return 9;
    }

    public void GetFileTimeType(IntPtr type)
    {
        // The value 2 has no meaning here; it only lets the test confirm the write through the
        // pointer.
        Marshal.WriteInt32(type, 2);
    }
}

/// <summary>
/// A callback that native code only hands on.
/// </summary>
class TestCallback : IArchiveExtractCallback, IArchiveUpdateCallback
{
}

public unsafe class AdapterTests
{
    /// <summary>
    /// A COM object's first field points to its method table; this returns entry index of that
    /// table. Entries 0 to 2 are the IUnknown methods, so the interface's own methods start at 3.
    /// </summary>
    static void* Slot(void* native, int index)
    {
        return (*(void***)native)[index];
    }

    [Fact]
    public void WritePassesBytesAndResultAndTurnsExceptionsIntoHResults()
    {
        TestStream stream = new TestStream { Result = 1 };
        void* native = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(stream);
        delegate* unmanaged[MemberFunction]<void*, IntPtr, uint, IntPtr, int> write = (delegate* unmanaged[MemberFunction]<void*, IntPtr, uint, IntPtr, int>)Slot(native, 3);
        byte[] data = { 1, 2, 3 };
        uint processed = 0;
        fixed (byte* bytes = data)
        {
            // Result was set to 1, so a return of 1 shows Write's own result is passed through
            // rather than replaced with 0.
            Assert.Equal(1, write(native, (IntPtr)bytes, 3, (IntPtr)(&processed)));
            Assert.Equal(data, stream.Written);
            Assert.Equal(3u, processed);

            stream.Failure = new IOException("full", unchecked((int)0x80070070));
            // The exception's HResult is expected as the returned code, instead of the exception
            // escaping into native code.
            Assert.Equal(unchecked((int)0x80070070), write(native, (IntPtr)bytes, 3, (IntPtr)(&processed)));
        }
    }

    [Fact]
    public void SeekReportsSuccessAndThePositionWritten()
    {
        void* native = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(new TestStream());
        long position = 0;
        // Offset 40 plus SeekOrigin.End (2) gives 42; Seek returns void, yet native code is
        // expected to see 0.
        Assert.Equal(0, ((delegate* unmanaged[MemberFunction]<void*, long, SeekOrigin, IntPtr, int>)Slot(native, 4))(native, 40, SeekOrigin.End, (IntPtr)(&position)));
        Assert.Equal(42, position);
    }

    [Fact]
    public void SetSizePassesTheResultOn()
    {
        void* native = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(new TestStream());
        Assert.Equal(5, ((delegate* unmanaged[MemberFunction]<void*, ulong, int>)Slot(native, 5))(native, 5));
    }

    [Fact]
    public void CloseClosesAndReportsSuccess()
    {
        TestArchive archive = new TestArchive();
        void* native = ComInterfaceMarshaller<IInArchive>.ConvertToUnmanaged(archive);
        // Close returns void, so the expected 0 comes from the call having completed, not from
        // Close.
        Assert.Equal(0, ((delegate* unmanaged[MemberFunction]<void*, int>)Slot(native, 3))(native));
        Assert.True(archive.Closed);
    }

    [Fact]
    public void ExtractCopiesIndexesConvertsTheCallbackAndRefusesOverflow()
    {
        TestArchive archive = new TestArchive();
        TestCallback callback = new TestCallback();
        void* native = ComInterfaceMarshaller<IInArchive>.ConvertToUnmanaged(archive);
        void* nativeCallback = ComInterfaceMarshaller<IArchiveExtractCallback>.ConvertToUnmanaged(callback);
        delegate* unmanaged[MemberFunction]<void*, uint*, uint, int, void*, int> extract = (delegate* unmanaged[MemberFunction]<void*, uint*, uint, int, void*, int>)Slot(native, 4);
        uint[] indexes = { 4, 0, 9 };
        fixed (uint* nativeIndexes = indexes)
        {
            Assert.Equal(7, extract(native, nativeIndexes, 3, 1, nativeCallback));
            Assert.Equal(indexes, archive.Indexes);
            // The indexes must arrive as a new managed array copied from the native buffer, not as
            // the caller's array.
            Assert.NotSame(indexes, archive.Indexes);
            Assert.Equal((3u, 1), (archive.NumItems, archive.TestMode));
            // Same object, so the native callback pointer is expected to be turned back into the
            // managed instance it came from.
            Assert.Same(callback, archive.Callback);

            // A count of 2147483648 is one past int.MaxValue and cannot size a managed array; the
            // call is expected to fail with this code before Extract runs.
            Assert.Equal(unchecked((int)0x80131516), extract(native, nativeIndexes, (uint)int.MaxValue + 1, 0, nativeCallback));
            // Still 1, which shows the refused call never reached Extract.
            Assert.Equal(1, archive.Calls);
        }
    }

    [Fact]
    public void UpdateItemsConvertsStreamAndCallbackAndRefusesWhatIsNoStream()
    {
        TestArchive archive = new TestArchive();
        TestStream stream = new TestStream();
        TestCallback callback = new TestCallback();
        void* native = ComInterfaceMarshaller<IOutArchive>.ConvertToUnmanaged(archive);
        void* nativeStream = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(stream);
        void* nativeCallback = ComInterfaceMarshaller<IArchiveUpdateCallback>.ConvertToUnmanaged(callback);
        delegate* unmanaged[MemberFunction]<void*, void*, uint, void*, int> updateItems = (delegate* unmanaged[MemberFunction]<void*, void*, uint, void*, int>)Slot(native, 3);

        Assert.Equal(9, updateItems(native, nativeStream, 2, nativeCallback));
        Assert.Same(stream, archive.OutStream);
        Assert.Same(callback, archive.Callback);
        Assert.Equal(2u, archive.NumItems);

        // The callback pointer is passed where the stream belongs; it does not implement
        // IOutStream, so the call is expected to fail and UpdateItems not to run.
        Assert.Equal(unchecked((int)0x80004002), updateItems(native, nativeCallback, 2, nativeCallback));
        Assert.Equal(1, archive.Calls);
    }

    [Fact]
    public void GetFileTimeTypeReportsSuccessAndTheValueWritten()
    {
        void* native = ComInterfaceMarshaller<IOutArchive>.ConvertToUnmanaged(new TestArchive());
        uint type = 0;
        Assert.Equal(0, ((delegate* unmanaged[MemberFunction]<void*, IntPtr, int>)Slot(native, 4))(native, (IntPtr)(&type)));
        Assert.Equal(2u, type);
    }

    [Fact]
    public void ExposedClassAnswersEachRegisteredInterfaceWithItsTable()
    {
        void* native = ComInterfaceMarshaller<IInArchive>.ConvertToUnmanaged(new TestArchive());
        foreach (Type type in new[] { typeof(IInArchive), typeof(IOutArchive) })
        {
            IIUnknownDerivedDetails details = StrategyBasedComWrappers.DefaultIUnknownInterfaceDetailsStrategy.GetIUnknownDerivedDetails(type.TypeHandle);
            Guid iid = details.Iid;
            Assert.Equal(0, Marshal.QueryInterface((IntPtr)native, in iid, out IntPtr answer));
            // The answer's method table must be the very one ComClassVtables registered for that
            // interface.
            Assert.True(*(void***)answer == details.ManagedVirtualMethodTable);
        }
        Guid streamIid = StrategyBasedComWrappers.DefaultIUnknownInterfaceDetailsStrategy.GetIUnknownDerivedDetails(typeof(IOutStream).TypeHandle).Iid;
        // TestArchive does not implement IOutStream, so its wrapper has no entry for that IID and
        // QueryInterface is expected to fail.
        Assert.Equal(unchecked((int)0x80004002), Marshal.QueryInterface((IntPtr)native, in streamIid, out IntPtr _));

        void* nativeStream = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(new TestStream());
        Guid sequentialOutStreamIid = new Guid("23170F69-40C1-278A-0000-000300020000");
        // A stream exposed as IOutStream is expected to also answer this IID.
        Assert.Equal(0, Marshal.QueryInterface((IntPtr)nativeStream, in sequentialOutStreamIid, out IntPtr _));
    }
}
