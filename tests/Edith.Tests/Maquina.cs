using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

// El sustituto de WMI y los catálogos de Escaner son de todo el proceso: las pruebas van de a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Edith.Tests
{
    /// <summary>Receptor de prueba: guarda las filas por pestaña, como la ventana.</summary>
    public class Receptor : IReceptor
    {
        public readonly Dictionary<string, List<Fila>> Datos = new Dictionary<string, List<Fila>>();
        public bool Cancelar;
        public string CancelarEn = "-";
        public readonly List<string> Estados = new List<string>();

        public void Agregar(Fila f)
        {
            if (!Datos.ContainsKey(f.Tab)) Datos[f.Tab] = new List<Fila>();
            Datos[f.Tab].Add(f);
        }

        public void Actualizar(string tab, string clave, string val, string nivel)
        {
            var f = Datos[tab].First(x => x.Clave == clave);
            f.Val = val;
            f.Nivel = nivel;
        }

        public void Estado(string texto) { Estados.Add(texto); Cancelar |= texto.StartsWith(CancelarEn); }
        public void Progreso(double valor) { }
        public bool Cancelado { get { return Cancelar; } }
    }

    /// <summary>Un equipo descrito para el sustituto de WMI, escaneado, con su informe.</summary>
    public class Maquina
    {
        public static readonly string[] Orden = { "cpu", "ram", "placa", "disco", "bat", "so", "office" };
        public readonly Escaner Esc = new Escaner();
        public readonly Receptor R = new Receptor();
        public Informe Inf;

        /// <summary>
        /// Apunta EDITH_WMI al archivo de Maquinas/ con los cambios: cada clase que aparece en
        /// los cambios reemplaza a la del archivo, y un encabezado sin propiedades la quita.
        /// </summary>
        public static void Describir(string archivo, string cambios = "")
        {
            var secciones = Secciones(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Maquinas", archivo + ".txt")));
            var nuevas = Secciones(cambios);
            var texto = secciones.Where(s => !nuevas.Any(n => n[0] == s[0])).Concat(nuevas.Where(n => n.Count > 1))
                                 .SelectMany(s => s);
            var ruta = Path.Combine(Path.GetTempPath(), "edith_wmi_" + System.Diagnostics.Process.GetCurrentProcess().Id + ".txt");
            File.WriteAllLines(ruta, texto);
            Environment.SetEnvironmentVariable("EDITH_WMI", ruta);
        }

        private static List<List<string>> Secciones(string texto)
        {
            var r = new List<List<string>>();
            foreach (var l in texto.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")))
            {
                if (Regex.IsMatch(l, @"^\[.+\]$")) r.Add(new List<string> { l.ToLowerInvariant() });
                else r.Last().Add(l);
            }
            return r;
        }

        public static Maquina Escanear(string archivo, string cambios = "")
        {
            Describir(archivo, cambios);
            var m = new Maquina();
            m.Esc.Escanear(m.R);
            m.Inf = new Informe(m.R.Datos, m.Esc, Orden, Orden.ToDictionary(x => x, x => new[] { x.ToUpperInvariant(), "" }));
            return m;
        }

        /// <summary>
        /// Crea la clave de HKLM (el registro propio de Mono) con sus valores; al desecharla borra
        /// la primera clave de la ruta que no existía, con todo lo de abajo.
        /// </summary>
        public static IDisposable Registro(string ruta, Action<RegistryKey> valores)
        {
            var partes = ruta.Split('\\');
            var creada = Enumerable.Range(1, partes.Length).Select(i => string.Join("\\", partes, 0, i))
                .FirstOrDefault(p => { using (var k = Registry.LocalMachine.OpenSubKey(p)) return k == null; });
            using (var k = Registry.LocalMachine.CreateSubKey(ruta)) valores(k);
            return new Borrar(() => { if (creada != null) Registry.LocalMachine.DeleteSubKeyTree(creada); });
        }

        private class Borrar : IDisposable
        {
            private readonly Action accion;
            public Borrar(Action accion) { this.accion = accion; }
            public void Dispose() { accion(); }
        }

        public Fila Fila(string tab, string prop)
        {
            List<Fila> l;
            return R.Datos.TryGetValue(tab, out l) ? l.FirstOrDefault(x => x.Prop == prop) : null;
        }

        public string Val(string tab, string prop) { var f = Fila(tab, prop); return f != null ? f.Val : null; }
        public string Nivel(string tab, string prop) { var f = Fila(tab, prop); return f != null ? f.Nivel : null; }
        public List<string> Recomendaciones() { return Inf.Recomendar(Inf.Evaluar()).Select(x => x.Titulo).ToList(); }
        public TarjetaInforme Tarjeta(string titulo) { return Inf.Tarjetas().First(x => x.Titulo == titulo); }
    }
}
