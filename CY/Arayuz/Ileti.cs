using System.Diagnostics;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Opens files and links with the system; a failure is reported, never thrown.</summary>
public static class Ileti
{
    /// <summary>Where failures are reported as (tur, mesaj); the shell wires the running program's Bildir.</summary>
    public static Action<string, string>? Bildir { get; set; }

    /// <summary>Opens a target and tells whether it did; null means the system opener. Tests replace it.</summary>
    public static Func<string, bool>? Acici { get; set; }

    /// <summary>Opens a file or URL (e.g. a wa.me link) with the system.</summary>
    public static void Baglanti(string hedef)
    {
        try
        {
            if (!(Acici ?? SistemdeAc)(hedef)) Bildir?.Invoke("hata", "Açılamadı: " + Tr.Kisalt(hedef, 120));
        }
        catch (Exception e)
        {
            Bildir?.Invoke("hata", "Açılamadı: " + Tr.Kisalt(hedef, 120) + " (" + e.Message + ")");
        }
    }

    private static bool SistemdeAc(string hedef)
    {
        // With shell execute no process may come back (an open viewer took it): that is success.
        using var surec = Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true });
        return true;
    }
}
