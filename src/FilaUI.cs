using System.Windows.Controls;

namespace Edith
{
    /// <summary>Fila de la vista con su texto y su punto.</summary>
    internal class FilaUI
    {
        /// <summary>
        /// Links a Fila to the text and dot that display it.
        /// </summary>
        public Fila Obj;
        public TextBlock Texto;
        public System.Windows.Shapes.Ellipse Punto;
    }
}
