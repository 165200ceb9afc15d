/*
 * Data holders for the RAM engine: one object per memory module, and one summary with total size,
 * slot usage, soldered capacity and the upgrade verdict.
 */
using System.Collections.Generic;

namespace Edith
{
    // ----- datos del motor RAM -----
    public class InfoModulo
    {
        public string Parte;
        public string Marca, MarcaBios;
        public bool Soldado;
        public double Gb;
        public string Tipo;
        public long Mts;
    }

    public class InfoRam
    {
        public double TotalGB;
        public int Usadas, Ranuras, Libres;
        public List<double> Caps = new List<double>();
        public int NSold;
        public double GBSold;
        public string Tipo, Formato;
        public double MaxGB;
        /// <summary>
        /// Starts as "verificar" unless something assigns a different verdict.
        /// </summary>
        public string Ampliacion = "verificar";
    }
}
