// Sustituto de System.Management, el acceso a WMI de Windows. Mono trae ese ensamblado sin
// implementar, así que fuera de Windows se compila este en su lugar. Responde desde la
// descripción en texto de un equipo, indicada por la variable de entorno EDITH_WMI:
//
//   # comentario
//   [root\cimv2 Win32_PhysicalMemory]     <- cada encabezado abre una instancia de esa clase
//   Capacity = 8589934592
//   PartNumber = M471A1K43CB1-CTD
//   ChassisTypes = {10, 9}                <- arreglo
//   InstallDate = 20240115000000.000000+000   <- fecha CIM
//   PartialProductKey =                   <- valor nulo
//
// Los valores son texto; una propiedad que la clase no tiene lanza una excepción, como en WMI.
// Sin archivo, toda consulta devuelve cero instancias. Solo entiende "SELECT * FROM clase" con
// un WHERE de condiciones unidas por AND: Prop = 'texto', Prop = número, Prop IS [NOT] NULL.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string nombre]
        {
            get
            {
                object v;
                if (!Props.TryGetValue(nombre, out v)) throw new ArgumentException("Propiedad no encontrada: " + nombre);
                return v;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> objetos;

        internal ManagementObjectCollection(List<ManagementBaseObject> objetos) { this.objetos = objetos; }

        public IEnumerator GetEnumerator() { return objetos.GetEnumerator(); }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string ambito, consulta;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            ambito = scope;
            consulta = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(consulta, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Consulta no admitida: " + consulta);
            var condiciones = m.Groups[2].Success ? Regex.Split(m.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];
            var r = Leer().Where(x => string.Equals(x.Key, ambito + " " + m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                          .Select(x => x.Value)
                          .Where(o => condiciones.All(c => Cumple(o, c)))
                          .ToList();
            return new ManagementObjectCollection(r);
        }

        private static bool Cumple(ManagementBaseObject o, string condicion)
        {
            var m = Regex.Match(condicion.Trim(), @"^(\w+)\s*(?:=\s*(?:'([^']*)'|""([^""]*)""|(-?\d+))|IS\s+(NOT\s+)?NULL)$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Condición no admitida: " + condicion);
            var v = o[m.Groups[1].Value];
            if (!m.Groups[2].Success && !m.Groups[3].Success && !m.Groups[4].Success)
                return (v != null) == m.Groups[5].Success;
            var esperado = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            return v != null && string.Equals(v.ToString(), esperado, StringComparison.OrdinalIgnoreCase);
        }

        // instancias del archivo, cada una con su clave "espacio clase"
        private static List<KeyValuePair<string, ManagementBaseObject>> Leer()
        {
            var r = new List<KeyValuePair<string, ManagementBaseObject>>();
            var ruta = Environment.GetEnvironmentVariable("EDITH_WMI");
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return r;
            ManagementBaseObject actual = null;
            foreach (var linea in File.ReadAllLines(ruta))
            {
                var t = linea.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                var cab = Regex.Match(t, @"^\[(\S+)\s+(\w+)\]$");
                if (cab.Success)
                {
                    actual = new ManagementBaseObject();
                    r.Add(new KeyValuePair<string, ManagementBaseObject>(cab.Groups[1].Value + " " + cab.Groups[2].Value, actual));
                    continue;
                }
                int i = t.IndexOf('=');
                if (actual == null || i < 1) throw new FormatException("Línea no válida en " + ruta + ": " + linea);
                var valor = t.Substring(i + 1).Trim();
                actual.Props[t.Substring(0, i).Trim()] =
                    valor.Length == 0 ? null :
                    valor.StartsWith("{") && valor.EndsWith("}") ? (object)valor.Trim('{', '}').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray() :
                    valor;
            }
            return r;
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        // fecha CIM: yyyymmddHHMMSS.mmmmmmsUUU, con UUU los minutos de diferencia con UTC
        public static DateTime ToDateTime(string dmtfDate)
        {
            var m = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtfDate");
            var fecha = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).AddTicks(long.Parse(m.Groups[2].Value) * 10);
            var desfase = TimeSpan.FromMinutes(int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1));
            return new DateTimeOffset(fecha, desfase).LocalDateTime;
        }
    }
}
