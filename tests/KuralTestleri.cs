/*
 * Checks the helpers that the design and export jobs use, each against a small template written to
 * a fresh temp .frx file. Each template is read both by FastReport and by FrxBilgi.Oku's raw XML
 * parsing. FrxBilgi yields relations, band sources, band relations and the columns used in
 * [Source.Column] expressions, even where the names are absent from the dictionary. Program's
 * helpers combine that with the Report and with a DataSet that Newtonsoft.Json deserializes from
 * JSON. They add missing tables, columns and relations, pick each band's source name, bind bands
 * when only one source exists, find sources by name or alias, and key nested JSON arrays to their
 * parent rows.
 */
using FastReport;
using FastReport.Data;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace SolroRio.Tests
{
    /// <summary>The rules that the design and export jobs rest on.</summary>
    public class KuralTestleri
    {
        static string Yaz(string frx)
        {
            // A Guid in the name gives every call its own file, so templates from different tests
            // never overwrite one another.
            string yol = Path.Combine(Path.GetTempPath(), "solrorio-" + Guid.NewGuid() + ".frx");
            File.WriteAllText(yol, frx);
            return yol;
        }

        static Report Yukle(string yol)
        {
            var report = new Report();
            report.Load(yol);
            return report;
        }

        /// <summary>
        /// Two table sources: Musteri has the alias Cari and two columns, while Adres has none.
        /// Tests splice relations in by replacing "&lt;/Dictionary&gt;", or drop Adres to leave a
        /// single source.
        /// </summary>
        const string Sozluk = @"<Dictionary><XmlDataConnection Name=""JSONData"">
            <TableDataSource Name=""Musteri"" Alias=""Cari"" TableName=""Musteri""><Column Name=""Ad"" /><Column Name=""Vergi"" /></TableDataSource>
            <TableDataSource Name=""Adres"" TableName=""Adres"" /></XmlDataConnection></Dictionary>";

        [Fact]
        public void FrxBilgiOku_HamXmldenIliskiBantVeIfadeleriToplar()
        {
            // Of the four expressions, only the two-part names with a plain source are expected to
            // be collected; "a.b.c" and the name containing a space are not.
            var frx = FrxBilgi.Oku(Yaz(@"<Report><Dictionary><Relation Name=""R"" ParentDataSource=""Ana"" ChildDataSource="""" /></Dictionary>
                <ReportPage><DataBand Name=""D"" DataSource=""Ana"" Relation=""R""><TextObject Text=""[Ana.Kod] [a.b.c] [Bosluk Var.X] [Ana.Ad]"" /></DataBand></ReportPage></Report>"));

            // Relation lookups ignore case: "r" finds R. An empty ChildDataSource attribute reads
            // back as null.
            Assert.Equal("Ana", frx.IliskiBul("r").Parent);
            Assert.Null(frx.IliskiBul("R").Child);
            Assert.Equal("Ana", frx.BantKaynagi("d"));
            Assert.Equal("R", frx.BantIliskisi("D"));
            // The key keeps its original spelling "Ana", yet "ana" also finds it, and the columns
            // stay in order of appearance.
            Assert.Equal(new[] { "Ana" }, frx.IfadeKolonlari.Keys);
            Assert.Equal(new[] { "Kod", "Ad" }, frx.IfadeKolonlari["ana"]);

            // A missing file gives empty info and malformed XML gives no relations; neither
            // throws.
            Assert.Empty(FrxBilgi.Oku(Path.Combine(Path.GetTempPath(), "yok.frx")).IfadeKolonlari);
            Assert.Null(FrxBilgi.Oku(Yaz("<Report><Relation")).IliskiBul("R"));
        }

        [Fact]
        public void SablonSemasiniTamamla_EksikTabloKolonVeIliskileriBosEkler()
        {
            string yol = Yaz(@"<Report>" + Sozluk.Replace("</Dictionary>",
                @"<Relation Name=""Musteri_Siparis"" ParentDataSource=""Musteri"" ChildDataSource=""Siparis"" ParentColumns=""Musteri_Id"" ChildColumns=""Musteri_Id"" /></Dictionary>")
                + @"<ReportPage><DataBand Name=""D""><TextObject Text=""[Musteri.Telefon] [Yok.Kolon]"" /></DataBand></ReportPage></Report>");
            // The JSON supplies only the Musteri table with one column, Ad.
            var dataSet = JsonConvert.DeserializeObject<DataSet>(@"{""Musteri"":[{""Ad"":""Ali""}]}");

            Program.SablonSemasiniTamamla(Yukle(yol), dataSet, FrxBilgi.Oku(yol));

            // Existing JSON columns come first. Then come dictionary columns (Vergi), relation key
            // columns (Musteri_Id) and expression columns (Telefon).
            Assert.Equal(new[] { "Ad", "Vergi", "Musteri_Id", "Telefon" }, dataSet.Tables["Musteri"].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // A dictionary source absent from the JSON is added as an empty table.
            Assert.Empty(dataSet.Tables["Adres"].Columns);
            // The relation's child source is not in the dictionary; the raw XML gives its table.
            DataRelation rel = dataSet.Relations["Musteri_Siparis"];
            Assert.Equal("Siparis", rel.ChildTable.TableName);
            Assert.Equal("Musteri_Id", rel.ChildColumns.Single().ColumnName);
            // An expression whose source is in neither the dictionary nor the relations creates no
            // table.
            Assert.False(dataSet.Tables.Contains("Yok"));
        }

        [Fact]
        public void BandKaynakAdlariniTopla_BagliKaynakHamAdVeIliskiCocugunaDuser()
        {
            string yol = Yaz(@"<Report>" + Sozluk.Replace("</Dictionary>", @"<Relation Name=""R"" ParentDataSource=""Musteri"" ChildDataSource=""Fatura"" /></Dictionary>")
                + @"<ReportPage><DataBand Name=""Bagli"" DataSource=""Musteri"" /><DataBand Name=""Kayip"" DataSource=""Eski"" />
                <DataBand Name=""Cocuk"" Relation=""R"" /><DataBand Name=""Bos"" /></ReportPage></Report>");

            var adlar = Program.BandKaynakAdlariniTopla(Yukle(yol), FrxBilgi.Oku(yol));

            // A bound band gives its source's name; an unresolved DataSource keeps the raw "Eski";
            // a band with only a relation takes the relation's child. A band with neither is left
            // out.
            Assert.Equal(new[] { "Bagli=Musteri", "Kayip=Eski", "Cocuk=Fatura" }, adlar.Select(k => k.Key.Name + "=" + k.Value));
        }

        [Fact]
        public void TekTabloyaBagla_YalnizTekKaynakVarkenKaynaksizBantlariBaglar()
        {
            const string sayfa = @"<ReportPage><DataBand Name=""D"" /></ReportPage></Report>";
            Report iki = Yukle(Yaz("<Report>" + Sozluk + sayfa));
            Report tek = Yukle(Yaz("<Report>" + Sozluk.Replace(@"<TableDataSource Name=""Adres"" TableName=""Adres"" />", "") + sayfa));

            // With two sources the band stays unbound; with one, it is bound to it.
            Program.TekTabloyaBagla(iki);
            Program.TekTabloyaBagla(tek);

            Assert.Null(iki.AllObjects.OfType<DataBand>().Single().DataSource);
            Assert.Equal("Musteri", tek.AllObjects.OfType<DataBand>().Single().DataSource.Name);
        }

        [Fact]
        public void FindDataSourceByName_TakmaAdAdVeBuyukKucukHarfsizBulur()
        {
            Report report = Yukle(Yaz("<Report>" + Sozluk + "</Report>"));

            // Matches on the alias or the name, ignoring case; unknown or empty names give null.
            Assert.Equal("Musteri", Program.FindDataSourceByName(report, "Cari").Name);
            Assert.Equal("Musteri", Program.FindDataSourceByName(report, "musteri").Name);
            Assert.Equal("Musteri", Program.FindDataSourceByName(report, "CARI").Name);
            Assert.Null(Program.FindDataSourceByName(report, "Fatura"));
            Assert.Null(Program.FindDataSourceByName(report, ""));
        }

        [Theory]
        [InlineData(@"{""Siparis"":[{""id"":7,""Kalemler"":[{""ad"":""a""}]},{""id"":8,""Kalemler"":[{""ad"":""b""},{""ad"":""c""}]}]}", "7")]
        [InlineData(@"{""Siparis"":[{""no"":1,""Kalemler"":[{""ad"":""a""}]},{""no"":2,""id"":null,""Kalemler"":[{""ad"":""b""},{""ad"":""c""}]}]}", null)]
        public void ExtractNestedTables_DetaylariKendiAnaKaydinaBaglar(string json, string ilkAnahtar)
        {
            var dataSet = JsonConvert.DeserializeObject<DataSet>(json);

            Program.ExtractNestedTables(dataSet);

            DataRow[] ana = dataSet.Tables["Siparis"].Rows.Cast<DataRow>().ToArray();
            DataRow[] detay = dataSet.Tables["Kalemler"].Rows.Cast<DataRow>().ToArray();
            Assert.NotEqual(ana[0]["Siparis_Id"], ana[1]["Siparis_Id"]);
            // Keys are non-empty strings, so the id 7 is stored as "7".
            Assert.All(ana, r => Assert.False(string.IsNullOrEmpty(r["Siparis_Id"] as string)));
            // Item a belongs to the first order and b and c to the second, so the detail keys read
            // first, second, second.
            Assert.Equal(new[] { ana[0]["Siparis_Id"], ana[1]["Siparis_Id"], ana[1]["Siparis_Id"] }, detay.Select(r => r["Siparis_Id"]));
            // The relation named Siparis_Kalemler resolves exactly one child for the first order.
            Assert.Single(ana[0].GetChildRows("Siparis_Kalemler"));
            // A master with an id keeps it as its key; one without gets a Guid.
            if (ilkAnahtar != null) Assert.Equal(ilkAnahtar, ana[0]["Siparis_Id"]);
            else Assert.True(Guid.TryParse((string)ana[0]["Siparis_Id"], out _));
        }
    }
}
