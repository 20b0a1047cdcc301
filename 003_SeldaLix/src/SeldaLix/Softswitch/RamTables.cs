/*
 * Keeps an in-memory table indexed three ways: a time-ordered list with the newest row first, and
 * two dictionaries that map each Column1 or Column2 value to the list of rows holding it. Each row
 * keeps its own list nodes, so removing a row unlinks it from all three lists without searching.
 * Inserts evict rows that are over a row cap or more than a week old on a stopwatch clock. Queries
 * return a count or a copy of one index's list, and every index access runs under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SeldaLix.Softswitch
{
    public class RamTables
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();   // 'the clock" after successful start of the server
        /// <summary>
        /// This is time elapsed since this instance was created, not wall-clock time, so
        /// TimeInserted values compare meaningfully only within one RamTables instance.
        /// </summary>
        internal TimeSpan TimeNow => _sw.Elapsed;

        /*** table1 ***/
        public int Table1_MaxRowsInRam { get; set; } = 10000000;

        private readonly object _table1Lock = new object();
        private readonly Dictionary<ulong, LinkedList<RamTableRow1>> _table1Rows_ByColumn1 = new Dictionary<ulong, LinkedList<RamTableRow1>>();  // CalledId
        private readonly Dictionary<ulong, LinkedList<RamTableRow1>> _table1Rows_ByColumn2 = new Dictionary<ulong, LinkedList<RamTableRow1>>();  // ICCID
        private readonly LinkedList<RamTableRow1> _table1Rows_ByTime = new LinkedList<RamTableRow1>();   // the first element is the most recent

        /// <summary>
        /// Stamps the row and puts it at the front of the time list and of the per-value list for
        /// each of its two columns, creating a list for a value's first row. It then evicts from
        /// the oldest end. For example, with the cap at 3, inserting a fourth row makes Count 4, so
        /// one pass removes the oldest row.
        /// </summary>
        public void Table1_InsertLatest_RemoveOld1wk(RamTableRow1 row)
        {
            row.TimeInserted = TimeNow;

            lock (_table1Lock)
            {
                // rows by time
                row.Table1Rows_ByTime_Node = _table1Rows_ByTime.AddFirst(row);

                // row by column1
                LinkedList<RamTableRow1> rowCol1;
                if (!_table1Rows_ByColumn1.TryGetValue(row.Column1, out rowCol1))
                {
                    rowCol1 = new LinkedList<RamTableRow1>();
                    _table1Rows_ByColumn1.Add(row.Column1, rowCol1);
                }
                row.Table1Rows_ByColumn1_Node = rowCol1.AddFirst(row);

                // row by column2
                LinkedList<RamTableRow1> rowCol2;
                if (!_table1Rows_ByColumn2.TryGetValue(row.Column2, out rowCol2))
                {
                    rowCol2 = new LinkedList<RamTableRow1>();
                    _table1Rows_ByColumn2.Add(row.Column2, rowCol2);
                }
                row.Table1Rows_ByColumn2_Node = rowCol2.AddFirst(row);

                // remove old 
                var oneWeekAgo = TimeNow.Add(TimeSpan.FromDays(-7));
                // On an empty list, Last?.Value?.TimeInserted is null and the comparison is false,
                // so the loop stops. Otherwise it keeps removing the oldest row until both the cap
                // and the one-week age limit hold.
                while (_table1Rows_ByTime.Count > Table1_MaxRowsInRam || _table1Rows_ByTime.Last?.Value?.TimeInserted < oneWeekAgo)
                    Table1_RemoveOldest();
            }
        }
        private void Table1_RemoveOldest()
        {
            var row = _table1Rows_ByTime.Last?.Value;
            if (row != null)
                Table1_Remove(row);
        }
        /// <summary>
        /// Unlinks the row in constant time through the nodes stored on it at insert. A column list
        /// that becomes empty is dropped from its dictionary, so the count query returns 0 for that
        /// value rather than finding an empty list.
        /// </summary>
        private void Table1_Remove(RamTableRow1 row)
        {
            var lastRow = _table1Rows_ByTime.Last?.Value;
            if (lastRow != null)
            {
                // table1: by time
                _table1Rows_ByTime.Remove(row.Table1Rows_ByTime_Node);

                // table1: by column1
                LinkedList<RamTableRow1> rowByColumn;
                if (_table1Rows_ByColumn1.TryGetValue(row.Column1, out rowByColumn))
                {
                    rowByColumn.Remove(row.Table1Rows_ByColumn1_Node);
                    if (rowByColumn.Count == 0)
                        _table1Rows_ByColumn1.Remove(row.Column1);
                }

                // table1: by column2
                if (_table1Rows_ByColumn2.TryGetValue(row.Column2, out rowByColumn))
                {
                    rowByColumn.Remove(row.Table1Rows_ByColumn2_Node);
                    if (rowByColumn.Count == 0)
                        _table1Rows_ByColumn2.Remove(row.Column2);
                }
            }
        }

        /// <summary>
        /// In RAM only
        /// </summary>
        public int Table1_QueryCount(UInt64? column1, UInt64? column2)
        {
            lock (_table1Lock)
            {
                // Column1 takes precedence: when both filters are given, Column2 is ignored, and
                // when neither is given, ArgumentException is thrown.
                if (column1 != null)
                {
                    LinkedList<RamTableRow1> rows;
                    if (_table1Rows_ByColumn1.TryGetValue(column1.Value, out rows))
                        return rows.Count;
                    return 0;
                }
                else if (column2 != null)
                {
                    LinkedList<RamTableRow1> rows;
                    if (_table1Rows_ByColumn2.TryGetValue(column2.Value, out rows))
                        return rows.Count;
                    return 0;
                }
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// In RAM only
        /// </summary>
        public List<RamTableRow1> Table1_Query(UInt64? column1, UInt64? column2)
        {
            lock (_table1Lock)
            {
                if (column1 != null)
                {
                    LinkedList<RamTableRow1> rows;
                    // Returns a new list, newest row first, so the caller can enumerate it after
                    // the lock is released while inserts continue.
                    if (_table1Rows_ByColumn1.TryGetValue(column1.Value, out rows))
                        return rows.ToList();
                    return new List<RamTableRow1>();
                }
                else if (column2 != null)
                {
                    LinkedList<RamTableRow1> rows;
                    if (_table1Rows_ByColumn2.TryGetValue(column2.Value, out rows))
                        return rows.ToList();
                    return new List<RamTableRow1>();
                }
                throw new ArgumentException("none of column1 or column2 filters is specified");
            }
        }
    }

    /// <summary>
    /// One row of the table, holding the two indexed values, the insertion time on the RamTables
    /// clock, and the three list nodes that RamTables sets on insert.
    /// </summary>
    public class RamTableRow1
    {
        public TimeSpan TimeInserted { get; set; }

        public UInt64 Column1 { get; set; }
        public UInt64 Column2 { get; set; }

        public LinkedListNode<RamTableRow1> Table1Rows_ByColumn1_Node;
        public LinkedListNode<RamTableRow1> Table1Rows_ByColumn2_Node;
        public LinkedListNode<RamTableRow1> Table1Rows_ByTime_Node;

        /// <summary>
        /// Parses each identifier on its own. An empty, null or unparseable value, including one
        /// too large for ulong, leaves that column at 0, and each parse failure is logged as a
        /// warning. Rows with a column at 0 are grouped together under key 0.
        /// </summary>
        public RamTableRow1(string iccid, string calledId = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(calledId))
                    Column1 = ulong.Parse(calledId.Replace("+", ""));
            }
            catch (Exception)
            {
                Logs.WriteToLog(LogModule.sim, null, LogLevel.Warning, "can not parse CLD: {0}", calledId);
            }

            try
            {
                if (!string.IsNullOrEmpty(iccid))
                    Column2 = ulong.Parse(iccid.Replace("F", ""));
            }
            catch (Exception)
            {
                Logs.WriteToLog(LogModule.sim, null, LogLevel.Warning, "can not parse ICCID: {0}", iccid);
            }
        }
    }
}
