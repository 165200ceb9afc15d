namespace Edith
{
    public partial class Escaner
    {
        // ===================== Batería =====================

        private void EscanearBateria()
        {
        }

        // ===================== Sistema operativo =====================

        private void EscanearSistema()
        {
        }
    }
}
