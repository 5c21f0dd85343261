// Stand-in for the in-house CSV library (CSVLibrary.CSVClass, not served): a table of text cells that is
// read from and written to a .csv file, with the members the program calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CSVLibrary
{
    public class CSVClass
    {
        private readonly List<List<string>> _rows = new List<List<string>>();
        private int _numCols;

        /// <summary>Number of rows in the table.</summary>
        public int NumRows { get { return _rows.Count; } }

        /// <summary>Number of columns in the table (the widest row or the columns added).</summary>
        public int NumCols { get { return _numCols; } }

        /// <summary>
        /// Loads a CSV file into the table. new_file starts from an empty table; addNewshtLck allows a
        /// file that does not exist yet (the table then starts empty and UpdateCSV creates the file).
        /// Returns false when the file is missing and may not be created, or cannot be read (e.g. it is
        /// held open by another program).
        /// </summary>
        public bool ReadCSV(string file, bool new_file, bool addNewshtLck = false)
        {
            if (new_file)
            {
                _rows.Clear();
                _numCols = 0;
            }

            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return addNewshtLck && !string.IsNullOrEmpty(file);
            }

            string text;
            try
            {
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            _rows.Clear();
            _numCols = 0;
            foreach (List<string> row in Parse(text))
            {
                _rows.Add(row);
                _numCols = Math.Max(_numCols, row.Count);
            }
            return true;
        }

        /// <summary>Writes the whole table to the file, replacing its contents.</summary>
        public void UpdateCSV(string file)
        {
            StringBuilder sb = new StringBuilder();
            foreach (List<string> row in _rows)
            {
                for (int col = 0; col < row.Count; col++)
                {
                    if (col > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(Quote(row[col]));
                }
                sb.Append("\r\n");
            }
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>Appends an empty row and returns its index.</summary>
        public int AddRow()
        {
            _rows.Add(new List<string>());
            return _rows.Count - 1;
        }

        /// <summary>Inserts an empty row after the given row and returns the new row's index.</summary>
        public int InsertRow(int row)
        {
            int index = Math.Max(0, Math.Min(row + 1, _rows.Count));
            _rows.Insert(index, new List<string>());
            return index;
        }

        /// <summary>Adds a column and returns its index.</summary>
        public int AddColumn()
        {
            return _numCols++;
        }

        /// <summary>Stores a cell, growing the table as needed.</summary>
        public void PutData(int row, int col, string data)
        {
            if (row < 0 || col < 0)
            {
                throw new ArgumentOutOfRangeException(row < 0 ? nameof(row) : nameof(col));
            }
            while (_rows.Count <= row)
            {
                _rows.Add(new List<string>());
            }
            List<string> cells = _rows[row];
            while (cells.Count <= col)
            {
                cells.Add(string.Empty);
            }
            cells[col] = data ?? string.Empty;
            _numCols = Math.Max(_numCols, cells.Count);
        }

        /// <summary>Returns a cell, or an empty string where the table has none.</summary>
        public string GetData(int row, int col)
        {
            if (row < 0 || col < 0 || row >= _rows.Count || col >= _rows[row].Count)
            {
                return string.Empty;
            }
            return _rows[row][col];
        }

        /// <summary>Index of the column whose first-row cell is the header, or -1.</summary>
        public int GetColumn(string header)
        {
            if (_rows.Count == 0)
            {
                return -1;
            }
            List<string> first = _rows[0];
            for (int col = 0; col < first.Count; col++)
            {
                if (string.Equals(first[col].Trim(), header))
                {
                    return col;
                }
            }
            return -1;
        }

        /// <summary>Index of the first row whose cell in the column is the token, or -1.</summary>
        public int FindToken(int col, string token)
        {
            for (int row = 0; row < _rows.Count; row++)
            {
                if (string.Equals(GetData(row, col), token))
                {
                    return row;
                }
            }
            return -1;
        }

        private static string Quote(string cell)
        {
            if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return cell;
            }
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }

        private static IEnumerable<List<string>> Parse(string text)
        {
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            bool any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                any = true;
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        cell.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(cell.ToString());
                    cell.Clear();
                    yield return row;
                    row = new List<string>();
                    any = false;
                }
                else
                {
                    cell.Append(c);
                }
            }
            if (any)
            {
                row.Add(cell.ToString());
                yield return row;
            }
        }
    }
}
