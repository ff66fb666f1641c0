/*
 * Excel's constant for the Windows platform; 2 must match Excel's number.
 */
namespace Microsoft.Office.Interop.Excel
{
    public enum XlPlatform
    {
        xlWindows = 2
    }
}
