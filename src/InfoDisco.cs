/*
 * Plain data record describing one disk, with public fields and no logic or validation.
 */
namespace Edith
{
    public class InfoDisco
    {
        public string Modelo;
        /// <summary>
        /// A double, so fractional values fit.
        /// </summary>
        public double GB;
        public string Cap;
        public string Enlace;
        public string EnlaceDisco;
        public bool Externo;
        public string Nivel;
        public string Tipo;
        public string Bus;
        public string Marca;
        public int Numero;
    }
}
