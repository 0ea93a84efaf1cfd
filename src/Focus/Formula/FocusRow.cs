/*
 * Wraps one DataRow as a name-to-value dictionary so formula code can read columns by name without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Focus.Formula
{
    public class FocusRow
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public FocusRow(DataRow row)
        {
            for (int i = 0; i < row.Table.Columns.Count; i++)
            {
                // Columns whose names differ only in case share one key, and the later column
                // wins.
                Values[row.Table.Columns[i].ColumnName.ToLower()] = row[i];
            }
        }

        public object GetValue(string name)
        {
            if (Values.Keys.Contains(name.ToLower()))
            {
                return Values[name.ToLower()];
            }
            return null;
        }
    }
}
