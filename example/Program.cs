// Plays the native archive engine's part, which these machines don't have: it holds a COM pointer
// to a managed output stream and calls the stream's method table as native code does.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text;
using SharpSevenZip;

/// <summary>
/// An output stream over a MemoryStream, exposed to native code through its registered tables.
/// </summary>
[ComExposedClass<ComClassVtables<MemoryOutStream>>]
class MemoryOutStream : IOutStream
{
    public readonly MemoryStream Stream = new MemoryStream();

    public int Write(IntPtr data, uint size, IntPtr processedSize)
    {
        byte[] bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        Stream.Write(bytes, 0, bytes.Length);
        Marshal.WriteInt32(processedSize, bytes.Length);
        return 0;
    }

    public void Seek(long offset, SeekOrigin seekOrigin, IntPtr newPosition)
    {
        Marshal.WriteInt64(newPosition, Stream.Seek(offset, seekOrigin));
    }

    public int SetSize(ulong newSize)
    {
        Stream.SetLength((long)newSize);
        return 0;
    }
}

static unsafe class Program
{
    static void Main()
    {
        MemoryOutStream stream = new MemoryOutStream();
        void* native = ComInterfaceMarshaller<IOutStream>.ConvertToUnmanaged(stream);
        void** table = *(void***)native;

        Write(native, table, "Hello from the engine. ");
        Write(native, table, "Second piece of text.");
        long position = 0;
        int hr = ((delegate* unmanaged[MemberFunction]<void*, long, SeekOrigin, IntPtr, int>)table[4])(native, 0, SeekOrigin.Begin, (IntPtr)(&position));
        Console.WriteLine($"Seek to {position}: 0x{hr:X8}");
        Write(native, table, "HELLO");
        hr = ((delegate* unmanaged[MemberFunction]<void*, ulong, int>)table[5])(native, 30);
        Console.WriteLine($"SetSize 30: 0x{hr:X8}");

        Console.WriteLine($"Stream: \"{Encoding.ASCII.GetString(stream.Stream.ToArray())}\"");
        Marshal.Release((IntPtr)native);
    }

    static void Write(void* native, void** table, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        uint processed = 0;
        fixed (byte* data = bytes)
        {
            int hr = ((delegate* unmanaged[MemberFunction]<void*, IntPtr, uint, IntPtr, int>)table[3])(native, (IntPtr)data, (uint)bytes.Length, (IntPtr)(&processed));
            Console.WriteLine($"Write \"{text}\" ({processed} bytes): 0x{hr:X8}");
        }
    }
}
