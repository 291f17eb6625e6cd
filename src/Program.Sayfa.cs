/*
 * Sets every report page to A4 (210 by 297 mm) with one margin on all four sides, then sizes each
 * data band to one cell of a label grid: the columns share the width inside the margins and the
 * rows share the height.
 */
using FastReport;
using System;
using System.Collections.Generic;

namespace SolroRio
{
    partial class Program
    {
        /// <summary>
        /// Etiket şablonunu A4 kağıda ızgara olarak dizer. "sutun=3;satir=8;kenar=5" gibi
        /// anahtar=deger çiftleri alır (anahtarlarda büyük/küçük harf fark etmez); okunamayan
        /// değer varsayılanı alır. Kenar boşluğu mm cinsindendir.
        /// </summary>
        static void A4IzgaraUygula(Report report, string sayfaArg)
        {
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string parca in sayfaArg.Split(';'))
            {
                // The split stops at the first '=', so "a=b=c" keeps "b=c" as the value; a part
                // with no '=' is passed over.
                string[] kv = parca.Split(new[] { '=' }, 2);
                if (kv.Length == 2) p[kv[0].Trim()] = kv[1].Trim();
            }
            int sutun = (int)SayfaDegeri(p, "sutun", 3);
            int satir = (int)SayfaDegeri(p, "satir", 8);
            float kenar = SayfaDegeri(p, "kenar", 5);

            foreach (ReportPage sayfa in report.Pages)
            {
                sayfa.PaperWidth = 210;
                sayfa.PaperHeight = 297;
                sayfa.LeftMargin = sayfa.TopMargin = sayfa.RightMargin = sayfa.BottomMargin = kenar;
            }
            foreach (var o in report.AllObjects)
            {
                if (!(o is DataBand band)) continue;
                band.Columns.Count = sutun;
                // With sutun 3, satir 8 and kenar 5, the width is (210 - 10) / 3 = 66.67 mm, about
                // 252 units, and the height below is 287 / 8 = 35.875 mm, about 135.6 units.
                band.Columns.Width = (210 - 2 * kenar) / sutun * Units.Millimeters;
                band.Height = (297 - 2 * kenar) / satir * Units.Millimeters;
            }
        }
    }
}
