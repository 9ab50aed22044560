// Stand-in for Windows Installer's package database (see Installer.cs): reads the plain text package
// and answers the SELECT forms CydaTro sends:
//   SELECT *|col[, col] FROM table [WHERE col = 'value' | WHERE col = ?]   (names bare or `backquoted`)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class Database : IDisposable
	{
		private static readonly Regex Query = new Regex(@"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+`?(?<table>\w+)`?(\s+WHERE\s+`?(?<col>\w+)`?\s*=\s*('(?<value>[^']*)'|(?<param>\?)))?\s*$", RegexOptions.IgnoreCase);

		// Table name -> rows; the first row holds the column names.
		private readonly Dictionary<string, List<string[]>> _tables = new Dictionary<string, List<string[]>>();

		// The package's own properties, on the lines before the first table.
		protected readonly Dictionary<string, string> SummaryInfo = new Dictionary<string, string>();

		protected internal Database(string path, int openFailedError)
		{
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (Exception e)
			{
				throw new InstallerException(openFailedError, "Cannot open package " + path + ": " + e.Message);
			}
			List<string[]> table = null;
			foreach (string line in lines.Where(l => l.Trim().Length > 0))
			{
				Match header = Regex.Match(line, @"^\s*\[(\w+)\]\s*$");
				if (header.Success)
					_tables[header.Groups[1].Value] = table = new List<string[]>();
				else if (table != null)
					table.Add(line.Split('\t'));
				else
					SummaryInfo[line.Split('\t')[0]] = line.Substring(line.IndexOf('\t') + 1);
			}
		}

		public ICollection<string> Tables
		{
			get { return _tables.Keys; }
		}

		public IList<string> ExecuteStringQuery(string sql)
		{
			View view = OpenView(sql);
			view.Execute(null);
			List<string> values = new List<string>();
			for (Record record = view.Fetch(); record != null; record = view.Fetch())
				values.AddRange(record.Fields);
			return values;
		}

		public IList<int> ExecuteIntegerQuery(string sql)
		{
			return ExecuteStringQuery(sql).Select(int.Parse).ToList();
		}

		public View OpenView(string sql)
		{
			Match query = Query.Match(sql);
			List<string[]> rows;
			// Only a single-table SELECT with at most one equality condition is parsed, so a join,
			// AND/OR, or an UPDATE or INSERT statement ends in error 1615 here, unlike Windows
			// Installer SQL, which accepts them.
			if (!query.Success || !_tables.TryGetValue(query.Groups["table"].Value, out rows))
				throw new InstallerException(1615, "Bad query syntax or unknown table: " + sql);
			string cols = query.Groups["cols"].Value.Trim();
			int[] selected = cols == "*"
				? Enumerable.Range(0, rows[0].Length).ToArray()
				: cols.Split(',').Select(c => ColumnIndex(rows[0], c, sql)).ToArray();
			int where = query.Groups["col"].Success ? ColumnIndex(rows[0], query.Groups["col"].Value, sql) : -1;
			return new View(rows.Skip(1), selected, where, query.Groups["param"].Success ? null : query.Groups["value"].Value);
		}

		private static int ColumnIndex(string[] header, string column, string sql)
		{
			int index = Array.IndexOf(header, column.Trim().Trim('`'));
			if (index < 0)
				throw new InstallerException(1615, "Unknown column " + column + " in " + sql);
			return index;
		}

		/// <summary>
		/// Disposing releases nothing in this stub, unlike DTF, where disposing a Database closes
		/// its open package handle.
		/// </summary>
		public void Dispose() { }
	}

	public class Session : IDisposable
	{
		internal Session(Database database)
		{
			Database = database;
		}

		public Database Database { get; private set; }

		public void Dispose()
		{
			Database.Dispose();
		}
	}

	public class View
	{
		private readonly IEnumerable<string[]> _rows;
		private readonly int[] _selected;
		private readonly int _where;
		private readonly string _value;
		private IEnumerator<string[]> _results;

		internal View(IEnumerable<string[]> rows, int[] selected, int where, string value)
		{
			_rows = rows;
			_selected = selected;
			_where = where;
			_value = value;
		}

		/// <summary>Runs the query; a ? in its WHERE is bound to the first field of the record.</summary>
		public void Execute(Record executeParams)
		{
			string value = _value ?? executeParams.GetString(1);
			_results = _rows.Where(row => _where < 0 || (row.Length > _where && row[_where] == value)).GetEnumerator();
		}

		public Record Fetch()
		{
			if (!_results.MoveNext())
				return null;
			string[] row = _results.Current;
			return new Record(_selected.Select(i => i < row.Length ? row[i] : "").ToArray<object>());
		}

		public void Close()
		{
			_results = null;
		}
	}

	public class Record
	{
		internal readonly string[] Fields;

		public Record(params object[] fields)
		{
			Fields = fields.Select(f => Convert.ToString(f)).ToArray();
		}

		/// <summary>Fields are numbered from 1.</summary>
		public string GetString(int field)
		{
			return Fields[field - 1];
		}
	}
}

namespace Microsoft.Deployment.WindowsInstaller.Package
{
	public class PatchPackage : Database
	{
		public PatchPackage(string packagePath) : base(packagePath, 1635)
		{
			if (!SummaryInfo.ContainsKey("PatchCode") || !SummaryInfo.ContainsKey("TargetProductCodes"))
				throw new InstallerException(1636, "Not a patch package: " + packagePath);
		}

		public string PatchCode
		{
			get { return SummaryInfo["PatchCode"]; }
		}

		public string[] GetTargetProductCodes()
		{
			return SummaryInfo["TargetProductCodes"].Split(';');
		}
	}
}
