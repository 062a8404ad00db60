/*
 * Entry point that passes a new DamgaVaktiSektoru and the arguments to Calistir, returning its
 * result as the exit code.
 */
using System;
using CY.Veri;

namespace DamgaVakti
{
    public static class Giris
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return CY.Arayuz.Baslat.Calistir(
                new DamgaVaktiSektoru(),
                args);
        }
    }
}
