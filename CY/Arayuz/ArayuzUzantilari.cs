using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class ArayuzUzantilari
{
    /// <summary>Registers a printed document; the schema says which table's records it prints.</summary>
    public static void BelgeYaz(this Davranis d, string ad, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belgeler[ad] = yaz;
}
