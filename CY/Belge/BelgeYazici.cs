using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace CY.Belge;

/// <summary>Paragraph alignment; Iki is justified.</summary>
public enum Hiza { Sol, Orta, Sag, Iki }

/// <summary>A signature block: its title, the signer's name and the caption under the line.</summary>
public sealed record Imza(string Baslik, string? Ad = null, string? Alt = null);

/// <summary>
/// A printed A4 document built top to bottom and rendered to PDF with MigraDocCore.
/// All text is markup (BelgeBicim): "**bold**", "\n" line breaks, escaped user text.
/// Kutu and IkiSutun hand their content a writer that fills the box or the column.
/// </summary>
public sealed class BelgeYazici
{
    private static readonly Color Koyu = new(0x1F, 0x29, 0x37);
    private static readonly Color Solgun = new(0x6B, 0x72, 0x80);
    private static readonly Color Cizgi = new(0xC8, 0xCD, 0xD3);
    private static readonly Color Zemin = new(0xF1, 0xF3, 0xF5);

    private readonly Document belge;
    private readonly DocumentElements hedef;
    // Usable width in points.
    private readonly double genislik;
    // The last Bolum heading, which a table right after it takes in.
    private (Paragraph Paragraf, string Baslik)? sonBolum;

    /// <summary>A new document with its header: the firm on the left, title, subtitle and details on the right.</summary>
    public BelgeYazici(string firma, IReadOnlyList<string> firmaSatirlari, string baslik, string? altBaslik, IReadOnlyList<string> bilgiler)
    {
        belge = new Document();
        belge.Info.Title = BelgeBicim.Duz(baslik);
        belge.Info.Author = BelgeBicim.Duz(firma);
        var normal = belge.Styles[StyleNames.Normal];
        normal.Font.Name = YaziTipi.Aile;
        normal.Font.Size = 9;
        normal.Font.Color = Koyu;

        var bolum = belge.AddSection();
        var sayfa = bolum.PageSetup = belge.DefaultPageSetup.Clone();
        sayfa.PageFormat = PageFormat.A4;
        sayfa.TopMargin = Unit.FromCentimeter(1.5);
        sayfa.BottomMargin = Unit.FromCentimeter(2);
        sayfa.LeftMargin = sayfa.RightMargin = Unit.FromCentimeter(1.8);
        sayfa.FooterDistance = Unit.FromCentimeter(0.9);
        hedef = bolum.Elements;
        genislik = Unit.FromCentimeter(21 - 3.6).Point;

        // Footer on every page: firm · title, page n / m.
        var alt = bolum.Footers.Primary.AddParagraph();
        alt.Format.Font.Size = 7;
        alt.Format.Font.Color = Solgun;
        alt.Format.AddTabStop(Unit.FromPoint(genislik), TabAlignment.Right);
        BelgeBicim.Yaz(alt, firma.Length > 0 ? firma + " · " + baslik : baslik);
        alt.AddTab();
        alt.AddText("Sayfa ");
        alt.AddPageField();
        alt.AddText(" / ");
        alt.AddNumPagesField();

        var t = YeniTablo(0, genislik * 0.58, genislik * 0.42);
        var satir = t.AddRow();
        satir.BottomPadding = 6;
        satir.Borders.Bottom.Width = 1;
        satir.Borders.Bottom.Color = Koyu;
        if (firma.Length > 0) Yaz(satir.Cells[0], firma, 12, kalin: true);
        foreach (var s in firmaSatirlari) Yaz(satir.Cells[0], s, 8, Solgun);
        satir.Cells[1].Format.Alignment = ParagraphAlignment.Right;
        Yaz(satir.Cells[1], baslik, 13, kalin: true);
        if (!string.IsNullOrEmpty(altBaslik)) Yaz(satir.Cells[1], altBaslik, 9);
        foreach (var s in bilgiler) Yaz(satir.Cells[1], s, 8, Solgun);
        Ara(12);
    }

