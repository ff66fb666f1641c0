// Stand-in for Excel, which these machines lack (and Mono has no COM): Application's CoClass names
// ApplicationStandIn, so new Application() makes it. It reads the workbook file (.xls, .xlsx)
// through ExcelDataReader and gives what Excel gives for the members that DataToBase calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public class ApplicationStandIn : Application
    {
        public Workbooks Workbooks { get { return new WorkbooksStandIn(); } }

        public bool DisplayAlerts { get; set; }

        /// <summary>
        /// Does nothing here; Excel would close its process.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class WorkbooksStandIn : Workbooks
    {
        public _Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            return new WorkbookStandIn(Filename);
        }
    }

    public class WorkbookStandIn : _Workbook, Sheets
    {
        private readonly List<WorksheetStandIn> sheets = new List<WorksheetStandIn>();

        public WorkbookStandIn(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                    sheets.Add(new WorksheetStandIn(reader.Name, rows));
                }
                while (reader.NextResult());
            }
        }

        public Sheets Sheets { get { return this; } }

        public int Count { get { return sheets.Count; } }

        /// <summary>
        /// Sheets are counted from 1.
        /// </summary>
        public object this[object Index] { get { return sheets[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return sheets.GetEnumerator();
        }

        /// <summary>
        /// Does nothing here, since the file was read whole and closed in the constructor; Excel
        /// closes the workbook.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }
    }

    public class WorksheetStandIn : _Worksheet
    {
        private readonly List<object[]> rows;
        internal readonly int LastRow;
        internal readonly int LastColumn;

        public WorksheetStandIn(string name, List<object[]> Rows)
        {
            Name = name;
            rows = Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = 0; j < rows[i].Length; j++)
                {
                    if (rows[i][j] != null)
                    {
                        LastRow = i + 1;
                        LastColumn = Math.Max(LastColumn, j + 1);
                    }
                }
            }
        }

        public string Name { get; private set; }

        /// <summary>
        /// Always starts at A1 here, unlike Excel, where it starts at the first used cell.
        /// </summary>
        public Range UsedRange { get { return new RangeStandIn(this, 1, 1, LastRow, LastColumn); } }

        public Range Cells { get { return new RangeStandIn(this, 1, 1, 1048576, 16384); } }

        public Range get_Range(object Cell1, object Cell2)
        {
            Range first = (Range)Cell1;
            Range last = (Range)Cell2;
            return new RangeStandIn(this, first.Row, first.Column, last.Row, last.Column);
        }

        /// <summary>
        /// A cell's value (1-based); null outside the data. Value2 gives dates as OLE
        /// automation numbers.
        /// </summary>
        internal object Cell(int row, int column, bool value2)
        {
            object value = row <= rows.Count && column <= rows[row - 1].Length ? rows[row - 1][column - 1] : null;
            return value2 && value is DateTime ? ((DateTime)value).ToOADate() : value;
        }
    }

    public class RangeStandIn : Range
    {
        private readonly WorksheetStandIn sheet;
        private readonly int row1, column1, row2, column2;
        private readonly string countOf;

        public RangeStandIn(WorksheetStandIn Sheet, int Row1, int Column1, int Row2, int Column2, string CountOf = null)
        {
            sheet = Sheet;
            row1 = Row1;
            column1 = Column1;
            row2 = Row2;
            column2 = Column2;
            countOf = CountOf;
        }

        public int Row { get { return row1; } }

        public int Column { get { return column1; } }

        public Range Rows { get { return new RangeStandIn(sheet, row1, column1, row2, column2, "Rows"); } }

        public Range Columns { get { return new RangeStandIn(sheet, row1, column1, row2, column2, "Columns"); } }

        public int Count
        {
            get
            {
                int rows = row2 - row1 + 1, columns = column2 - column1 + 1;
                return countOf == "Rows" ? rows : countOf == "Columns" ? columns : rows * columns;
            }
        }

        /// <summary>
        /// The cell at RowIndex, ColumnIndex counted from the range's first cell.
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = row1 + Convert.ToInt32(RowIndex) - 1, column = column1 + Convert.ToInt32(ColumnIndex) - 1;
                return new RangeStandIn(sheet, row, column, row, column);
            }
            // Writing a cell throws here; Excel writes it.
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Ignores Type and Value and always gives the last cell holding data; Excel's last cell
        /// can lie beyond the data, on cells that are only formatted.
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value)
        {
            return new RangeStandIn(sheet, sheet.LastRow, sheet.LastColumn, sheet.LastRow, sheet.LastColumn);
        }

        public object Value2
        {
            get { return Values(true); }
            set { throw new NotSupportedException(); }
        }

        public object get_Value(object RangeValueDataType)
        {
            return Values(false);
        }

        public void set_Value(object RangeValueDataType, object value)
        {
            throw new NotSupportedException();
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerating a range throws here; Excel's Range yields its cells one by one.
            throw new NotSupportedException();
        }

        /// <summary>
        /// One cell gives its value; more give an object[,] with 1-based bounds.
        /// </summary>
        private object Values(bool value2)
        {
            if (row1 == row2 && column1 == column2)
            {
                return sheet.Cell(row1, column1, value2);
            }
            object[,] values = (object[,])Array.CreateInstance(typeof(object),
                new[] { row2 - row1 + 1, column2 - column1 + 1 }, new[] { 1, 1 });
            for (int i = row1; i <= row2; i++)
            {
                for (int j = column1; j <= column2; j++)
                {
                    values[i - row1 + 1, j - column1 + 1] = sheet.Cell(i, j, value2);
                }
            }
            return values;
        }
    }
}
