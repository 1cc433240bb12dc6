// Stand-in for the WiX DTF View and Record classes: the rows of one table of the in-memory Database,
// fetched when the view is executed.
namespace Microsoft.Deployment.WindowsInstaller
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class View : IEnumerable<Record>, IDisposable
    {
        private readonly TableInfo table;
        private object[][] fetched;

        internal View(TableInfo table)
        {
            this.table = table;
        }

        public void Execute()
        {
            fetched = table.Rows.ToArray();
        }

        public IEnumerator<Record> GetEnumerator()
        {
            if (fetched == null)
            {
                throw new InvalidOperationException("The view is not executed.");
            }
            return fetched.Select(row => new Record(table, row)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Deletes the row that the record was fetched from.</summary>
        public void Delete(Record record)
        {
            table.Rows.Remove(record.Row);
        }

        /// <summary>Adds the record as a row that lasts for this session only.</summary>
        public void InsertTemporary(Record record)
        {
            table.Rows.Add(record.Values.ToArray());
        }

        public void Dispose()
        {
        }
    }

    public sealed class Record : IDisposable
    {
        private readonly TableInfo table;

        internal Record(TableInfo table, object[] row)
        {
            this.table = table;
            Row = row;
            Values = (object[])row.Clone();
        }

        internal object[] Row { get; }

        internal object[] Values { get; }

        /// <summary>A field by column name: an int for an integer column, a string, or null.</summary>
        public object this[string fieldName]
        {
            get { return Values[IndexOf(fieldName)]; }
            set { Values[IndexOf(fieldName)] = value; }
        }

        public string GetString(string fieldName)
        {
            return this[fieldName]?.ToString() ?? string.Empty;
        }

        public void Dispose()
        {
        }

        private int IndexOf(string fieldName)
        {
            var index = table.Columns.IndexOf(fieldName);
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fieldName), fieldName, "No such column.");
            }
            return index;
        }
    }
}
