namespace Edith
{
    public partial class Escaner
    {
        // ===================== Microsoft Office =====================

        private void EscanearOffice()
        {
        }
    }
}
