/*
 * Compile-time constants holding the version string and the organization label.
 */
namespace Edith
{
    public static class Info
    {
        public const string Version = "2.5.3";
        public const string Empresa = "Soporte técnico";
    }
}
