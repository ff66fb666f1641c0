/*
 * Declares, as an embedded interop type, just the part of Excel's Range COM interface that this
 * program calls. Each member's DispId must match Excel's, because calls are made by dispatch id,
 * not by slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// TypeIdentifier with this GUID lets the type stand for Excel's Range at run time without a
    /// separate interop assembly.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range : System.Collections.IEnumerable
    {
        [DispId(240)]
        int Column { [MethodImpl(MethodImplOptions.PreserveSig), DispId(240)] get; }

        [DispId(257)]
        int Row { [MethodImpl(MethodImplOptions.PreserveSig), DispId(257)] get; }
        [DispId(258)]
        Range Rows { [return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.PreserveSig), DispId(258)] get; }
        [DispId(241)]
        Range Columns { [return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.PreserveSig), DispId(241)] get; }

        [DispId(118)]
        int Count { [MethodImpl(MethodImplOptions.PreserveSig), DispId(118)] get; }

        /// <summary>
        /// Default member, dispatch id 0: range[row, column] reads or writes one cell using Excel's
        /// 1-based indexes; both arguments are optional.
        /// </summary>
        [IndexerName("_Default")]
        object this[[MarshalAs(UnmanagedType.Struct), In, Optional] object RowIndex, [MarshalAs(UnmanagedType.Struct), In, Optional] object ColumnIndex] { [MethodImpl(MethodImplOptions.PreserveSig), DispId(0)][return: MarshalAs(UnmanagedType.Struct)]get; [MethodImpl(MethodImplOptions.PreserveSig), DispId(0)][param: In, Optional, MarshalAs(UnmanagedType.Struct)]set; }

        /// <summary>
        /// Returns the cells of this range that match the given XlCellType; Value can narrow the
        /// match further.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.PreserveSig), DispId(410)]
        Range SpecialCells([In] XlCellType Type, [MarshalAs(UnmanagedType.Struct), In, Optional] object Value);

        /// <summary>
        /// Reads or writes cell values as raw values, without the currency and date conversion that
        /// Value applies.
        /// </summary>
        Object Value2 { [MethodImpl(MethodImplOptions.PreserveSig), DispId(1388)][return: MarshalAs(UnmanagedType.Struct)]get; [MethodImpl(MethodImplOptions.PreserveSig), DispId(1388)][param: In, MarshalAs(UnmanagedType.Struct)]set; }

        /// <summary>
        /// Value takes a parameter, so C# exposes it as separate get_Value and set_Value methods
        /// that share dispatch id 6.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [SpecialName]
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(6)]
        object get_Value([MarshalAs(UnmanagedType.Struct), In, Optional] object RangeValueDataType);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [SpecialName]
        [DispId(6)]
        void set_Value([MarshalAs(UnmanagedType.Struct), In, Optional] object RangeValueDataType, [MarshalAs(UnmanagedType.Struct), In, Optional] object value);

    }
}
