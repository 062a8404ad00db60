using System.Text;
using MigraDocCore.DocumentObjectModel;

namespace CY.Belge;

/// <summary>
/// Document text markup: "**" toggles bold, "\n" breaks the line, a backslash before '*' or '\'
/// prints that character as written.
/// </summary>
public static class BelgeBicim
{
    /// <summary>User text made safe for markup: it prints exactly as written.</summary>
    public static string Kacis(string? metin) => (metin ?? "").Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>Adds marked-up text to the paragraph.</summary>
    internal static void Yaz(Paragraph p, string metin)
    {
        var parca = new StringBuilder();
        var kalin = false;
        void Bosalt()
        {
            if (parca.Length == 0) return;
            if (kalin) p.AddFormattedText(parca.ToString(), TextFormat.Bold);
            else p.AddText(parca.ToString());
            parca.Clear();
        }
        for (var i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            var sonraki = i + 1 < metin.Length ? metin[i + 1] : '\0';
            if (c == '\\' && sonraki is '\\' or '*')
            {
                parca.Append(sonraki);
                i++;
            }
            else if (c == '*' && sonraki == '*')
            {
                Bosalt();
                kalin = !kalin;
                i++;
            }
            else if (c == '\n')
            {
                Bosalt();
                p.AddLineBreak();
            }
            else if (c != '\r')
            {
                parca.Append(c);
            }
        }
        Bosalt();
    }

    /// <summary>The text as printed, for measuring column widths.</summary>
    internal static string Duz(string metin) => metin.Replace("\\*", "*").Replace("\\\\", "\\").Replace("**", "");
}
