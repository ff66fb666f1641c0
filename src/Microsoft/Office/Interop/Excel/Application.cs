using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Excel's application. Its CoClass is the stand-in that reads workbooks where Excel is
    /// missing (stubs/Excel), so new Application() makes that.
    /// </summary>
    [ComImport]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(ExcelStandIn.ApplicationStandIn))]
    public interface Application
    {
        [DispId(572)]
        Workbooks Workbooks { [DispId(572)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(343)]
        bool DisplayAlerts { [DispId(343)] get; [DispId(343)] [param: In] set; }

        [DispId(302)]
        void Quit();
    }
}
