using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object trava = new object();

        // Acrescenta a linha, com data e hora, ao integrador.log ao lado do programa
        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.log"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
            }
        }
    }
}
