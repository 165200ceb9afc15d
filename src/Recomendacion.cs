namespace Edith
{
    /// <summary>
    /// Plain data holder; P is an int, so its default is zero.
    /// </summary>
    public class Recomendacion
    {
        public int P;
        public string T;
        public string D;
    }
}
