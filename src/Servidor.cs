/*
 * Talks to a remote HTTP API in three ways: CargarChips downloads reference data and fills static
 * lookup collections on Escaner, EnviarMemorias posts the scanned RAM, disk and CPU details, and
 * Reportar posts a correction report. All three go through Pedir, which sets the key header, user
 * agent and timeouts and turns HTTP or connection failures into InvalidOperationException with a
 * readable message. Responses are not parsed as general JSON: fixed regular expressions pick out
 * objects with an exact key order and no whitespace. Outgoing JSON is built by concatenation, with
 * Json escaping every text value. CargarChips swallows errors into ChipsCargados, EnviarMemorias
 * returns false, and Reportar lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Edith
{
    /// <summary>Comunicación con el servidor: chips, reportes y envío de inventario.</summary>
    public static class Servidor
    {
        /// <summary>
        /// Read on every access, so a change to the EDITH_SERVIDOR environment variable takes
        /// effect on the next request; when it is unset the built-in default is used.
        /// </summary>
        private static string Base { get { return Environment.GetEnvironmentVariable("EDITH_SERVIDOR") ?? "https://servidor.example/edith/api/"; } }
        private const string Clave = "CLAVE_API_AQUI";
        /// <summary>
        /// Used for both the response timeout and the read/write timeout, so a request can wait up
        /// to this many milliseconds at each stage.
        /// </summary>
        private const int EsperaMs = 6000;

        private static void PrepararTls()
        {
            // OR-ing keeps whichever protocols are already enabled and adds TLS 1.2; if setting it
            // fails, the request goes ahead with the current settings.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Returns the whole response body as UTF-8 text. A null json sends no body. Only the
        /// response phase is inside the try, so an HTTP error status becomes the server's "error"
        /// message, and a failure with no response becomes the connection message.
        /// </summary>
        private static string Pedir(string metodo, string archivo, string json)
        {
            PrepararTls();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Base + archivo);
            r.Method = metodo;
            r.Timeout = EsperaMs;
            r.ReadWriteTimeout = EsperaMs;
            r.UserAgent = "EDITH/" + Info.Version;
            r.Headers["X-Edith-Clave"] = Clave;
            if (json != null)
            {
                byte[] cuerpo = Encoding.UTF8.GetBytes(json);
                r.ContentType = "application/json; charset=utf-8";
                r.ContentLength = cuerpo.Length;
                using (Stream s = r.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
            }
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException e)
            {
                if (e.Response != null)
                using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    throw new InvalidOperationException(MensajeError(sr.ReadToEnd()));
                throw new InvalidOperationException("No se pudo conectar con servidor.example. Revise la conexión a internet.");
            }
        }

        /// <summary>Extrae el "error" de una respuesta JSON del servidor, des-escapado.</summary>
        private static string MensajeError(string cuerpo)
        {
            // Captures the raw escaped content of the "error" string value. For example,
            // {"error":"Clave \"x\""} captures Clave \"x\", which Desescapar turns into Clave "x".
            // A null body is matched as empty and gives the default message.
            Match m = Regex.Match(cuerpo ?? "", "\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Desescapar(m.Groups[1].Value) : "El servidor rechazó el reporte.";
        }

        private static string Desescapar(string s)
        {
            try { return Regex.Unescape(s); } catch { return s; }
        }

        /// <summary>Escapa un texto como literal de string JSON.</summary>
        private static string Json(string s)
        {
            // Null is written as the empty literal "". For example, the input a"b followed by a
            // newline becomes "a\"b\n". Characters at 0x20 and above, including non-ASCII ones,
            // are copied unchanged and left for Pedir's UTF-8 encoding.
            StringBuilder b = new StringBuilder("\"");
            string texto = s ?? "";
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                switch (c)
                {
                    case '"':  b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n");  break;
                    case '\r': b.Append("\\r");  break;
                    case '\t': b.Append("\\t");  break;
                    default:
                        if (c < 0x20) b.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Trae los chips conocidos, los procesadores corregidos y las reglas de
        /// memoria y disco. Si no se puede consultar, ChipsCargados queda en -1.
        /// </summary>
        public static void CargarChips(string cpu = null)
        {
            // The Escaner collections are replaced one by one. If an exception occurs partway, the
            // ones already assigned keep their new values, and only ChipsCargados records the
            // failure.
            try
            {
                if (cpu == null)
                {
                    // If the WMI lookup fails, the name stays empty and the request is sent
                    // without a cpu parameter.
                    cpu = "";
                    try { cpu = Wmi.S(Wmi.Uno("Win32_Processor", null, null), "Name"); }
                    catch { }
                }
                // Cleared before the request so that a failed or catalog-less response leaves no
                // catalog from an earlier call.
                Escaner.Catalogo = null; // el catálogo se vuelve a preguntar
                string j = Pedir("GET", "chips.php" + (cpu.Length > 0 ? "?cpu=" + Uri.EscapeDataString(cpu.Trim()) : ""), null);
                List<KeyValuePair<string, string>> chips = new List<KeyValuePair<string, string>>();
                // Only objects written exactly as {"p":"…","m":"…"} with no spaces match; any
                // other layout is skipped silently and does not count as an error.
                foreach (Match m in Regex.Matches(j, "\\{\"p\":\"((?:[^\"\\\\]|\\\\.)*)\",\"m\":\"((?:[^\"\\\\]|\\\\.)*)\"\\}"))
                    chips.Add(new KeyValuePair<string, string>(Desescapar(m.Groups[1].Value), Desescapar(m.Groups[2].Value)));
                Escaner.ChipsEnLinea = chips;
                Dictionary<string, string> discos = new Dictionary<string, string>();
                foreach (Match m in Regex.Matches(j, "\\{\"d\":\"((?:[^\"\\\\]|\\\\.)*)\",\"m\":\"((?:[^\"\\\\]|\\\\.)*)\"\\}"))
                    discos[Escaner.ClaveDisco(Desescapar(m.Groups[1].Value))] = Desescapar(m.Groups[2].Value);
                Escaner.DiscosEnLinea = discos;
                Dictionary<string, CpuCorregido> cpus = new Dictionary<string, CpuCorregido>();
                // Keys are the cleaned model in upper case. An "a" value too large for an int
                // makes int.Parse throw, which sends control to the catch and sets ChipsCargados
                // to -1.
                foreach (Match m in Regex.Matches(j, "\\{\"c\":\"((?:[^\"\\\\]|\\\\.)*)\",\"g\":\"((?:[^\"\\\\]|\\\\.)*)\",\"n\":\"(\\w*)\",\"a\":(\\d+)\\}"))
                    cpus[Escaner.ModeloCpuLimpio(Desescapar(m.Groups[1].Value)).ToUpperInvariant()] =
                        new CpuCorregido { Generacion = Desescapar(m.Groups[2].Value), Nivel = m.Groups[3].Value, Anio = int.Parse(m.Groups[4].Value) };
                Escaner.CpusEnLinea = cpus;
                Escaner.ReglasMemMarca = Pares(j, "mr", "m");
                Escaner.ReglasMemTipo = Pares(j, "tr", "t");
                Escaner.CodigosBios = Pares(j, "bc", "m");
                Escaner.ReglasDisco = Pares(j, "dr", "m");
                // Only the first catalog object matches; "b" must consist of word characters and
                // "a" of digits.
                Match k = Regex.Match(j, "\"catalogo\":\\{\"b\":\"(\\w+)\",\"m\":\"((?:[^\"\\\\]|\\\\.)*)\",\"c\":\"((?:[^\"\\\\]|\\\\.)*)\",\"g\":\"((?:[^\"\\\\]|\\\\.)*)\",\"a\":(\\d+)\\}");
                if (k.Success)
                    Escaner.Catalogo = new CpuCatalogo
                    {
                        Base = k.Groups[1].Value, Modelo = Desescapar(k.Groups[2].Value),
                        Chip = Desescapar(k.Groups[3].Value), Generacion = Desescapar(k.Groups[4].Value),
                        Anio = int.Parse(k.Groups[5].Value)
                    };
                // Counts only the p/m chip entries, so a response with none of them yields 0,
                // which is distinct from the -1 failure value.
                ChipsCargados = chips.Count;
            }
            catch { ChipsCargados = -1; }
        }

        /// <summary>
        /// Returns pairs in response order and keeps duplicates. The key names are placed into the
        /// pattern unescaped, so callers pass plain letters.
        /// </summary>
        private static List<KeyValuePair<string, string>> Pares(string json, string a, string b)
        {
            List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
            foreach (Match m in Regex.Matches(json, "\\{\"" + a + "\":\"((?:[^\"\\\\]|\\\\.)*)\",\"" + b + "\":\"((?:[^\"\\\\]|\\\\.)*)\"\\}"))
                l.Add(new KeyValuePair<string, string>(Desescapar(m.Groups[1].Value), Desescapar(m.Groups[2].Value)));
            return l;
        }

        /// <summary>
        /// Uses the invariant culture with at most two decimals and a dot separator; 7.999 becomes
        /// "8" and 15.5 becomes "15.5".
        /// </summary>
        private static string N(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>Manda las memorias, discos y procesador a la base de datos.</summary>
        public static bool EnviarMemorias(Escaner esc)
        {
            // Returns true either when the server answers with ok or when there is nothing to
            // send. Any exception, including one raised by Pedir, gives false.
            try
            {
                StringBuilder sb = new StringBuilder("{\"version\":" + Json(Info.Version) + ",\"modulos\":[");
                int n = 0;
                foreach (InfoModulo m in esc.ModulosRam)
                {
                    string parte = (m.Parte ?? "").Trim();
                    // Skips placeholder part numbers that are empty, all zeros, Unknown or N/A,
                    // ignoring case; "0000" is skipped but "00A" is kept.
                    if (parte.Length == 0 || Regex.IsMatch(parte, "^(0+|Unknown|N/A)$", RegexOptions.IgnoreCase)) continue;
                    // n counts the modules actually written, so a comma goes before every one
                    // except the first.
                    if (n++ > 0) sb.Append(",");
                    sb.Append("{\"parte\":" + Json(parte) + ",\"gb\":" + N(m.Gb) + ",\"marca\":" + Json(m.Marca) +
                              ",\"marca_bios\":" + Json(m.MarcaBios) + ",\"soldado\":" + (m.Soldado ? "true" : "false") +
                              ",\"tipo\":" + Json(m.Tipo) + ",\"mts\":" + m.Mts + "}");
                }
                sb.Append("],\"discos\":[");
                int d = 0;
                foreach (InfoDisco disco in esc.Discos)
                {
                    string modelo = (disco.Modelo ?? "").Trim();
                    // Disks marked external and disks with no model are left out and do not
                    // advance d.
                    if (disco.Externo || modelo.Length == 0) continue;
                    if (d++ > 0) sb.Append(",");
                    // The link field uses EnlaceDisco and falls back to Enlace only when
                    // EnlaceDisco is null.
                    sb.Append("{\"modelo\":" + Json(modelo) + ",\"marca\":" + Json(disco.Marca) +
                              ",\"tipo\":" + Json(disco.Tipo) + ",\"bus\":" + Json(disco.Bus) +
                              ",\"enlace\":" + Json(disco.EnlaceDisco ?? disco.Enlace) +
                              ",\"gb\":" + N(disco.GB) + "}");
                }
                sb.Append("]");
                InfoCpu cpu = esc.CpuInfo;
                bool conCpu = cpu != null && !string.IsNullOrWhiteSpace(cpu.Nombre);
                if (conCpu)
                {
                    string modelo = Escaner.ModeloCpuLimpio(cpu.Nombre);
                    VigenciaCpu v = cpu.Vigencia;
                    // A null Vigencia sends empty nivel and recomendacion strings rather than
                    // leaving the keys out.
                    sb.Append(",\"cpu\":{\"modelo\":" + Json(modelo) + ",\"nucleos\":" + cpu.Nucleos +
                              ",\"hilos\":" + cpu.Hilos + ",\"base_mhz\":" + N(cpu.BaseMhz) +
                              ",\"l3_mb\":" + N(cpu.L3Mb) + ",\"generacion\":" + Json(cpu.Generacion) +
                              ",\"equipo\":" + Json(cpu.Portatil ? "Notebook" : "PC de escritorio") +
                              ",\"anio\":" + cpu.AnioExacto +
                              ",\"nivel\":" + Json(v != null ? v.Nivel : "") +
                              ",\"recomendacion\":" + Json(v != null ? v.Detalle : "") + "}");
                }
                sb.Append("}");
                // The body is built but not sent when no module, disk or CPU qualified.
                if (n == 0 && d == 0 && !conCpu) return true; // nada que enviar; no se considera error
                string r = Pedir("POST", "memoria.php", sb.ToString());
                // Success means the exact substring "ok":true; a response written as "ok": true,
                // with a space, counts as failure.
                return r.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Envía al servidor un reporte de corrección. Lanza InvalidOperationException
        /// si el servidor no lo acepta.
        /// </summary>
        public static void Reportar(string clase, string equipo, string parte, double gb, bool soldado,
                                    string detecto, string marcaBios, string marcaCorrecta,
                                    string comentario, string claveTecnico)
        {
            // Every text field passes through Json, so a null argument is sent as an empty string.
            string json = "{\"clase\":" + Json(clase) + ",\"equipo\":" + Json(equipo) +
                          ",\"numero_parte\":" + Json(parte) + ",\"gb\":" + N(gb) +
                          ",\"soldado\":" + (soldado ? "true" : "false") +
                          ",\"detecto\":" + Json(detecto) + ",\"marca_bios\":" + Json(marcaBios) +
                          ",\"marca_propuesta\":" + Json(marcaCorrecta) +
                          ",\"comentario\":" + Json(comentario) + ",\"clave_tecnico\":" + Json(claveTecnico) +
                          ",\"version\":" + Json(Info.Version) + "}";
            // Pedir already throws for HTTP errors and connection failures; the check below covers
            // a successful response that lacks ok, and takes its message from an "error" field or
            // the default text.
            string resp = Pedir("POST", "reportar.php", json);
            if (resp.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                throw new InvalidOperationException(MensajeError(resp));
        }

        /// <summary>
        /// Stays at -1 until a CargarChips call succeeds, and afterwards reflects only the most
        /// recent call.
        /// </summary>
        public static int ChipsCargados = -1; // -1: no se pudo consultar
    }
}