    private BelgeYazici(Document belge, DocumentElements hedef, double genislik)
    {
        this.belge = belge;
        this.hedef = hedef;
        this.genislik = genislik;
    }

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol)
    {
        var p = hedef.AddParagraph();
        p.Format.Font.Size = 9.5;
        p.Format.SpaceAfter = 6;
        p.Format.Alignment = hiza switch
        {
            Hiza.Orta => ParagraphAlignment.Center,
            Hiza.Sag => ParagraphAlignment.Right,
            Hiza.Iki => ParagraphAlignment.Justify,
            _ => ParagraphAlignment.Left,
        };
        BelgeBicim.Yaz(p, metin);
    }

    /// <summary>A section heading with a rule, kept with what follows.</summary>
    public void Bolum(string baslik)
    {
        var p = hedef.AddParagraph();
        BolumBicimi(p, baslik);
        sonBolum = (p, baslik);
    }

    /// <summary>A framed box with a shaded title; the content is written inside it.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        const double ic = 5;
        var t = YeniTablo(ic, genislik);
        t.Borders.Width = 0.5;
        t.Borders.Color = Cizgi;
        var ust = t.AddRow();
        ust.Shading.Color = Zemin;
        ust.TopPadding = ust.BottomPadding = 3;
        ust.KeepWith = 1;
        Yaz(ust.Cells[0], baslik, 9, kalin: true);
        var govde = t.AddRow();
        govde.TopPadding = 4;
        icerik(new BelgeYazici(belge, govde.Cells[0].Elements, genislik - 2 * ic));
        Ara(8);
    }

    /// <summary>Label / value rows; labels muted in a column as wide as the longest label needs.</summary>
    public void TanimTablosu(params IReadOnlyList<(string Ad, string Deger)> ciftler)
    {
        var sol = Math.Clamp(ciftler.Select(c => Genislik(c.Ad, 8.5)).DefaultIfEmpty(0).Max() + 8, 50, genislik * 0.45);
        var t = YeniTablo(0, sol, genislik - sol);
        t.Columns[0].RightPadding = 6;
        foreach (var (ad, deger) in ciftler)
        {
            var r = t.AddRow();
            r.TopPadding = r.BottomPadding = 1.5;
            Yaz(r.Cells[0], ad, 8.5, Solgun);
            Yaz(r.Cells[1], deger, 9);
        }
        Ara(4);
    }

    /// <summary>
    /// A ruled table with a header row repeated on each page; column widths follow the content.
    /// Columns listed in sağaYaslı are right-aligned.
    /// </summary>
    public void Tablo(IReadOnlyList<string> basliklar, IReadOnlyList<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int>? sağaYaslı = null)
    {
        var n = basliklar.Count;
        if (n == 0) return;
        var boyut = n > 6 ? 7.5 : 8.5;
        const double ic = 4, ek = 2 * ic + 2;
        var sag = (sağaYaslı ?? []).Where(i => i >= 0 && i < n).ToHashSet();
        // Auto layout: a column needs its longest word (a right-aligned cell: its whole line) and
        // would like its longest line; the room between the two is shared out.
        var gereken = new double[n];
        var istenen = new double[n];
        for (var i = 0; i < n; i++)
        {
            gereken[i] = Kelime(basliklar[i], boyut, true);
            istenen[i] = gereken[i];
            foreach (var s in satirlar.Where(s => i < s.Count))
            {
                gereken[i] = Math.Max(gereken[i], sag.Contains(i) ? Genislik(s[i], boyut) : Kelime(s[i], boyut, false));
                istenen[i] = Math.Max(istenen[i], Math.Min(Genislik(s[i], boyut), genislik * 0.4));
            }
            istenen[i] = Math.Max(istenen[i], gereken[i]);
        }
        double toplamGereken = gereken.Sum() + n * ek, toplamIstenen = istenen.Sum() + n * ek;
        var sutunlar = toplamIstenen <= genislik ? istenen.Select(e => (e + ek) * genislik / toplamIstenen)
            : toplamGereken >= genislik ? gereken.Select(a => (a + ek) * genislik / toplamGereken)
            : gereken.Select((a, i) => a + ek + (istenen[i] - a) * (genislik - toplamGereken) / (toplamIstenen - toplamGereken));
        var t = YeniTablo(ic, sutunlar.ToArray());
        foreach (var i in sag) t.Columns[i].Format.Alignment = ParagraphAlignment.Right;
        // A section heading just before the table becomes its first row, so it never stays
        // alone at a page end (KeepWithNext does not hold a paragraph to a table).
        if (sonBolum is { } bolum && hedef.Count > 0 && ReferenceEquals(hedef.LastObject, bolum.Paragraf))
        {
            hedef.RemoveObjectAt(hedef.Count - 1);
            var r = t.AddRow();
            r.HeadingFormat = true;
            r.Cells[0].MergeRight = n - 1;
            var p = r.Cells[0].AddParagraph();
            BolumBicimi(p, bolum.Baslik);
            p.Format.LeftIndent = p.Format.RightIndent = -ic;
        }

        var ust = t.AddRow();
        ust.HeadingFormat = true;
        ust.Shading.Color = Zemin;
        ust.TopPadding = ust.BottomPadding = 2.5;
        ust.Borders.Bottom.Width = 0.75;
        ust.Borders.Bottom.Color = Koyu;
        for (var i = 0; i < n; i++) Yaz(ust.Cells[i], basliklar[i], boyut, kalin: true);
        foreach (var s in satirlar)
        {
            var r = t.AddRow();
            r.TopPadding = r.BottomPadding = 2;
            r.Borders.Bottom.Width = 0.5;
            r.Borders.Bottom.Color = Cizgi;
            for (var i = 0; i < n && i < s.Count; i++) Yaz(r.Cells[i], s[i], boyut);
        }
        Ara(8);
    }

    /// <summary>Totals block on the right; the last row is emphasised.</summary>
    public void Toplamlar(params IReadOnlyList<(string Ad, string Deger)> satirlar)
    {
        if (satirlar.Count == 0) return;
        // Each column as wide as its widest text, the block at least half the width.
        var adGenisligi = satirlar.Max(s => Genislik(s.Ad, 10)) + 10;
        var degerGenisligi = satirlar.Max(s => Genislik("**" + s.Deger, 10)) + 10;
        var blok = Math.Clamp(adGenisligi + degerGenisligi, genislik * 0.5, genislik);
        var t = YeniTablo(4, blok * adGenisligi / (adGenisligi + degerGenisligi), blok * degerGenisligi / (adGenisligi + degerGenisligi));
        t.Rows.LeftIndent = Unit.FromPoint(genislik - blok);
        t.Columns[1].Format.Alignment = ParagraphAlignment.Right;
        for (var i = 0; i < satirlar.Count; i++)
        {
            var son = i == satirlar.Count - 1;
            var r = t.AddRow();
            r.TopPadding = r.BottomPadding = 2;
            if (i == 0) r.Borders.Top.Width = 0.5;
            if (son)
            {
                r.Borders.Top.Width = 0.75;
                r.Borders.Top.Color = Koyu;
            }
            Yaz(r.Cells[0], satirlar[i].Ad, son ? 10 : 9, son ? null : Solgun, son);
            Yaz(r.Cells[1], satirlar[i].Deger, son ? 10 : 9, kalin: true);
        }
        Ara(8);
    }

    /// <summary>A small muted note.</summary>
    public void Not(string metin)
    {
        var p = hedef.AddParagraph();
        p.Format.Font.Size = 8;
        p.Format.Font.Color = Solgun;
        p.Format.SpaceAfter = 4;
        BelgeBicim.Yaz(p, metin);
    }

    /// <summary>Signature blocks side by side: title, name, space to sign, the line and its caption.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        if (imzalar.Length == 0) return;
        const double ara = 16;
        var w = (genislik - ara * (imzalar.Length - 1)) / imzalar.Length;
        var t = YeniTablo(0, Enumerable.Range(0, imzalar.Length * 2 - 1).Select(i => i % 2 == 0 ? w : ara).ToArray());
        var r = t.AddRow();
        r.TopPadding = 10;
        for (var i = 0; i < imzalar.Length; i++)
        {
            var h = r.Cells[i * 2];
            Yaz(h, imzalar[i].Baslik, 8.5, kalin: true);
            Yaz(h, imzalar[i].Ad ?? "", 9);
            var cizgi = h.AddParagraph();
            cizgi.Format.SpaceBefore = 30;
            cizgi.Format.Borders.Top.Width = 0.5;
            cizgi.Format.Borders.Top.Color = Koyu;
            cizgi.Format.Font.Size = 7.5;
            cizgi.Format.Font.Color = Solgun;
            BelgeBicim.Yaz(cizgi, imzalar[i].Alt is { Length: > 0 } a ? a : "\u00A0");
        }
        Ara(8);
    }

    /// <summary>Two columns side by side, each written by its own action.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        const double ara = 12;
        var w = (genislik - ara) / 2;
        var t = YeniTablo(0, w, ara, w);
        var r = t.AddRow();
        sol(new BelgeYazici(belge, r.Cells[0].Elements, w));
        sag(new BelgeYazici(belge, r.Cells[2].Elements, w));
    }

    /// <summary>Empty vertical space.</summary>
    public void Bosluk() => Ara(14);

    /// <summary>The whole document as PDF bytes; may be called again after more content.</summary>
    public byte[] Pdf()
    {
        YaziTipi.Kur();
        // Rendering binds a document to its renderer: each rendering gets a copy.
        var cizici = new PdfDocumentRenderer(true) { Document = belge.Clone() };
        cizici.RenderDocument();
        using var akis = new MemoryStream();
        cizici.PdfDocument.Save(akis, false);
        return akis.ToArray();
    }

    /// <summary>
    /// A borderless table with the given column widths (points), its edges on the writer's
    /// edges; ic is each column's cell padding left and right.
    /// </summary>
    private Table YeniTablo(double ic, params double[] sutunlar)
    {
        var t = hedef.AddTable();
        t.Rows.LeftIndent = 0;
        foreach (var s in sutunlar)
        {
            var sutun = t.AddColumn(Unit.FromPoint(s));
            sutun.LeftPadding = sutun.RightPadding = Unit.FromPoint(ic);
        }
        return t;
    }

    private static void BolumBicimi(Paragraph p, string baslik)
    {
        p.Format.Font.Size = 10.5;
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = 6;
        p.Format.SpaceAfter = 5;
        p.Format.KeepWithNext = true;
        p.Format.Borders.Bottom.Width = 0.75;
        p.Format.Borders.Bottom.Color = Koyu;
        p.Format.Borders.DistanceFromBottom = 2;
        BelgeBicim.Yaz(p, baslik);
    }

    private static void Yaz(Cell hucre, string metin, double boyut, Color? renk = null, bool kalin = false)
    {
        var p = hucre.AddParagraph();
        p.Format.Font.Size = boyut;
        if (renk is { } r) p.Format.Font.Color = r;
        if (kalin) p.Format.Font.Bold = true;
        BelgeBicim.Yaz(p, metin);
    }

    /// <summary>Vertical space of the given height in points.</summary>
    private void Ara(double nokta)
    {
        var p = hedef.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Unit.FromPoint(nokta);
        p.Format.SpaceBefore = p.Format.SpaceAfter = 0;
    }

    // Average glyph widths of the document fonts, as a share of the font size.
    private const double Harf = 0.6, KalinHarf = 0.68;

    /// <summary>Estimated width in points of the text's longest line.</summary>
    private static double Genislik(string metin, double boyut) =>
        BelgeBicim.Duz(metin).Split('\n').Max(s => s.Length) * boyut * (metin.Contains("**") ? KalinHarf : Harf);

    /// <summary>Estimated width in points of the text's longest word.</summary>
    private static double Kelime(string metin, double boyut, bool kalin) =>
        BelgeBicim.Duz(metin).Split(' ', '\n').Max(s => s.Length) * boyut * (kalin || metin.Contains("**") ? KalinHarf : Harf);
}
