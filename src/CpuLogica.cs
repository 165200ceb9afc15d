/*
 * Plain data holders for CPU catalog lookups, corrected generation data and analysis results.
 * VigenciaCpu maps its Nivel string onto the ok/warn/bad color scale.
 */
namespace Edith
{
    // ----- datos del catalogo y resultados de la logica CPU -----
    public class GenCpu
    {
        public string Texto;
        public int Anio;
        /// <summary>
        /// Nullable, so a generation can leave Windows 11 support undetermined instead of forcing
        /// yes or no.
        /// </summary>
        public bool? W11;
    }

    public class InfoCpu
    {
        public string Nombre, Generacion;
        public int Nucleos, Hilos, Anio;
        public bool Entrada;
        public double BaseMhz, L3Mb;
        public bool Portatil;
        public VigenciaCpu Vigencia;
        public int AnioExacto;
    }

    public class CpuCatalogo
    {
        public string Base, Modelo, Chip, Generacion;
        public int Anio;
    }

    public class CpuCorregido
    {
        public string Generacion, Nivel;
        public int Anio;
    }

    // vigencia de la CPU
    public class VigenciaCpu
    {
        public string Nivel;
        public string Texto;
        public string Accion;
        public string Detalle;

        // actual = ok, intermedio = warn, cualquier otro = bad
        public string NivelColor
        {
            // Any other Nivel, including null or an unexpected spelling, yields "bad".
            get { return Nivel == "actual" ? "ok" : Nivel == "intermedio" ? "warn" : "bad"; }
        }
    }
}
