// Stand-in for the Excel automation types that FliProCameraGen2.LoadFactoryConfigFromFile uses to
// turn a workbook into CSV. Excel is a host program that is not here; this reads the workbook
// (.xls or .xlsx) with ExcelDataReader and offers its first-sheet cells the way the caller reads
// them: 1-based Cells[row, column].Value2 over the used range.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks();
        }

        public Workbooks Workbooks { get; private set; }

        /// <summary>
        /// Does nothing in this stub, unlike Excel, where Quit closes the running Excel
        /// application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string fileName)
        {
            return new Workbook(fileName);
        }
    }

    public class Workbook
    {
        private readonly List<_Worksheet> sheets = new List<_Worksheet>();

        internal Workbook(string fileName)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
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
                    sheets.Add(new _Worksheet(rows));
                } while (reader.NextResult());
            }
        }

        /// <summary>
        /// The worksheets, 1-based.
        /// </summary>
        public Sheets Sheets
        {
            get { return new Sheets(sheets); }
        }

        /// <summary>
        /// Ignores saveChanges and writes nothing back in this stub, unlike Excel, which saves the
        /// workbook when saveChanges is true.
        /// </summary>
        public void Close(bool saveChanges)
        {
        }
    }

    public class Sheets
    {
        private readonly List<_Worksheet> sheets;

        internal Sheets(List<_Worksheet> sheets)
        {
            this.sheets = sheets;
        }

        public _Worksheet this[int index]
        {
            get { return sheets[index - 1]; }
        }
    }

    public class _Worksheet
    {
        private readonly List<object[]> rows;

        internal _Worksheet(List<object[]> rows)
        {
            this.rows = rows;
        }

        /// <summary>
        /// From the first cell to the last row and the widest row.
        /// </summary>
        public Range UsedRange
        {
            // This range always starts at row 1, column 1 in this stub, whereas Excel's used range
            // starts at the first used cell, which may lie below or to the right of A1.
            get
            {
                int columns = 0;
                foreach (object[] row in rows)
                {
                    columns = Math.Max(columns, row.Length);
                }
                return new Range(rows, rows.Count, columns, null);
            }
        }
    }

    public class Range
    {
        private readonly List<object[]> rows;
        private readonly int rowCount;
        private readonly int columnCount;

        internal Range(List<object[]> rows, int rowCount, int columnCount, object value)
        {
            this.rows = rows;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
            Value2 = value;
        }

        public object Value2 { get; private set; }

        public int Count
        {
            get { return rowCount * columnCount; }
        }

        public Range Rows
        {
            get { return new Range(rows, rowCount, 1, null); }
        }

        public Range Columns
        {
            get { return new Range(rows, 1, columnCount, null); }
        }

        public Range Cells
        {
            get { return this; }
        }

        /// <summary>
        /// The cell at the 1-based row and column.
        /// </summary>
        public Range this[int row, int column]
        {
            get
            {
                object value = null;
                if (row >= 1 && row <= rows.Count && column >= 1 && column <= rows[row - 1].Length)
                {
                    value = rows[row - 1][column - 1];
                }
                return new Range(rows, 1, 1, value);
            }
        }
    }
}
