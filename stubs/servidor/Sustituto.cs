// Sustituto del servidor del programa, para las pruebas y para usar el programa sin conexión.
// Atiende chips.php, memoria.php y reportar.php como los llama src/Servidor.cs, solo en 127.0.0.1.
// El catálogo y las claves salen de datos.json; lo recibido (inventarios y correcciones) se guarda
// en estado.json, al lado de datos.json, y sigue ahí al volver a arrancar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServidorEdith
{
    /// <summary>Servidor HTTP local con los datos de un archivo JSON.</summary>
    public class Sustituto : IDisposable
    {
        // Listas de chips.php y las claves de cada objeto, en el orden exacto que leen los patrones de CargarChips.
        private static readonly string[][] Listas =
        {
            new[] { "chips", "p,m" }, new[] { "discos", "d,m" }, new[] { "cpus", "c,g,n,a" }, new[] { "reglas_memoria", "mr,m" },
            new[] { "tipos_memoria", "tr,t" }, new[] { "codigos_bios", "bc,m" }, new[] { "reglas_disco", "dr,m" }
        };
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        private readonly HttpListener escucha = new HttpListener();
        private readonly Dictionary<string, object> datos, estado;
        private readonly string rutaEstado;

        /// <summary>Uso: ServidorEdith puerto [datos.json]</summary>
        public static void Main(string[] args)
        {
            int puerto;
            if (args.Length < 1 || !int.TryParse(args[0], out puerto))
            {
                Console.Error.WriteLine("Uso: ServidorEdith <puerto> [datos.json]");
                Environment.Exit(1);
                return;
            }
            using (new Sustituto(puerto, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.json")))
            {
                Console.WriteLine("Escuchando en http://127.0.0.1:" + puerto + "/ (Ctrl+C para terminar)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public Sustituto(int puerto, string rutaDatos)
        {
            datos = Leer(rutaDatos);
            rutaEstado = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(rutaDatos)), "estado.json");
            estado = File.Exists(rutaEstado) ? Leer(rutaEstado) : new Dictionary<string, object>();
            escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            escucha.Start();
            new Thread(Escuchar) { IsBackground = true }.Start();
        }

        public void Dispose() { escucha.Close(); }

        private static Dictionary<string, object> Leer(string ruta)
        {
            return (Dictionary<string, object>)Js.DeserializeObject(File.ReadAllText(ruta, Encoding.UTF8));
        }

        private void Escuchar()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = escucha.GetContext(); }
                catch { return; } // detenido
                int codigo = 200;
                string resp;
                try { resp = Atender(c.Request); }
                catch (Rechazo e) { codigo = e.Codigo; resp = "{\"error\":" + Js.Serialize(e.Message) + "}"; }
                catch (Exception e) { codigo = 500; resp = "{\"error\":" + Js.Serialize("Error del servidor: " + e.Message) + "}"; }
                try
                {
                    byte[] b = Encoding.UTF8.GetBytes(resp);
                    c.Response.StatusCode = codigo;
                    c.Response.ContentType = "application/json; charset=utf-8";
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
                catch { } // el cliente se fue
            }
        }

        private string Atender(HttpListenerRequest q)
        {
            if (q.Headers["X-Edith-Clave"] != Texto(datos, "clave_api")) throw new Rechazo(401, "Clave de la API no válida.");
            string ruta = q.Url.AbsolutePath, archivo = ruta.Substring(ruta.LastIndexOf('/') + 1);
            string metodo = archivo == "chips.php" ? "GET" : archivo == "memoria.php" || archivo == "reportar.php" ? "POST" : null;
            if (metodo == null) throw new Rechazo(404, "No existe " + archivo + ".");
            if (q.HttpMethod != metodo) throw new Rechazo(405, archivo + " se pide con " + metodo + ".");
            if (archivo == "chips.php") return Chips(q.QueryString["cpu"]);
            Dictionary<string, object> cuerpo = null;
            try { cuerpo = Js.DeserializeObject(new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd()) as Dictionary<string, object>; }
            catch { }
            if (cuerpo == null) throw new Rechazo(400, "El cuerpo no es un objeto JSON válido.");
            if (archivo == "reportar.php")
            {
                if (!Lista(datos, "claves_tecnico").Contains(Texto(cuerpo, "clave_tecnico"))) throw new Rechazo(403, "Clave de técnico no válida.");
                string clase = Texto(cuerpo, "clase");
                if (clase != "memoria" && clase != "disco") throw new Rechazo(400, "Clase no válida: debe ser memoria o disco.");
                if (Texto(cuerpo, "numero_parte").Trim().Length == 0 || Texto(cuerpo, "marca_propuesta").Trim().Length == 0)
                    throw new Rechazo(400, "Faltan el número de parte o la marca propuesta.");
                cuerpo.Remove("clave_tecnico");
            }
            string lista = archivo == "memoria.php" ? "inventarios" : "correcciones";
            estado[lista] = Lista(estado, lista).Concat(new object[] { cuerpo }).ToArray();
            File.WriteAllText(rutaEstado, Js.Serialize(estado));
            return "{\"ok\":true}";
        }

        /// <summary>
        /// El catálogo con las correcciones aceptadas (cada una reemplaza la entrada de su número
        /// de parte o modelo) y, si se conoce el procesador pedido, su ficha en "catalogo".
        /// </summary>
        private string Chips(string cpu)
        {
            var listas = Listas.ToDictionary(x => x[0], x => Lista(datos, x[0]));
            foreach (Dictionary<string, object> c in Lista(estado, "correcciones"))
            {
                bool memoria = Texto(c, "clase") == "memoria";
                string clave = memoria ? "p" : "d", parte = Texto(c, "numero_parte").Trim();
                var l = listas[memoria ? "chips" : "discos"];
                l.RemoveAll(x => string.Equals(Texto((Dictionary<string, object>)x, clave), parte, StringComparison.OrdinalIgnoreCase));
                l.Add(new Dictionary<string, object> { { clave, parte }, { "m", Texto(c, "marca_propuesta").Trim() } });
            }
            string limpio = Limpio(cpu);
            var cat = Lista(datos, "catalogo").Cast<Dictionary<string, object>>()
                .FirstOrDefault(x => limpio.Length > 0 && string.Equals(Limpio(Texto(x, "m")), limpio, StringComparison.OrdinalIgnoreCase));
            return "{" + string.Join(",", Listas.Select(x => "\"" + x[0] + "\":[" + string.Join(",", listas[x[0]].Select(o => Objeto(o, x[1]))) + "]")) +
                   ",\"catalogo\":" + (cat != null ? Objeto(cat, "b,m,c,g,a") : "null") + "}";
        }

        /// <summary>Objeto JSON compacto con las claves en el orden dado.</summary>
        private static string Objeto(object o, string claves)
        {
            var d = (Dictionary<string, object>)o;
            return "{" + string.Join(",", claves.Split(',').Select(k => "\"" + k + "\":" + Js.Serialize(d.ContainsKey(k) ? d[k] : ""))) + "}";
        }

        /// <summary>Modelo sin (R), (TM), "CPU" ni la frecuencia, como Escaner.ModeloCpuLimpio.</summary>
        private static string Limpio(string nombre)
        {
            const RegexOptions op = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            return Regex.Replace(Regex.Replace(nombre ?? "", @"\((R|TM)\)|\bCPU\b|@\s*[\d.,]+\s*GHz", " ", op), @"\s+", " ", op).Trim();
        }

        private static string Texto(Dictionary<string, object> d, string clave)
        {
            object v;
            return d.TryGetValue(clave, out v) && v != null ? v.ToString() : "";
        }

        private static List<object> Lista(Dictionary<string, object> d, string clave)
        {
            object v;
            return d.TryGetValue(clave, out v) && v is IList ? ((IList)v).Cast<object>().ToList() : new List<object>();
        }

        /// <summary>Pedido rechazado: se responde {"error": mensaje} con el código HTTP.</summary>
        private class Rechazo : Exception
        {
            public readonly int Codigo;
            public Rechazo(int codigo, string mensaje) : base(mensaje) { Codigo = codigo; }
        }
    }
}
