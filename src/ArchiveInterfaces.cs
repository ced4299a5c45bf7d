using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SharpSevenZip
{
    /// <summary>
    /// An archive reader that native code closes and extracts from through its method table.
    /// </summary>
    [IUnknownDerived<InArchiveVtable, IInArchiveComAdapter>]
    public interface IInArchive
    {
        void Close();
        int Extract(uint[] indexes, uint numItems, int testMode, IArchiveExtractCallback extractCallback);
    }

    /// <summary>
    /// An archive writer that native code asks to update its items and for its file time type.
    /// </summary>
    [IUnknownDerived<OutArchiveVtable, IOutArchiveComAdapter>]
    public interface IOutArchive
    {
        int UpdateItems(ISequentialOutStream outStream, uint numItems, IArchiveUpdateCallback updateCallback);
        void GetFileTimeType(IntPtr type);
    }

    /// <summary>
    /// A stream that native code writes to in order; the result of each write is its HRESULT.
    /// </summary>
    public interface ISequentialOutStream
    {
        int Write(IntPtr data, uint size, IntPtr processedSize);
    }

    /// <summary>
    /// An output stream that native code may also seek and resize.
    /// </summary>
    [IUnknownDerived<SequentialOutStreamVtable, IOutStreamComAdapter>]
    public interface IOutStream : ISequentialOutStream
    {
        void Seek(long offset, SeekOrigin seekOrigin, IntPtr newPosition);
        int SetSize(ulong newSize);
    }

    /// <summary>
    /// The callback handed to an extraction; nothing here calls it, it is only passed on.
    /// </summary>
    public interface IArchiveExtractCallback
    {
    }

    /// <summary>
    /// The callback handed to an update; nothing here calls it, it is only passed on.
    /// </summary>
    public interface IArchiveUpdateCallback
    {
    }

    /// <summary>
    /// Lists a table entry for each registered interface that T implements, so a managed object of
    /// that class reaches native code through the same wrappers the adapters convert back with; the
    /// entries are built once on first use and kept.
    /// </summary>
    public unsafe class ComClassVtables<T> : IComExposedClass
    {
        static ComWrappers.ComInterfaceEntry* _entries;
        static int _count;

        public static ComWrappers.ComInterfaceEntry* GetComInterfaceEntries(out int count)
        {
            if (_entries == null)
            {
                List<ComWrappers.ComInterfaceEntry> entries = new List<ComWrappers.ComInterfaceEntry>();
                foreach (Type type in typeof(T).GetInterfaces())
                {
                    IIUnknownDerivedDetails details = StrategyBasedComWrappers.DefaultIUnknownInterfaceDetailsStrategy.GetIUnknownDerivedDetails(type.TypeHandle);
                    if (details != null)
                    {
                        entries.Add(new ComWrappers.ComInterfaceEntry { IID = details.Iid, Vtable = (IntPtr)details.ManagedVirtualMethodTable });
                    }
                }
                ComWrappers.ComInterfaceEntry* table = (ComWrappers.ComInterfaceEntry*)RuntimeHelpers.AllocateTypeAssociatedMemory(typeof(ComClassVtables<T>), sizeof(ComWrappers.ComInterfaceEntry) * entries.Count);
                entries.CopyTo(new Span<ComWrappers.ComInterfaceEntry>(table, entries.Count));
                _count = entries.Count;
                _entries = table;
            }
            count = _count;
            return _entries;
        }
    }
}
