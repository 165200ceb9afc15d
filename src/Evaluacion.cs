/*
 * Holds one evaluation result as four public string fields, none initialized.
 */
namespace Edith
{
    public class Evaluacion
    {
        public string Nivel;
        public string Titulo;
        public string Valor;
        public string Detalle;
    }
}
