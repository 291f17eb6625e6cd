// Stand-in for FastReport: the data dictionary, its XML connection, data sources and relations.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace FastReport.Data
{
    public class Dictionary : Base
    {
        public Dictionary()
        {
            Connections = new ObjectCollection<DataConnectionBase>(this);
            DataSources = new ObjectCollection<DataSourceBase>(this);
            Relations = new ObjectCollection<Relation>(this);
        }

        public ObjectCollection<DataConnectionBase> Connections { get; }

        /// <summary>Data sources registered from a DataSet, outside any connection.</summary>
        public ObjectCollection<DataSourceBase> DataSources { get; }

        public ObjectCollection<Relation> Relations { get; }

        internal override IEnumerable<Base> Children
        {
            get { return Connections.Cast<Base>().Concat(DataSources).Concat(Relations); }
        }

        internal override void AddChild(Base child)
        {
            if (child is DataConnectionBase c) Connections.Add(c);
            else if (child is DataSourceBase d) DataSources.Add(d);
            else if (child is Relation r) Relations.Add(r);
        }

        /// <summary>Adds a Relation for each DataRelation whose name the dictionary lacks.</summary>
        internal void AddRelations(DataSet data, IEnumerable<TableDataSource> sources)
        {
            foreach (DataRelation dr in data.Relations)
            {
                if (Relations.Any(r => r.Name == dr.RelationName)) continue;
                Relations.Add(new Relation
                {
                    Name = dr.RelationName,
                    ParentDataSource = sources.FirstOrDefault(s => s.TableName == dr.ParentTable.TableName),
                    ChildDataSource = sources.FirstOrDefault(s => s.TableName == dr.ChildTable.TableName),
                    ParentColumns = dr.ParentColumns.Select(c => c.ColumnName).ToArray(),
                    ChildColumns = dr.ChildColumns.Select(c => c.ColumnName).ToArray(),
                });
            }
        }
    }

    public class DataConnectionBase : Base
    {
        public DataConnectionBase() { Tables = new ObjectCollection<TableDataSource>(this); }

        public string ConnectionString { get; set; } = "";

        public ObjectCollection<TableDataSource> Tables { get; }

        internal override IEnumerable<Base> Children { get { return Tables; } }

        internal override void AddChild(Base child)
        {
            if (child is TableDataSource t) Tables.Add(t);
        }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            ConnectionString = e.GetAttribute("ConnectionString");
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            e.SetAttribute("ConnectionString", ConnectionString);
        }
    }

    public class XmlDataConnection : DataConnectionBase
    {
        /// <summary>The XmlFile part of a "XsdFile=...;XmlFile=..." connection string.</summary>
        internal string XmlFile
        {
            get
            {
                foreach (string part in ConnectionString.Split(';'))
                    if (part.StartsWith("XmlFile=", StringComparison.OrdinalIgnoreCase)) return part.Substring(8);
                return "";
            }
        }

        /// <summary>Reads the XML file with its inline schema.</summary>
        internal DataSet ReadData()
        {
            var data = new DataSet();
            // The XsdFile part of the connection string is ignored in this stub, while
            // FastReport's XmlDataConnection reads the schema from that file when one is named.
            data.ReadXml(XmlFile);
            return data;
        }

        /// <summary>Adds a data source per table of the XML file, and its relations to the dictionary.</summary>
        public void CreateAllTables()
        {
            DataSet data = ReadData();
            foreach (DataTable table in data.Tables)
            {
                if (Tables.Any(t => t.TableName == table.TableName)) continue;
                Tables.Add(TableDataSource.For(table, null));
            }
            (Parent as Dictionary)?.AddRelations(data, Tables);
        }
    }

    public class DataSourceBase : Base
    {
        string alias;

        public DataSourceBase() { Columns = new ObjectCollection<Column>(this); }

        /// <summary>The name expressions use; defaults to Name.</summary>
        public string Alias
        {
            get { return string.IsNullOrEmpty(alias) ? Name : alias; }
            set { alias = value; }
        }

        public bool Enabled { get; set; } = true;

        public ObjectCollection<Column> Columns { get; }

        internal override IEnumerable<Base> Children { get { return Columns; } }

        internal override void AddChild(Base child)
        {
            if (child is Column c) Columns.Add(c);
        }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            Alias = e.GetAttribute("Alias");
            Enabled = e.GetAttribute("Enabled") != "false";
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            e.SetAttribute("Alias", Alias);
            e.SetAttribute("Enabled", Enabled ? "true" : "false");
        }
    }

    public class TableDataSource : DataSourceBase
    {
        public string TableName { get; set; } = "";

        /// <summary>The rows of a registered source; null for one read through its connection.</summary>
        internal DataTable Table;

        internal static TableDataSource For(DataTable table, DataTable rows)
        {
            var ds = new TableDataSource { Name = table.TableName, TableName = table.TableName, Table = rows };
            foreach (DataColumn c in table.Columns) ds.Columns.Add(new Column { Name = c.ColumnName });
            return ds;
        }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            TableName = e.GetAttribute("TableName");
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            e.SetAttribute("TableName", TableName);
        }
    }

    public class Column : Base { }

    public class Relation : Base
    {
        string[] parentColumns = new string[0], childColumns = new string[0];
        internal string ParentName, ChildName;

        public DataSourceBase ParentDataSource { get; set; }

        public DataSourceBase ChildDataSource { get; set; }

        public string[] ParentColumns
        {
            get { return parentColumns; }
            set { parentColumns = value ?? new string[0]; }
        }

        public string[] ChildColumns
        {
            get { return childColumns; }
            set { childColumns = value ?? new string[0]; }
        }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            ParentName = e.GetAttribute("ParentDataSource");
            ChildName = e.GetAttribute("ChildDataSource");
            ParentColumns = Lines(e.GetAttribute("ParentColumns"));
            ChildColumns = Lines(e.GetAttribute("ChildColumns"));
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            e.SetAttribute("ParentDataSource", ParentDataSource?.Name ?? "");
            e.SetAttribute("ChildDataSource", ChildDataSource?.Name ?? "");
            e.SetAttribute("ParentColumns", string.Join("\n", ParentColumns));
            e.SetAttribute("ChildColumns", string.Join("\n", ChildColumns));
        }

        static string[] Lines(string s)
        {
            return s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
