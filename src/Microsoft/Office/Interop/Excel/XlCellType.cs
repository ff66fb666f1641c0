/*
 * Excel's constant for the last used cell; 11 must match Excel's number.
 */
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCellType
    {
        xlCellTypeLastCell = 11
    }
}
