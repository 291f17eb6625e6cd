/*
 * Reads a report template file as plain XML, without the reporting engine, and collects three
 * lookups: named relations with their parent and child source names, each data band's source and
 * relation names, and every table/column pair written as [Table.Column] inside any Text attribute.
 * Oku fills one instance in a single pass; after that the lookups only read. All four maps compare
 * keys case-insensitively, and each lookup returns null for a null, empty or unknown name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace SolroRio
{
    /// <summary>Şablonun ham XML'inden DataSet şeması tamamlamak için gereken referans bilgiler.</summary>
    public class FrxBilgi
    {
        /// <summary>
        /// Parent and Child hold the template's source names, or null when the attribute is missing
        /// or empty, so callers can chain them with ?? fallbacks.
        /// </summary>
        public class Iliski { public string Parent; public string Child; }

        readonly Dictionary<string, Iliski> iliskiler = new Dictionary<string, Iliski>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> bantKaynaklari = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> bantIliskileri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by table name, each set holds the referenced column names; repeats collapse in the
        /// set, and "fatura" and "Fatura" share one entry.
        /// </summary>
        public readonly Dictionary<string, HashSet<string>> IfadeKolonlari = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public Iliski IliskiBul(string ad)
        {
            if (string.IsNullOrEmpty(ad)) return null;
            return iliskiler.TryGetValue(ad, out var r) ? r : null;
        }

        public string BantKaynagi(string bantAdi)
        {
            if (string.IsNullOrEmpty(bantAdi)) return null;
            return bantKaynaklari.TryGetValue(bantAdi, out var r) ? r : null;
        }

        public string BantIliskisi(string bantAdi)
        {
            if (string.IsNullOrEmpty(bantAdi)) return null;
            return bantIliskileri.TryGetValue(bantAdi, out var r) ? r : null;
        }

        /// <summary>
        /// Throws nothing for a missing path or a load failure: an empty or missing path gives an
        /// empty instance, and an exception is logged while whatever was gathered before it is kept
        /// and returned.
        /// </summary>
        public static FrxBilgi Oku(string templatePath)
        {
            var bilgi = new FrxBilgi();
            try
            {
                if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath)) return bilgi;

                var doc = new XmlDocument();
                doc.Load(templatePath);

                var relNodes = doc.SelectNodes("//Relation");
                if (relNodes != null)
                    foreach (XmlNode node in relNodes)
                    {
                        if (!(node is XmlElement el)) continue;
                        string name = el.GetAttribute("Name");
                        if (string.IsNullOrEmpty(name)) continue;
                        // A repeated relation name overwrites the earlier entry, so the last one
                        // in document order wins.
                        bilgi.iliskiler[name] = new Iliski
                        {
                            Parent = BosIseNull(el.GetAttribute("ParentDataSource")),
                            Child = BosIseNull(el.GetAttribute("ChildDataSource")),
                        };
                    }

                var bandNodes = doc.SelectNodes("//DataBand");
                if (bandNodes != null)
                    foreach (XmlNode node in bandNodes)
                    {
                        if (!(node is XmlElement el)) continue;
                        string name = el.GetAttribute("Name");
                        if (string.IsNullOrEmpty(name)) continue;
                        string ds = el.GetAttribute("DataSource");
                        if (!string.IsNullOrEmpty(ds)) bilgi.bantKaynaklari[name] = ds;
                        string rel = el.GetAttribute("Relation");
                        if (!string.IsNullOrEmpty(rel)) bilgi.bantIliskileri[name] = rel;
                    }

                // Matches a bracketed identifier pair such as "[Fatura.Tutar]", giving table
                // "Fatura" and column "Tutar"; names with spaces or a third dotted part do not
                // match.
                var ifadeRegex = new Regex(@"\[([A-Za-z_][A-Za-z0-9_]*)\.([A-Za-z_][A-Za-z0-9_]*)\]");
                // Selects every Text attribute at any depth, whatever element carries it.
                var textNodes = doc.SelectNodes("//@Text");
                if (textNodes != null)
                    foreach (XmlNode attr in textNodes)
                        foreach (Match m in ifadeRegex.Matches(attr.Value ?? ""))
                        {
                            string tablo = m.Groups[1].Value, kolon = m.Groups[2].Value;
                            if (!bilgi.IfadeKolonlari.TryGetValue(tablo, out var set))
                                bilgi.IfadeKolonlari[tablo] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            set.Add(kolon);
                        }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Uyari] .frx ham XML okunamadi: {ex.Message}");
            }
            return bilgi;
        }

        static string BosIseNull(string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
