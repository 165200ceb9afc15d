namespace Edith
{
    public partial class Escaner
    {
        // ===================== Memoria RAM =====================

        private void EscanearRam()
        {
        }
    }
}
