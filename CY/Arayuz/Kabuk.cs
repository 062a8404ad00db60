using CY.Veri;
namespace CY.Arayuz;
public static class Kabuk { public static int Calistir(ArayuzSektoru sektor, string veriYolu) => throw new NotImplementedException(); }
public static class EkranTesti { public static int Calistir(ArayuzSektoru sektor, string klasor) => throw new NotImplementedException(); }
