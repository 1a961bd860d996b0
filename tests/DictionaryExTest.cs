/*
 * Checks a cell store from ExcelLib that is keyed by column and row. CreateCell sets the cell
 * reference from its column and row, and calling it again for the same place returns the cell
 * already there. GetValue returns null for a place with no cell, and SetValue replaces a cell.
 * print writes one Trace line per cell in sheet order: by row first, then by column, with C before
 * AA even though AA was created first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelLib;
using Xunit;

namespace Tests
{
    public class DictionaryExTest
    {
        [Fact]
        public void Cells_are_kept_by_column_and_row_and_traced_in_order()
        {
            DictionaryEx<string, short, Cell> cells = new DictionaryEx<string, short, Cell>();
            Cell b12 = cells.CreateCell("B", 12);
            Assert.Equal("B12", b12.CellReference.Value);
            Assert.Same(b12, cells.CreateCell("B", 12));
            cells.CreateCell("AA", 3);
            cells.CreateCell("C", 3);
            Assert.Same(b12, cells.GetValue("B", 12));
            Assert.Null(cells.GetValue("A", 12));
            Cell c3 = new Cell();
            cells.SetValue("C", 3, c3);
            Assert.Same(c3, cells.GetValue("C", 3));

            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                cells.print();
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Each trace line is cut after its first ']' and its spaces are removed, so only the
            // "[column,row]" part is compared, whatever print writes after it.
            string[] places = trace.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Substring(0, l.IndexOf(']') + 1).Replace(" ", "")).ToArray();
            Assert.Equal(new[] { "[C,3]", "[AA,3]", "[B,12]" }, places);
        }
    }
}
