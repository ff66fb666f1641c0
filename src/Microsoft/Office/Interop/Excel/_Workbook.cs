/*
 * Declares Excel's COM workbook with its Sheets and Close, called by DispId through IDispatch.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Workbook
    {
        [DispId(485)]
        Sheets Sheets { [DispId(485)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Arguments left out reach Excel as missing, so it applies its own defaults for saving and
        /// the file name.
        /// </summary>
        [DispId(277)]
        void Close([In, Optional, MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Filename,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);
    }
}
