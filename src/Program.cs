/*
 * Fills a report template with data from a JSON file and either exports a PDF or prepares the
 * template for an external designer. Both paths keep one order: read raw template data with
 * FrxBilgi, load the report, deserialize the JSON into a DataSet, flatten nested tables, add the
 * tables, columns and relations the template expects but the data lacks, write the DataSet to XML
 * with an inline schema, point an XmlDataConnection at that file and rebuild its table sources.
 * Band source names are captured before old sources are removed, then relations and bands are
 * rebound by name, and bands still unbound fall back to a lone table.
 */
using FastReport;
using FastReport.Data;
using FastReport.Export.PdfSimple;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace SolroRio
{
    partial class Program
    {
        /// <summary>
        /// Arguments are template path, JSON path and operation; later arguments are only scanned
        /// for a "--sayfa=" option on the report path.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Kullanım: SolroRio.exe <SablonDosyasi.frx> <VeriDosyasi.json> <IslemTipi> [YaziciAdi]");
                Console.WriteLine("Islem Tipleri: --print, --export, --design");
                return;
            }

            string templatePath = args[0];
            string jsonDataPath = args[1];
            string processType = args[2];

            // Design mode accepts a template that does not exist yet: its folder is created, an
            // empty report is built and saved to that path, and the designer is launched on it.
            if (processType == "--design")
            {
                try
                {
                    string templateDir = Path.GetDirectoryName(templatePath);
                    if (!string.IsNullOrEmpty(templateDir) && !Directory.Exists(templateDir))
                        Directory.CreateDirectory(templateDir);

                    using (var report = new Report())
                    {
                        var frx = FrxBilgi.Oku(templatePath);
                        if (File.Exists(templatePath))
                        {
                            report.Load(templatePath);
                        }

                        var jsonContent = File.ReadAllText(jsonDataPath, Encoding.UTF8);
                        var dataSet = JsonConvert.DeserializeObject<DataSet>(jsonContent);
                        ExtractNestedTables(dataSet);

                        // Runs after extraction, so detail tables appended by ExtractNestedTables
                        // are covered too; a name at index 1 such as "Table1" becomes "Tablo2".
                        for (int i = 0; i < dataSet.Tables.Count; i++)
                        {
                            if (string.IsNullOrEmpty(dataSet.Tables[i].TableName) || dataSet.Tables[i].TableName.StartsWith("Table", StringComparison.OrdinalIgnoreCase))
                                dataSet.Tables[i].TableName = "Tablo" + (i + 1);
                        }

                        SablonSemasiniTamamla(report, dataSet, frx);
                        report.RegisterData(dataSet, "JSONData");

                        // Here the XML sits beside the JSON file with an .xml extension and stays
                        // on disk, since the saved template's connection points at it.
                        string xmlPath = Path.ChangeExtension(jsonDataPath, ".xml");
                        using (var sw = new StreamWriter(xmlPath, false, Encoding.UTF8))
                        {
                            // The schema goes inline into the XML, and the connection string below
                            // names no separate XsdFile.
                            dataSet.WriteXml(sw, XmlWriteMode.WriteSchema);
                        }

                        XmlDataConnection xmlConn = null;
                        // The connection is matched by the exact name "JSONData"; the export path
                        // instead takes the first XmlDataConnection of any name.
                        for (int i = 0; i < report.Dictionary.Connections.Count; i++)
                        {
                            if (report.Dictionary.Connections[i].Name == "JSONData")
                            {
                                xmlConn = report.Dictionary.Connections[i] as XmlDataConnection;
                                break;
                            }
                        }
                        if (xmlConn == null)
                        {
                            xmlConn = new XmlDataConnection();
                            xmlConn.Name = "JSONData";
                            report.Dictionary.Connections.Add(xmlConn);
                        }

                        xmlConn.ConnectionString = "XsdFile=;XmlFile=" + xmlPath;

                        // Must run before Tables.Clear and CakisanKaynaklariKaldir: those discard
                        // the sources the bands currently reference, so only the captured names
                        // allow rebinding afterwards.
                        var bandAdlari = BandKaynakAdlariniTopla(report, frx);
                        xmlConn.Tables.Clear();
                        CakisanKaynaklariKaldir(report, dataSet);

                        // CreateAllTables builds fresh table sources from the XML file, and each
                        // is enabled so bands can use it.
                        xmlConn.CreateAllTables();
                        foreach (TableDataSource ds in xmlConn.Tables)
                        {
                            ds.Enabled = true;
                        }

                        // Relations are rebound before bands because BantlariYenidenBagla picks
                        // each band's relation by matching the child source the band now has.
                        IliskileriYenidenBagla(report, frx);
                        BantlariYenidenBagla(report, bandAdlari);

                        // Runs last, so it only touches bands that both rebinding steps left
                        // without a source.
                        TekTabloyaBagla(report);

                        // Replaces the whole referenced-assemblies list with these five.
                        report.ReferencedAssemblies = new string[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.Data.dll", "System.Xml.dll" };
                        report.Save(templatePath);
                    }

                    string baseExecDir = AppDomain.CurrentDomain.BaseDirectory;
                    // Looks first in a Designer folder beside the executable, then four
                    // directories above it.
                    string designerPath = Path.Combine(baseExecDir, "Designer", "Designer.exe");

                    if (!File.Exists(designerPath))
                    {
                        string relativeDesignerPath = Path.Combine(baseExecDir, "..", "..", "..", "..", "Designer", "Designer.exe");
                        if (File.Exists(relativeDesignerPath))
                        {
                            designerPath = relativeDesignerPath;
                        }
                    }

                    if (File.Exists(designerPath))
                    {
                         // Designer.exe'nin belirli bir süre açık kalmasını beklemiyoruz, arka planda başlatıyoruz.
                        System.Diagnostics.Process.Start(designerPath, $"\"{templatePath}\"");
                        Console.WriteLine("[Bilgi] Tasarımcı başlatıldı: " + designerPath);
                    }
                    else
                    {
                        Console.WriteLine("[Hata] Designer.exe bulunamadı: " + designerPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Hata] Tasarımcı başlatılamadı: " + ex.Message);
                }
                return;
            }

            // Export needs both files to exist; otherwise it reports and exits before loading
            // anything.
            if (!File.Exists(templatePath))
            {
                Console.WriteLine("[Hata] Şablon bulunamadı: " + templatePath);
                return;
            }
            if (!File.Exists(jsonDataPath))
            {
                Console.WriteLine("[Hata] Veri dosyası bulunamadı: " + jsonDataPath);
                return;
            }

            try
            {
                using (var report = new Report())
                {
                    var frx = FrxBilgi.Oku(templatePath);
                    report.Load(templatePath);

                    var jsonContent = File.ReadAllText(jsonDataPath, Encoding.UTF8);
                    var dataSet = JsonConvert.DeserializeObject<DataSet>(jsonContent);
                    ExtractNestedTables(dataSet);
                    SablonSemasiniTamamla(report, dataSet, frx);

                    // Each run writes a uniquely named temp XML, so runs in parallel never share a
                    // data file. The file is deleted once the report is done.
                    string xmlPath = Path.Combine(Path.GetTempPath(), "live_data_" + Guid.NewGuid() + ".xml");
                    dataSet.WriteXml(xmlPath, XmlWriteMode.WriteSchema);

                    var bandAdlari = BandKaynakAdlariniTopla(report, frx);

                    // Raporun tasarimda kullandigi baglantiyi bulup XML dosyasini ona yonlendirecek
                    XmlDataConnection mainXmlConn = null;
                    // Takes the first XmlDataConnection whatever its name; a new one named
                    // "JSONData" is added only when the template has none.
                    foreach (var conn in report.Dictionary.Connections)
                    {
                        if (conn is XmlDataConnection xConn) { mainXmlConn = xConn; break; }
                    }

                    if (mainXmlConn == null)
                    {
                        mainXmlConn = new XmlDataConnection();
                        mainXmlConn.Name = "JSONData";
                        report.Dictionary.Connections.Add(mainXmlConn);
                    }

                    mainXmlConn.ConnectionString = "XsdFile=;XmlFile=" + xmlPath;
                    // Clearing drops sources built from any earlier XML, so CreateAllTables below
                    // reads only the temp file.
                    mainXmlConn.Tables.Clear();

                    // Baglanti override edildigi icin daha once (ör. .frx dan gelen XML) yuklenmis ayni
                    // isimli DataSource kopyalari kaldiriliyor, yoksa temp dosyadan veri okumuyorlar.
                    CakisanKaynaklariKaldir(report, dataSet);

                    mainXmlConn.CreateAllTables();
                    foreach (TableDataSource ds in mainXmlConn.Tables)
                    {
                        ds.Enabled = true;
                    }

                    IliskileriYenidenBagla(report, frx);

                    report.ReferencedAssemblies = new string[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.Data.dll", "System.Xml.dll" };
                    Console.WriteLine("Fixing DataBands...");
                    BantlariYenidenBagla(report, bandAdlari);

                    TekTabloyaBagla(report);

                    // SOLRORIO_DEBUG=1 dumps data sources, relations and band bindings after
                    // rebinding, to check the wiring before Prepare.
                    if (Environment.GetEnvironmentVariable("SOLRORIO_DEBUG") == "1")
                    {
                        foreach (var o in report.Dictionary.AllObjects)
                        {
                            if (o is TableDataSource ts)
                            {
                                string cols = "";
                                // Column names are joined with ';', for example "Id;Ad;".
                                foreach (Column c in ts.Columns) cols += c.Name + ";";
                                Console.WriteLine($"[DS] Name={ts.Name} Alias={ts.Alias} Table={ts.TableName} Enabled={ts.Enabled} Cols={cols}");
                            }
                        }
                        foreach (Relation r in report.Dictionary.Relations)
                        {
                            Console.WriteLine($"[REL] {r.Name} parent={(r.ParentDataSource == null ? "NULL" : r.ParentDataSource.Name)} child={(r.ChildDataSource == null ? "NULL" : r.ChildDataSource.Name)} pcols={string.Join(",", r.ParentColumns)} ccols={string.Join(",", r.ChildColumns)}");
                        }
                        foreach (var bb in report.AllObjects)
                        {
                            if (bb is DataBand db)
                            {
                                Console.WriteLine($"[BAND] {db.Name} ds={(db.DataSource == null ? "NULL" : db.DataSource.Name)} rel={(db.Relation == null ? "NULL" : db.Relation.Name)}");
                            }
                        }
                    }

                    // The last "--sayfa=" argument wins; Substring(8) skips the eight-character
                    // prefix, so "--sayfa=x" yields "x".
                    string sayfaArg = null;
                    foreach (string arg in args)
                        if (arg.StartsWith("--sayfa=")) sayfaArg = arg.Substring(8);
                    if (!string.IsNullOrEmpty(sayfaArg)) A4IzgaraUygula(report, sayfaArg);

                    // Prepare runs after all rebinding and the optional page layout, since it
                    // evaluates bands and expressions against the sources wired above.
                    report.Prepare();

                    if (Environment.GetEnvironmentVariable("SOLRORIO_DEBUG") == "1")
                    {
                        Console.WriteLine($"[PREP] sayfa={report.PreparedPages.Count}");
                        for (int p = 0; p < report.PreparedPages.Count; p++)
                        {
                            foreach (var o in report.PreparedPages.GetPage(p).AllObjects)
                            {
                                if (o is TextObject to && !string.IsNullOrWhiteSpace(to.Text))
                                {
                                    // Solid fills print as R,G,B; any other fill type falls back
                                    // to its ToString.
                                    string col = to.TextFill is SolidFill sf ? $"{sf.Color.R},{sf.Color.G},{sf.Color.B}" : to.TextFill.ToString();
                                    Console.WriteLine($"[TXT] {to.Name} | {to.Text} | renk={col}");
                                }
                            }
                        }
                    }

                    // Only --export writes output here; any other operation value goes to the
                    // message below.
                    if (processType == "--export")
                    {

                        string timestampSuffix = "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
                        // ChangeExtension with null strips the template's extension, so the PDF
                        // lands beside it as <name>_yyyyMMdd_HHmmss.pdf in local time.
                        string exportPath = Path.ChangeExtension(templatePath, null) + timestampSuffix;

                        PDFSimpleExport pdfExport = new PDFSimpleExport();
                        report.Export(pdfExport, exportPath);

                        Console.WriteLine("[Basarili] PDF kaydedildi: " + exportPath);
                    }
                    else
                    {
                        Console.WriteLine("[Hata] Geçersiz işlem tipi: " + processType);
                    }
                    File.Delete(xmlPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Kritik Hata] " + ex.Message);
                Console.WriteLine("[Stack Trace] " + ex.StackTrace);
                try
                {
                    // The full exception text, inner exceptions included, goes to a fixed file in
                    // the temp folder that each failure overwrites; a failure to write it is
                    // swallowed.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "solrorio_error_log.txt"), ex.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads a float option by key, accepting comma or dot as decimal separator: "21,5" becomes
        /// "21.5" and parses as 21.5 under invariant culture. A missing key or unparsable text
        /// returns varsayilan.
        /// </summary>
        static float SayfaDegeri(Dictionary<string, string> p, string anahtar, float varsayilan)
        {
            float v;
            if (p.ContainsKey(anahtar) && float.TryParse(p[anahtar].Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                return v;
            return varsayilan;
        }

        // Şablonda tek TableDataSource varsa kaynaksız DataBand'leri ona bağla.
        public static void TekTabloyaBagla(Report report)
        {
            TableDataSource tek = null;
            int adet = 0;
            foreach (var o in report.Dictionary.AllObjects)
                if (o is TableDataSource ts) { tek = ts; adet++; }
            // With exactly one table source, tek is that source; zero or several leave every band
            // as it is.
            if (adet != 1 || tek == null) return;

            foreach (var o in report.AllObjects)
                if (o is DataBand db && db.DataSource == null)
                {
                    db.DataSource = tek;
                    Console.WriteLine($"[BAND] {db.Name} bagsizdi -> tek tablo '{tek.Name}' baglandi");
                }
        }

        /// <summary>Şablonun kendi yapısını (.frx dictionary) referans alarak
        /// JSON şemasını tamamlar: JSON'da olmayan tablo, kolon ve ilişkiler boş olarak
        /// eklenir, böylece rapor hazırlanırken hata vermez, boş değer gösterir.</summary>
        public static void SablonSemasiniTamamla(Report report, DataSet dataSet, FrxBilgi frx)
        {
            // First pass: each template table source with a TableName gets its table, and any
            // missing column is added as string, so a template column absent from the JSON reads
            // as empty.
            foreach (var o in report.Dictionary.AllObjects)
            {
                if (o is TableDataSource ts)
                {
                    string tableName = ts.TableName;
                    if (string.IsNullOrEmpty(tableName)) continue;
                    DataTable table = TabloGetirVeyaYarat(dataSet, tableName);
                    foreach (Column col in ts.Columns)
                        if (!string.IsNullOrEmpty(col.Name) && !table.Columns.Contains(col.Name))
                            table.Columns.Add(col.Name, typeof(string));
                }
            }

            foreach (Relation rel in report.Dictionary.Relations)
            {
                // Relations without key columns are skipped; only the first parent and first child
                // column are used, so a multi-column key becomes a single-column relation.
                if (rel.ParentColumns == null || rel.ChildColumns == null
                    || rel.ParentColumns.Length == 0 || rel.ChildColumns.Length == 0) continue;
                FrxBilgi.Iliski iliski = frx.IliskiBul(rel.Name);
                // Table names come from the bound source first (TableName, then Name), then from
                // the raw template's relation attributes; if either side stays unknown the
                // relation is skipped.
                string parent = TabloAdi(rel.ParentDataSource) ?? (iliski != null ? iliski.Parent : null);
                string child = TabloAdi(rel.ChildDataSource) ?? (iliski != null ? iliski.Child : null);
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(child)) continue;

                DataTable pt = TabloGetirVeyaYarat(dataSet, parent);
                DataTable ct = TabloGetirVeyaYarat(dataSet, child);
                string pcol = rel.ParentColumns[0], ccol = rel.ChildColumns[0];
                if (!pt.Columns.Contains(pcol)) pt.Columns.Add(pcol, typeof(string));
                if (!ct.Columns.Contains(ccol)) ct.Columns.Add(ccol, typeof(string));

                // A DataSet relation of the same name, such as one made by ExtractNestedTables, is
                // left untouched.
                if (!dataSet.Relations.Contains(rel.Name))
                {
                    // Constraints are off, so duplicate parent keys or orphan child rows do not
                    // throw; Nested makes WriteXml write child rows inside their parent element.
                    var dr = new DataRelation(rel.Name, pt.Columns[pcol], ct.Columns[ccol], false);
                    dr.Nested = true;
                    dataSet.Relations.Add(dr);
                }
            }

            // Raw .frx'ten toplanan, "Tablo.Kolon" olarak cozulen ifadelerdeki kolonlarin
            // DataSet'te var oldugunu garantile; JSON'da olmayan kolonu bos (string) tipinde
            // acarak ifade hata vermeden bos deger gosterir.
            foreach (var kvp in frx.IfadeKolonlari)
            {
                // Tables missing from the data are not created here. For "[Fatura.Iskonto]" with a
                // Fatura table lacking Iskonto, an empty string column Iskonto is added.
                if (!dataSet.Tables.Contains(kvp.Key)) continue;
                DataTable t = dataSet.Tables[kvp.Key];
                foreach (string kol in kvp.Value)
                {
                    if (t.Columns.Contains(kol)) continue;
                    t.Columns.Add(kol, typeof(string));
                    Console.WriteLine($"[SEMA] {kvp.Key}.{kol} ifadede geciyor ama veride yok -> bos kolon eklendi");
                }
            }
        }

        /// <summary>DataSet'teki bir tabloyla aynı adı ya da takma adı taşıyan
        /// TableDataSource'ları sözlükten çıkarır ve dispose eder ki aynı tablonun
        /// iki kopyası oluşmasın.</summary>
        public static void CakisanKaynaklariKaldir(Report report, DataSet dataSet)
        {
            // Matches are collected first and removed afterwards, so the dictionary is not changed
            // while AllObjects is enumerated. A source matches when its Name, or its non-empty
            // Alias, names a DataSet table.
            var cakisanlar = new List<DataSourceBase>();
            foreach (var o in report.Dictionary.AllObjects)
            {
                if (o is TableDataSource ts && !string.IsNullOrEmpty(ts.Name))
                {
                    if (dataSet.Tables.Contains(ts.Name)
                        || (!string.IsNullOrEmpty(ts.Alias) && dataSet.Tables.Contains(ts.Alias)))
                        cakisanlar.Add(ts);
                }
            }
            foreach (var ts in cakisanlar)
            {
                // Clearing Parent detaches the source from its owner before it is disposed.
                if (ts.Parent != null) ts.Parent = null;
                ts.Dispose();
            }
        }

        /// <summary>
        /// Returns the named table, or adds an empty table without columns when absent; callers add
        /// the columns they need.
        /// </summary>
        static DataTable TabloGetirVeyaYarat(DataSet dataSet, string ad)
        {
            if (dataSet.Tables.Contains(ad)) return dataSet.Tables[ad];
            var t = new DataTable(ad);
            dataSet.Tables.Add(t);
            Console.WriteLine($"[SEMA] '{ad}' tablosu veride yok -> bos tablo eklendi");
            return t;
        }

        /// <summary>
        /// Prefers a table source's TableName over its object Name so the result matches DataSet
        /// table names; a null source or both names empty give null.
        /// </summary>
        static string TabloAdi(DataSourceBase ds)
        {
            if (ds == null) return null;
            if (ds is TableDataSource tds && !string.IsNullOrEmpty(tds.TableName)) return tds.TableName;
            if (!string.IsNullOrEmpty(ds.Name)) return ds.Name;
            return null;
        }

        /// <summary>Her DataBand'ın veri kaynağı adını toplar ki bağlantı yenilendikten
        /// sonra bantlar geri bağlanabilsin. Bantta kaynak yoksa .frx'teki kaynak adı,
        /// o da yoksa bandın ilişkisinin çocuk kaynağı kullanılır.</summary>
        public static Dictionary<DataBand, string> BandKaynakAdlariniTopla(Report report, FrxBilgi frx)
        {
            // Bands for which no name is found anywhere stay out of the map, so
            // BantlariYenidenBagla leaves them alone.
            var bandAdlari = new Dictionary<DataBand, string>();
            foreach (var o in report.AllObjects)
            {
                if (!(o is DataBand band)) continue;
                string ds = band.DataSource?.Name;
                if (string.IsNullOrEmpty(ds)) ds = frx.BantKaynagi(band.Name);
                if (string.IsNullOrEmpty(ds))
                {
                    // The relation name comes from the band's relation, else the template; the
                    // child source comes from the live relation's child, else the template
                    // relation of that name.
                    string relName = band.Relation?.Name ?? frx.BantIliskisi(band.Name);
                    ds = band.Relation?.ChildDataSource?.Name
                         ?? frx.IliskiBul(relName)?.Child;
                    if (!string.IsNullOrEmpty(ds))
                        Console.WriteLine($"[BAND] {band.Name} kaynaksiz yuklendi -> iliski '{relName}' cocugu '{ds}' kullanilacak");
                }
                if (!string.IsNullOrEmpty(ds))
                    bandAdlari[band] = ds;
            }
            return bandAdlari;
        }

        public static void IliskileriYenidenBagla(Report report, FrxBilgi frx)
        {
            foreach (Relation rel in report.Dictionary.Relations)
            {
                var raw = frx.IliskiBul(rel.Name);
                // Names come from the relation's current sources first, then the raw template; a
                // name that resolves to nothing leaves that side as it was, and a side still null
                // is logged.
                string parentName = rel.ParentDataSource?.Name ?? raw?.Parent;
                string childName = rel.ChildDataSource?.Name ?? raw?.Child;

                DataSourceBase parentDs = FindDataSourceByName(report, parentName);
                if (parentDs != null) rel.ParentDataSource = parentDs;

                DataSourceBase childDs = FindDataSourceByName(report, childName);
                if (childDs != null) rel.ChildDataSource = childDs;

                if (rel.ParentDataSource == null || rel.ChildDataSource == null)
                    Console.WriteLine($"[Uyari] Iliski '{rel.Name}' bagsiz kaldi (parent='{parentName}', child='{childName}')");
            }
        }
        public static void BantlariYenidenBagla(Report report, Dictionary<DataBand, string> adlar)
        {
            foreach (var kvp in adlar)
            {
                var band = kvp.Key;
                string dsName = kvp.Value;

                var ds = FindDataSourceByName(report, dsName);
                // If the name no longer resolves, the band keeps its current DataSource.
                if (ds != null) band.DataSource = ds;

                if (band.DataSource != null)
                {
                    // The first relation whose child source name equals the band's source becomes
                    // its relation; with none, the band keeps its existing relation. A band on
                    // "Kalemler" gets "Fatura_Kalemler" if that relation's child is Kalemler.
                    foreach (Relation rel in report.Dictionary.Relations)
                    {
                        if (rel.ChildDataSource != null && rel.ChildDataSource.Name == band.DataSource.Name)
                        {
                            band.Relation = rel;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries the report's own lookup first, then scans every dictionary data source comparing
        /// Name or Alias case-insensitively and returns the first match; a null or empty name gives
        /// null.
        /// </summary>
        public static DataSourceBase FindDataSourceByName(Report report, string ad)
        {
            if (string.IsNullOrEmpty(ad)) return null;
            DataSourceBase found = report.GetDataSource(ad);
            if (found != null) return found;
            foreach (var o in report.Dictionary.AllObjects)
            {
                if (o is DataSourceBase ds && (string.Equals(ds.Name, ad, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ds.Alias, ad, StringComparison.OrdinalIgnoreCase)))
                    return ds;
            }
            return null;
        }

        // JSON'dan gelen iç içe tabloları ayrı tablolara çıkarır ve
        // ana tabloya "<Tablo>_Id" kolonu üzerinden ilişkiyle bağlar.
        public static void ExtractNestedTables(DataSet dataSet)
        {
            // İsimsiz ya da varsayılan adlı tablolara isim ver
            for (int i = 0; i < dataSet.Tables.Count; i++)
            {
                // Index 0 named "Table" becomes "Tablo1"; any name starting with "Table", in any
                // case, becomes "Tablo" plus its one-based index.
                if (string.IsNullOrEmpty(dataSet.Tables[i].TableName) || dataSet.Tables[i].TableName.StartsWith("Table", StringComparison.OrdinalIgnoreCase))
                {
                    dataSet.Tables[i].TableName = "Tablo" + (i + 1);
                }
            }

            // The bound is re-read each pass, so detail tables appended below are visited too and
            // their own nested columns are extracted in turn.
            for (int i = 0; i < dataSet.Tables.Count; i++)
            {
                var table = dataSet.Tables[i];
                // Columns are walked backwards because a nested column is removed inside the loop,
                // and removal shifts only indexes already visited.
                for (int colIdx = table.Columns.Count - 1; colIdx >= 0; colIdx--)
                {
                    var col = table.Columns[colIdx];
                    if (col.DataType == typeof(DataTable))
                    {
                        // The detail table takes the nested column's name, so another parent with
                        // a same-named nested column reuses it and adds its own "<Parent>_Id"
                        // column; Fatura.Kalemler gives table Kalemler with column Fatura_Id.
                        string detailTableName = col.ColumnName;
                        if (string.IsNullOrEmpty(detailTableName)) detailTableName = "Detay";

                        DataTable detailTable;
                        if (dataSet.Tables.Contains(detailTableName))
                        {
                            detailTable = dataSet.Tables[detailTableName];
                        }
                        else
                        {
                            detailTable = new DataTable(detailTableName);
                            dataSet.Tables.Add(detailTable);
                        }

                        if (!detailTable.Columns.Contains(table.TableName + "_Id"))
                            detailTable.Columns.Add(table.TableName + "_Id", typeof(string));
                        if (!table.Columns.Contains(table.TableName + "_Id"))
                            table.Columns.Add(table.TableName + "_Id", typeof(string));

                        foreach (DataRow parentRow in table.Rows)
                        {
                            // Ana kaydin ID'si: daha once yazilmis _Id, yoksa id, o da yoksa (ya da null ise) Guid.
                            // Ayni deger ana kaydin "<Tablo>_Id" kolonuna ve detay satirlarina yazilir.
                            if (parentRow.IsNull(table.TableName + "_Id"))
                                parentRow[table.TableName + "_Id"] = table.Columns.Contains("id") && !parentRow.IsNull("id")
                                    ? parentRow["id"].ToString() : Guid.NewGuid().ToString();
                            var parentId = parentRow[table.TableName + "_Id"].ToString();

                            // A row whose nested cell is null or not a DataTable still gets an Id
                            // but adds no detail rows.
                            var subTable = parentRow[col] as DataTable;
                            if (subTable != null)
                            {
                                // Alt tablonun kolonlari detay tablosuna eklenir.
                                foreach (System.Data.DataColumn subCol in subTable.Columns)
                                    if (!detailTable.Columns.Contains(subCol.ColumnName))
                                        detailTable.Columns.Add(subCol.ColumnName, subCol.DataType);

                                foreach (DataRow subRow in subTable.Rows)
                                {
                                    var newRow = detailTable.NewRow();
                                    foreach (System.Data.DataColumn subCol in subTable.Columns)
                                    {
                                        // Values are copied by column name; detail columns this
                                        // subtable lacks stay DBNull in the new row.
                                        newRow[subCol.ColumnName] = subRow[subCol];
                                    }
                                    newRow[table.TableName + "_Id"] = parentId;
                                    detailTable.Rows.Add(newRow);
                                }
                            }
                        }

                        // Ana tabloda nested tablo kolonu kaldirilir; ID kolonu yukarida eklendi
                        table.Columns.Remove(col);

                        // Parent "Fatura" and detail "Kalemler" give relation "Fatura_Kalemler"
                        // from Fatura.Fatura_Id to Kalemler.Fatura_Id, without constraints and
                        // nested so WriteXml places detail rows inside their parent.
                        string relName = table.TableName + "_" + detailTableName;
                        if (!dataSet.Relations.Contains(relName))
                        {
                            var rel = new DataRelation(relName, table.Columns[table.TableName + "_Id"], detailTable.Columns[table.TableName + "_Id"], false);
                            rel.Nested = true;
                            dataSet.Relations.Add(rel);
                        }
                    }
                }
            }
        }
    }
}
