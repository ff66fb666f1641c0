/*
 * Declares Excel's COM worksheet with its name, used range, full cell range and two-cell range
 * accessor, all called by DispId through IDispatch.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208D8-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Worksheet
    {
        [DispId(110)]
        string Name { [DispId(110)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// In Excel the used range begins at the first used cell, which need not be A1.
        /// </summary>
        [DispId(412)]
        Range UsedRange { [DispId(412)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// The whole sheet; indexing it by row and column gives one cell.
        /// </summary>
        [DispId(238)]
        Range Cells { [DispId(238)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// The Range property takes two cells, so it is reached through its accessor, as
        /// Range.get_Value is.
        /// </summary>
        [SpecialName]
        [DispId(197)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Range get_Range([In, MarshalAs(UnmanagedType.Struct)] object Cell1, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Cell2);
    }
}
