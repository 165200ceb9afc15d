using System.Windows;

namespace Edith
{
    /// <summary>Ventana principal.</summary>
    public class Principal
    {
        public Window Win;
    }
}
