/*
 * Stores OpenXml cells in a two-level map keyed by row number, then by column letters padded left
 * to width five, so sorted column keys put "    Z" before "   AA". CreateCell looks a cell up
 * through GetValue and, on a miss, builds one and stores it through SetValue.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System.Collections.Generic;
using System.Linq;

namespace ExcelLib
{
    public class DictionaryEx<TKey1, TKey2, TValue>
    {
        /// <summary>
        /// 根据属性设置对应的值
        /// </summary>
        public TValue SetValue(string key1, short key2, Cell value)
        {
            // Both branches return default(TValue).
            var res = default(TValue);
            if (Data.ContainsKey(key2))
            {
                // For an existing row, this replaces any cell already stored at that column.
                Data[key2][key1.PadLeft(5)] = value;
                return res;
            }
            this.Data.Add(key2, new Dictionary<string, Cell> { { key1.PadLeft(5), value } });
            return res;
        }

        public Cell GetValue(string key1, short key2)
        {
            Cell res = null;
            // Returns null when either the row or the padded column key is absent.
            if (Data.ContainsKey(key2) && Data[key2].ContainsKey(key1.PadLeft(5)))
            {
                res = Data[key2][key1.PadLeft(5)];
            }
            return res;
        }

        public Cell CreateCell(string key1, short key2)
        {
            Cell data = this.GetValue(key1, key2);
            if (data == null)
            {
                // The reference uses the unpadded column, e.g. "AB" and 12 give "AB12".
                var cellreference = key1 + key2;
                data = new Cell() { CellReference = cellreference };
                this.SetValue(key1, key2, data);
            }
            return data;
        }

        /// <summary>
        /// 打印调试有序输出
        /// </summary>
        public void print()
        {
            // Rows come out in ascending order, and columns within each row follow padded-key
            // order.
            foreach (var item in Data.OrderBy(c => c.Key))
            {
                short row = item.Key;
                foreach (var cell in (item.Value.OrderBy(e => e.Key)))
                {
                    string col = cell.Key;
                    System.Diagnostics.Trace.WriteLine($"[{col},{row}]{cell.Value}");
                }
            }

        }

        public Dictionary<short, Dictionary<string, Cell>> Data = new Dictionary<short, Dictionary<string, Cell>>();
    }

}
