namespace Edith
{
    /// <summary>
    /// Plain data holder; every field is a string and may be null.
    /// </summary>
    public class Evaluacion
    {
        public string N;
        public string T;
        public string V;
        public string D;
    }
}
