// Stand-in for FastReport: the report, its .frx file format, data registration and prepared pages.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using FastReport.Data;
using FastReport.Export.PdfSimple;

namespace FastReport
{
    public class Report : Base
    {
        public Report() { Pages = new ObjectCollection<ReportPage>(this); }

        public Dictionary Dictionary { get; private set; } = new Dictionary();

        public ObjectCollection<ReportPage> Pages { get; }

        public string[] ReferencedAssemblies { get; set; } = new string[0];

        public PreparedPages PreparedPages { get; private set; } = new PreparedPages();

        internal override IEnumerable<Base> Children { get { return Pages; } }

        internal override void AddChild(Base child)
        {
            if (child is ReportPage page) Pages.Add(page);
        }

        /// <summary>The data source with exactly this alias, or null.</summary>
        public DataSourceBase GetDataSource(string alias)
        {
            return Dictionary.AllObjects.OfType<DataSourceBase>().FirstOrDefault(d => d.Alias == alias);
        }

        /// <summary>Registers each table of the DataSet as a data source, and its relations.</summary>
        public void RegisterData(DataSet data, string name)
        {
            // The name argument is not used in this stub; FastReport builds the reference names of
            // the registered tables from it.
            var sources = new List<TableDataSource>();
            foreach (DataTable table in data.Tables)
            {
                var ds = TableDataSource.For(table, table);
                Dictionary.DataSources.Add(ds);
                sources.Add(ds);
            }
            Dictionary.AddRelations(data, sources);
        }

        public void Load(string fileName)
        {
            var doc = new XmlDocument();
            doc.Load(fileName);
            Dictionary = new Dictionary();
            Pages.Clear();
            ReferencedAssemblies = doc.DocumentElement.GetAttribute("ReferencedAssemblies")
                .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            ReadChildren(this, doc.DocumentElement);

            // References are resolved by name once the whole file is read.
            var sources = Dictionary.AllObjects.OfType<DataSourceBase>().ToList();
            foreach (Relation r in Dictionary.Relations)
            {
                r.ParentDataSource = sources.FirstOrDefault(s => s.Name == r.ParentName);
                r.ChildDataSource = sources.FirstOrDefault(s => s.Name == r.ChildName);
            }
            foreach (DataBand band in AllObjects.OfType<DataBand>())
            {
                band.DataSource = sources.FirstOrDefault(s => s.Name == band.DataSourceName);
                band.Relation = Dictionary.Relations.FirstOrDefault(r => r.Name == band.RelationName);
            }
        }

        void ReadChildren(Base parent, XmlElement e)
        {
            foreach (XmlElement c in e.ChildNodes.OfType<XmlElement>())
            {
                Base child = c.Name == "Dictionary" ? Dictionary : Create(c.Name);
                if (child == null) continue;
                child.ReadXml(c);
                parent.AddChild(child);
                ReadChildren(child, c);
            }
        }

        static Base Create(string tag)
        {
            switch (tag)
            {
                case "XmlDataConnection": return new XmlDataConnection();
                case "TableDataSource": return new TableDataSource();
                case "Column": return new Column();
                case "Relation": return new Relation();
                case "ReportPage": return new ReportPage();
                case "DataBand": return new DataBand();
                case "TextObject": return new TextObject();
            }
            // Any other tag ending in Band becomes a plain band that the engine prints where it
            // stands in the file; in FastReport a page header repeats on each page and a page
            // footer sits at the page bottom.
            return tag.EndsWith("Band") ? new BandBase { TypeName = tag } : null;
        }

        public void Save(string fileName)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("Report");
            root.SetAttribute("ReferencedAssemblies", string.Join("\n", ReferencedAssemblies));
            doc.AppendChild(root);
            root.AppendChild(Write(doc, Dictionary));
            foreach (ReportPage page in Pages) root.AppendChild(Write(doc, page));
            doc.Save(fileName);
        }

        static XmlElement Write(XmlDocument doc, Base obj)
        {
            XmlElement e = doc.CreateElement(obj.TypeName);
            if (!(obj is Dictionary)) obj.WriteXml(e);
            foreach (Base child in obj.Children) e.AppendChild(Write(doc, child));
            return e;
        }

        /// <summary>Lays the pages out with the data; see ReportEngine.</summary>
        public void Prepare()
        {
            PreparedPages = new PreparedPages();
            new ReportEngine(this).Run();
        }

        public void Export(PDFSimpleExport export, string fileName)
        {
            export.Export(this, fileName);
        }
    }

    public class PreparedPages
    {
        internal readonly List<ReportPage> Pages = new List<ReportPage>();

        public int Count { get { return Pages.Count; } }

        public ReportPage GetPage(int index) { return Pages[index]; }
    }
}
