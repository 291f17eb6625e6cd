/*
 * Runs the program end to end by invoking its non-public static Main through reflection, as a user
 * would from the command line, and capturing everything it prints. Each test instance creates its
 * own temporary folder and copies the sample files from the "ornek" folder into it. The design and
 * export jobs therefore write their outputs beside those copies: the template, a siparis.xml next
 * to the JSON, and a siparis_*.pdf. Tests then reload the saved template with FastReport, or read
 * the PDF as text and search its content stream.
 */
using FastReport;
using FastReport.Data;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Main writes to Console and reads SOLRORIO_DEBUG, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolroRio.Tests
{
    /// <summary>The program's jobs, run through Main as a user would.</summary>
    public class IslerTestleri
    {
        /// <summary>
        /// Four levels up from the test assembly's base directory; the path only resolves if the
        /// build output sits that deep under the folder that holds "ornek".
        /// </summary>
        static readonly string Ornek = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "ornek");
        /// <summary>
        /// A field initializer, so it runs once per test instance; xUnit builds a new instance for
        /// every test, giving each test an empty folder of its own.
        /// </summary>
        readonly string klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solrorio-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Redirects Console.Out only for the duration of Main and restores it in finally, even
        /// when Main throws (reflection wraps that in TargetInvocationException). Returns all of
        /// Main's console output as one string.
        /// </summary>
        string Calistir(params string[] args)
        {
            var cikti = new StringWriter();
            TextWriter eski = Console.Out;
            Console.SetOut(cikti);
            // The args array is wrapped in an object[] so reflection passes it as Main's single
            // string[] parameter instead of spreading its strings as separate arguments.
            try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            finally { Console.SetOut(eski); }
            return cikti.ToString();
        }

        string OrnekKopyala(string ad)
        {
            string hedef = Path.Combine(klasor, ad);
            File.Copy(Path.Combine(Ornek, ad), hedef);
            return hedef;
        }

        string PdfIcerigi()
        {
            // Code page 28591 (ISO-8859-1) maps each byte to exactly one char, so PDF binary data
            // decodes without failure and literal strings such as "(Kalem)" can be found by
            // IndexOf. Single() throws unless the export left exactly one siparis_*.pdf in the
            // folder.
            return Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Directory.GetFiles(klasor, "siparis_*.pdf").Single()));
        }

        [Fact]
        public void Tasarim_SablonuVeriyeGoreYazarVeBantlariBagliTutar()
        {
            string json = OrnekKopyala("siparis.json");
            string yeni = Path.Combine(klasor, "yeni.frx");
            // The template path does not exist yet, so the design job must create it.
            Calistir(yeni, json, "--design");

            var report = new Report();
            report.Load(yeni);
            var baglanti = (XmlDataConnection)report.Dictionary.Connections[0];
            Assert.Equal("JSONData", baglanti.Name);
            // The JSON was converted into siparis.xml in the same folder, and the connection
            // points at that file with an empty XSD.
            Assert.Equal("XsdFile=;XmlFile=" + Path.Combine(klasor, "siparis.xml"), baglanti.ConnectionString);
            Assert.True(File.Exists(Path.Combine(klasor, "siparis.xml")));
            Assert.Equal(new[] { "Siparis", "Kalemler" }, baglanti.Tables.Select(t => t.Name));
            Assert.Contains("Musteri", baglanti.Tables[0].Columns.Select(c => c.Name));
            // The nested Kalemler array inside each Siparis record must produce exactly one
            // parent-child relation.
            Relation rel = report.Dictionary.Relations.Single();
            Assert.Equal("Siparis", rel.ParentDataSource.Name);
            Assert.Equal("Kalemler", rel.ChildDataSource.Name);

            // Second pass: the existing sample template gets its first data band bound to Siparis
            // and its second to Kalemler through the relation.
            string sablon = OrnekKopyala("siparis.frx");
            Calistir(sablon, json, "--design");
            report.Load(sablon);
            var bantlar = report.AllObjects.OfType<DataBand>().ToList();
            Assert.Equal("Siparis", bantlar[0].DataSource.Name);
            Assert.Equal("Kalemler", bantlar[1].DataSource.Name);
            Assert.Equal("Siparis_Kalemler", bantlar[1].Relation.Name);
        }

        [Fact]
        public void Disari_AktarimDetaylariKendiAnaKaydininAltindaYazar()
        {
            string cikti = Calistir(OrnekKopyala("siparis.frx"), OrnekKopyala("siparis.json"), "--export");

            Assert.Contains("[Basarili] PDF kaydedildi: ", cikti);
            string pdf = PdfIcerigi();
            // Each name is a PDF literal string. The indexes must rise in this order, meaning each
            // order's line items are printed after that order's customer and before the next
            // customer.
            int[] sira = new[] { "(Ali Öztürk)", "(Kalem)", "(Defter)", "(Zeynep Çelik)", "(Silgi)" }.Select(s => pdf.IndexOf(s)).ToArray();
            Assert.DoesNotContain(-1, sira);
            Assert.Equal(sira.OrderBy(i => i), sira);
        }

        [Fact]
        public void Sayfa_A4KagittaSatirlariUcSutunaDizer()
        {
            // Three columns with 5 mm margins; the mixed-case option keys are part of the input
            // under test.
            Calistir(OrnekKopyala("siparis.frx"), OrnekKopyala("siparis.json"), "--export", "--sayfa=SUTUN=3;satir=8;kenar=5");

            string pdf = PdfIcerigi();
            // A4 in points: 210 × 297 mm at 72/25.4 points per mm.
            Assert.Contains("/MediaBox [0 0 595.28 841.89]", pdf);
            // Captures the x and y that the Td operator sets just before the "No: 1" and "No: 2"
            // texts.
            Match bir = Regex.Match(pdf, @"([\d.]+) ([\d.]+) Td \(No: 1\)"), iki = Regex.Match(pdf, @"([\d.]+) ([\d.]+) Td \(No: 2\)");
            // Equal y means the first two records sit on the same line, side by side.
            Assert.Equal(bir.Groups[2].Value, iki.Groups[2].Value);
            // The column width is (210 − 2 × 5) / 3 ≈ 66.67 mm ≈ 188.98 pt, compared to one
            // decimal place.
            Assert.Equal(200 / 3f * 72 / 25.4f, float.Parse(iki.Groups[1].Value) - float.Parse(bir.Groups[1].Value), 1);
        }

        [Fact]
        public void HataYollari_KendiMesajlariniVerir()
        {
            string sablon = OrnekKopyala("siparis.frx"), json = OrnekKopyala("siparis.json");
            string bozuk = Path.Combine(klasor, "bozuk.json");
            File.WriteAllText(bozuk, "{ bozuk");

            Assert.Contains("[Hata] Şablon bulunamadı", Calistir(Path.Combine(klasor, "yok.frx"), json, "--export"));
            Assert.Contains("[Hata] Veri dosyası bulunamadı", Calistir(sablon, Path.Combine(klasor, "yok.json"), "--export"));
            Assert.Contains("[Hata] Geçersiz işlem tipi: --print", Calistir(sablon, json, "--print"));
            // Broken JSON is not reported with a specific message; it falls through to the
            // critical error branch.
            Assert.Contains("[Kritik Hata]", Calistir(sablon, bozuk, "--export"));
            // The log lives in the shared temp folder, not the test folder, so it can also hold
            // entries from earlier runs.
            Assert.Contains("JsonReaderException", File.ReadAllText(Path.Combine(Path.GetTempPath(), "solrorio_error_log.txt")));
        }

        [Fact]
        public void DebugDokumu_BagliKaynaklariGosterir()
        {
            // Cleared again in finally so later tests run without the debug dump.
            Environment.SetEnvironmentVariable("SOLRORIO_DEBUG", "1");
            string cikti;
            try { cikti = Calistir(OrnekKopyala("siparis.frx"), OrnekKopyala("siparis.json"), "--export"); }
            finally { Environment.SetEnvironmentVariable("SOLRORIO_DEBUG", null); }

            // Siparis_Id in the column list is the key added to link the nested Kalemler rows.
            Assert.Contains("[DS] Name=Siparis Alias=Siparis Table=Siparis Enabled=True Cols=id;Musteri;Tarih;Siparis_Id;Not;", cikti);
            Assert.Contains("[REL] Siparis_Kalemler parent=Siparis child=Kalemler pcols=Siparis_Id ccols=Siparis_Id", cikti);
            Assert.Contains("[BAND] Data2 ds=Kalemler rel=Siparis_Kalemler", cikti);
            Assert.Contains("[PREP] sayfa=1", cikti);
            // The debug line reports a text object's name, text and colour as R,G,B.
            Assert.Contains("[TXT] Baslik | Siparis Listesi | renk=0,0,128", cikti);
        }
    }
}
