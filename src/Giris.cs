/*
 * Starts the program by passing a new SeffafKoopSektoru and the arguments to Baslat.Calistir,
 * returning its result as the exit code.
 */
using System;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SeffafKoop
{
    public static class Giris
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            return Baslat.Calistir(new SeffafKoopSektoru(), args);
        }
    }
}
