// Stand-in for FastReport: a plain report engine (no scripts) that lays bands out with their rows.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using FastReport.Data;

namespace FastReport
{
    class ReportEngine
    {
        /// <summary>
        /// Only a bracketed Source.Column made of word characters is filled in, and any other text
        /// stays as written; FastReport evaluates any bracketed expression, such as a sum or a
        /// calculation.
        /// </summary>
        static readonly Regex Expression = new Regex(@"\[(\w+)\.(\w+)\]");

        readonly Report report;
        readonly Dictionary<XmlDataConnection, DataSet> files = new Dictionary<XmlDataConnection, DataSet>();
        readonly Dictionary<DataSourceBase, DataRow> current = new Dictionary<DataSourceBase, DataRow>();
        ReportPage source, page;
        float y;

        internal ReportEngine(Report report) { this.report = report; }

        internal void Run()
        {
            foreach (ReportPage p in report.Pages)
            {
                source = p;
                NewPage();
                foreach (BandBase band in p.Bands.OfType<BandBase>()) Print(band);
            }
        }

        float Top { get { return source.TopMargin * Units.Millimeters; } }

        void NewPage()
        {
            page = new ReportPage { Name = source.Name, PaperWidth = source.PaperWidth, PaperHeight = source.PaperHeight };
            report.PreparedPages.Pages.Add(page);
            y = Top;
        }

        /// <summary>A plain band prints once; a DataBand once per row, its nested bands after each row.</summary>
        void Print(BandBase band)
        {
            var dataBand = band as DataBand;
            if (dataBand?.DataSource == null)
            {
                Output(band, 0, true);
                PrintNested(band);
                return;
            }
            List<DataRow> rows = Rows(dataBand);
            int columns = Math.Max(1, dataBand.Columns.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                current[dataBand.DataSource] = rows[i];
                int column = i % columns;
                Output(band, column * dataBand.Columns.Width, column == columns - 1 || i == rows.Count - 1);
                if (columns == 1) PrintNested(band);
            }
            current.Remove(dataBand.DataSource);
        }

        void PrintNested(BandBase band)
        {
            foreach (BandBase nested in band.Objects.OfType<BandBase>()) Print(nested);
        }

        /// <summary>Puts the band's text objects on the page, starting a new page when a new line does not fit.</summary>
        void Output(BandBase band, float x, bool moveDown)
        {
            float bottom = (source.PaperHeight - source.BottomMargin) * Units.Millimeters;
            if (x == 0 && y + band.Height > bottom && y > Top) NewPage();
            foreach (TextObject text in band.Objects.OfType<TextObject>())
            {
                page.Bands.Add(new TextObject
                {
                    Name = text.Name,
                    Left = source.LeftMargin * Units.Millimeters + band.Left + x + text.Left,
                    Top = y + text.Top,
                    Width = text.Width,
                    Height = text.Height,
                    Text = Expand(text),
                    TextFill = text.TextFill,
                });
            }
            if (moveDown) y += band.Height;
        }

        /// <summary>The band's rows; with a relation, only the children of the parent's current row.</summary>
        List<DataRow> Rows(DataBand band)
        {
            DataTable table = Table(band.DataSource);
            if (table == null) return new List<DataRow>();
            IEnumerable<DataRow> rows = table.Rows.Cast<DataRow>();
            Relation rel = band.Relation;
            DataRow parent;
            if (rel != null && rel.ParentDataSource != null && current.TryGetValue(rel.ParentDataSource, out parent))
                rows = rows.Where(r => rel.ChildColumns.Select((c, k) => Value(r, c) == Value(parent, rel.ParentColumns[k])).All(b => b));
            return rows.ToList();
        }

        static string Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column].ToString() : "";
        }

        /// <summary>A registered source's own table, or its table in the connection's XML file, read once.</summary>
        DataTable Table(DataSourceBase ds)
        {
            var table = ds as TableDataSource;
            if (table?.Table != null) return table.Table;
            var connection = table?.Parent as XmlDataConnection;
            if (connection == null) return null;
            DataSet data;
            if (!files.TryGetValue(connection, out data)) files[connection] = data = connection.ReadData();
            return data.Tables[table.TableName];
        }

        /// <summary>Each [Source.Column] becomes the value in the source's current row, else its first row.</summary>
        string Expand(TextObject text)
        {
            return Expression.Replace(text.Text ?? "", m =>
            {
                string alias = m.Groups[1].Value, column = m.Groups[2].Value;
                DataSourceBase ds = report.GetDataSource(alias);
                if (ds == null)
                    throw new Exception(text.Name + ": the data source '" + alias + "' does not exist in the report dictionary");
                if (!ds.Columns.Any(c => c.Name == column))
                    throw new Exception(text.Name + ": the column '" + alias + "." + column + "' does not exist in the report dictionary");
                DataRow row;
                if (!current.TryGetValue(ds, out row))
                {
                    DataTable table = Table(ds);
                    row = table != null && table.Rows.Count > 0 ? table.Rows[0] : null;
                }
                return row == null ? "" : Value(row, column);
            });
        }
    }
}
