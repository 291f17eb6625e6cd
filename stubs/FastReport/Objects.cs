// Stand-in for FastReport: report pages, bands, text objects, fills and units.
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using FastReport.Data;

namespace FastReport
{
    /// <summary>Report units (pixels) per unit of length.</summary>
    public static class Units
    {
        public const float Millimeters = 3.78f;
    }

    /// <summary>Paper size and margins are in millimeters.</summary>
    public class ReportPage : Base
    {
        public ReportPage() { Bands = new ObjectCollection<Base>(this); }

        public float PaperWidth { get; set; } = 210;
        public float PaperHeight { get; set; } = 297;
        public float LeftMargin { get; set; } = 10;
        public float TopMargin { get; set; } = 10;
        public float RightMargin { get; set; } = 10;
        public float BottomMargin { get; set; } = 10;

        /// <summary>The page's bands; on a prepared page, its printed objects.</summary>
        public ObjectCollection<Base> Bands { get; }

        internal override IEnumerable<Base> Children { get { return Bands; } }

        internal override void AddChild(Base child) { Bands.Add(child); }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            PaperWidth = Xml.Float(e, "PaperWidth", 210);
            PaperHeight = Xml.Float(e, "PaperHeight", 297);
            LeftMargin = Xml.Float(e, "LeftMargin", 10);
            TopMargin = Xml.Float(e, "TopMargin", 10);
            RightMargin = Xml.Float(e, "RightMargin", 10);
            BottomMargin = Xml.Float(e, "BottomMargin", 10);
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            Xml.Set(e, "PaperWidth", PaperWidth);
            Xml.Set(e, "PaperHeight", PaperHeight);
            Xml.Set(e, "LeftMargin", LeftMargin);
            Xml.Set(e, "TopMargin", TopMargin);
            Xml.Set(e, "RightMargin", RightMargin);
            Xml.Set(e, "BottomMargin", BottomMargin);
        }
    }

    /// <summary>An object with a place: Left and Top within its band, in report units.</summary>
    public class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            Left = Xml.Float(e, "Left", 0);
            Top = Xml.Float(e, "Top", 0);
            Width = Xml.Float(e, "Width", 0);
            Height = Xml.Float(e, "Height", 0);
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            Xml.Set(e, "Left", Left);
            Xml.Set(e, "Top", Top);
            Xml.Set(e, "Width", Width);
            Xml.Set(e, "Height", Height);
        }
    }

    public class BandBase : ComponentBase
    {
        public BandBase() { Objects = new ObjectCollection<Base>(this); }

        /// <summary>Text objects and nested bands.</summary>
        public ObjectCollection<Base> Objects { get; }

        internal override IEnumerable<Base> Children { get { return Objects; } }

        internal override void AddChild(Base child) { Objects.Add(child); }
    }

    public class BandColumns
    {
        public int Count { get; set; } = 1;

        /// <summary>The distance between columns, in report units.</summary>
        public float Width { get; set; }
    }

    public class DataBand : BandBase
    {
        internal string DataSourceName, RelationName;

        public DataSourceBase DataSource { get; set; }

        public Relation Relation { get; set; }

        public BandColumns Columns { get; } = new BandColumns();

        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            DataSourceName = e.GetAttribute("DataSource");
            RelationName = e.GetAttribute("Relation");
            Columns.Count = (int)Xml.Float(e, "Columns.Count", 1);
            Columns.Width = Xml.Float(e, "Columns.Width", 0);
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            if (DataSource != null) e.SetAttribute("DataSource", DataSource.Name);
            if (Relation != null) e.SetAttribute("Relation", Relation.Name);
            Xml.Set(e, "Columns.Count", Columns.Count);
            Xml.Set(e, "Columns.Width", Columns.Width);
        }
    }

    public class TextObject : ComponentBase
    {
        public string Text { get; set; } = "";

        public FillBase TextFill { get; set; } = new SolidFill(Color.Black);

        /// <summary>
        /// Only Text and the fill color are read and written, so other attributes of a text object,
        /// such as its font or border, are lost when a loaded report is saved again; FastReport
        /// keeps them.
        /// </summary>
        internal override void ReadXml(XmlElement e)
        {
            base.ReadXml(e);
            Text = e.GetAttribute("Text");
            if (e.HasAttribute("TextFill.Color")) TextFill = new SolidFill(ColorTranslator.FromHtml(e.GetAttribute("TextFill.Color")));
        }

        internal override void WriteXml(XmlElement e)
        {
            base.WriteXml(e);
            e.SetAttribute("Text", Text);
            if (TextFill is SolidFill fill) e.SetAttribute("TextFill.Color", ColorTranslator.ToHtml(fill.Color));
        }
    }

    public class FillBase { }

    public class SolidFill : FillBase
    {
        public SolidFill(Color color) { Color = color; }

        public Color Color { get; set; }
    }

    static class Xml
    {
        internal static float Float(XmlElement e, string name, float otherwise)
        {
            float v;
            return float.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : otherwise;
        }

        internal static void Set(XmlElement e, string name, float value)
        {
            e.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
