using System.IO;
using System.Runtime.InteropServices;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Program girişi. Komut satırına göre dağıtır; WPF işi başka sınıflardadır.</summary>
public static class Baslat
{
    /// <summary>--veri &lt;dosya&gt;, --test, --ekran-testi &lt;klasör&gt;.</summary>
    public sealed record Secenekler(string? Veri, bool Test, string? EkranTesti);

    public static Secenekler Ayristir(string[] args)
    {
        string? veri = null, ekran = null;
        bool test = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--veri" when i + 1 < args.Length: veri = args[++i]; break;
                case "--ekran-testi" when i + 1 < args.Length: ekran = args[++i]; break;
                case "--test": test = true; break;
                default: throw new ArgumentException("Bilinmeyen seçenek: " + args[i] + ". Kullanım: [--veri <dosya>] [--test] [--ekran-testi <klasör>]");
            }
        }
        return new Secenekler(veri, test, ekran);
    }

    /// <summary>The default database: %LOCALAPPDATA%/&lt;AsciiAd&gt;/&lt;AsciiAd&gt;.db.</summary>
    public static string VarsayilanVeri(Marka marka) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), marka.AsciiAd, marka.AsciiAd + ".db");

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        Secenekler s;
        try
        {
            s = Ayristir(args);
        }
        catch (ArgumentException e)
        {
            Konsol();
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        if (s.Test)
        {
            Konsol();
            return TestKosucu.Kos(sektor, Console.Out);
        }
        if (s.EkranTesti is not null)
        {
            Konsol();
            return EkranTesti.Calistir(sektor, s.EkranTesti);
        }
        var yol = s.Veri ?? VarsayilanVeri(sektor.Marka);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        return Kabuk.Calistir(sektor, yol);
    }

    /// <summary>A WinExe has no console of its own: the headless runs write to the one they were started from.</summary>
    private static void Konsol()
    {
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int surec);
}
