/*
 * Builds a small collection keyed by a string and a short, replaces one entry's cell, prints three
 * lookups to the console, then calls print.
 */
using System;
using System.Diagnostics;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelLib;

namespace ExcelLib.Example
{
    /// <summary>
    /// Keeps a few cells given out of order, then traces them in row and column order.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DictionaryEx<string, short, Cell> cells = new DictionaryEx<string, short, Cell>();
            cells.CreateCell("B", 12);
            cells.CreateCell("AA", 3);
            cells.CreateCell("C", 3);
            cells.CreateCell("A", 12);
            // The replacement cell carries the value "42", which the lookup below reads back
            // through CellValue.Text.
            cells.SetValue("C", 3, new Cell() { CellReference = "C3", CellValue = new CellValue("42") });

            Console.WriteLine("GetValue(\"B\", 12): " + cells.GetValue("B", 12).CellReference);
            Console.WriteLine("GetValue(\"C\", 3): " + cells.GetValue("C", 3).CellValue.Text);
            // No entry was created for this pair, so the result is tested before use.
            Console.WriteLine("GetValue(\"D\", 1): " + (cells.GetValue("D", 1) == null ? "null" : "found"));

            // Added before print so Trace output reaches the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            cells.print();
        }
    }
}
