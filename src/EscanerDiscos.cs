namespace Edith
{
    public partial class Escaner
    {
        // ===================== Placa madre =====================

        private void EscanearPlaca()
        {
        }

        // ===================== Almacenamiento =====================

        private void EscanearDiscos()
        {
        }

        /// <summary>Número del disco que contiene C:, o -1 si no se sabe.</summary>
        public static int DiscoSistema()
        {
            return -1;
        }

        /// <summary>Porcentaje libre de C:, o -1 si no se sabe.</summary>
        public static int LibreC()
        {
            return -1;
        }
    }
}
