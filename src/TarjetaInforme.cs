namespace Edith
{
    /// <summary>
    /// Plain data holder; all five fields are strings and default to null.
    /// </summary>
    public class TarjetaInforme
    {
        public string T;
        public string C;
        public string N;
        public string P;
        public string D;
    }
}
