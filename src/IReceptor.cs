/*
 * Output sink: new rows, keyed value updates with a level, status text, progress, and a read-only
 * cancellation flag.
 */
namespace Edith
{
    public interface IReceptor
    {
        void Agregar(Fila f);
        void Actualizar(string tab, string clave, string val, string nivel);
        void Estado(string texto);
        void Progreso(double valor);
        bool Cancelado { get; }
    }
}
