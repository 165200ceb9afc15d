namespace Edith
{
    /// <summary>
    /// Plain data holder; Prioridad is an int, so its default is zero.
    /// </summary>
    public class Recomendacion
    {
        public int Prioridad;
        public string Titulo;
        public string Detalle;
    }
}
