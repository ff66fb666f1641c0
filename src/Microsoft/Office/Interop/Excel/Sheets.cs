using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Trimmed embedded COM type: only the members declared here can be called. It is late-bound
    /// through IDispatch, so each member is reached by its DispId, which must match Excel's.
    /// </summary>
    [ComImport]
    [Guid("000208D7-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sheets : System.Collections.IEnumerable
    {
        int Count { [DispId(118)] get; }

        [IndexerName("_Default")]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [DispId(0)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }
}
