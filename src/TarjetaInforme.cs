/*
 * Plain data holder for one report card, with five public string fields.
 */
namespace Edith
{
    public class TarjetaInforme
    {
        public string Titulo;
        public string Chip;
        public string Nivel;
        public string Principal;
        public string Detalle;
    }
}
