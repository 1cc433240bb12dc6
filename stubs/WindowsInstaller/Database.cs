// Stand-in for an installer database as the WiX DTF Database class gives it: tables held in memory,
// loaded from MSI's text archive format (.idt), read and changed through views.
namespace Microsoft.Deployment.WindowsInstaller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class Database
    {
        private static readonly Regex FromClause = new Regex(@"\bFROM\s+`?(\w+)`?", RegexOptions.IgnoreCase);

        public IDictionary<string, TableInfo> Tables { get; } = new Dictionary<string, TableInfo>();

        public bool IsTablePersistent(string table)
        {
            return Tables.ContainsKey(table);
        }

        /// <summary>Opens a view of all rows of the table that the query selects from.</summary>
        public View OpenView(string sql)
        {
            var match = FromClause.Match(sql);
            if (!match.Success || !Tables.TryGetValue(match.Groups[1].Value, out var table))
            {
                throw new InvalidOperationException("The query names no table of the database: " + sql);
            }
            return new View(table);
        }

        /// <summary>
        /// Loads a table from an .idt file: the column names, the column types (i for an integer),
        /// the table name and its keys, then a row a line, fields separated by tabs, empty for null.
        /// </summary>
        public void Import(string idtFile)
        {
            var lines = File.ReadAllLines(idtFile);
            var columns = lines[0].Split('\t');
            var integer = lines[1].Split('\t').Select(type => char.ToLowerInvariant(type[0]) == 'i').ToArray();
            var table = new TableInfo(lines[2].Split('\t')[0], columns);
            foreach (var fields in lines.Skip(3).Where(line => line.Length > 0).Select(line => line.Split('\t')))
            {
                table.Rows.Add(columns.Select((column, i) => i >= fields.Length || fields[i].Length == 0 ? null : integer[i] ? int.Parse(fields[i]) : (object)fields[i]).ToArray());
            }
            Tables[table.Name] = table;
        }
    }

    public sealed class TableInfo
    {
        internal TableInfo(string name, IList<string> columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; }

        public IList<string> Columns { get; }

        public string SqlSelectString => "SELECT `" + string.Join("`, `", Columns) + "` FROM `" + Name + "`";

        internal List<object[]> Rows { get; } = new List<object[]>();
    }
}
