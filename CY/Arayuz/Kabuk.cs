using System.IO;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The WPF program: opens the database, sets up the application and its theme, then first run or
/// login, then the main window. No WPF type in a signature or field: Baslat loads this class without WPF.
/// </summary>
public static class Kabuk
{
    public static int Calistir(ArayuzSektoru sektor, string veriYolu)
    {
        using var app = Uygulama.Ac(sektor, veriYolu);
        // Windows come and go (login, logout): the program ends only when told.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources.MergedDictionaries.Add(Tema.Kaynaklar(sektor.Marka.Renk));
        Gezgin.Uygulama = app;
        DisaAktar.Klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), sektor.Marka.AsciiAd);
        Ileti.Bildir = app.Bildir;
        // A rule broken in a click handler is a notice, not a crash.
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            if (e.Exception is not Hata h) return;
            app.Bildir("hata", h.Message);
            e.Handled = true;
        };
        bool ilkKurulum = app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici`") == 0;
        wpf.Startup += (_, _) => AnaPencere.Oturum(sektor, app, ilkKurulum);
        return wpf.Run();
    }
}
