/*
 * Runs a hardware scan as a fixed sequence of steps. Each step reads system data, stores what it
 * finds in public result fields and sends display rows to an IReceptor. Escanear keeps the
 * receptor in a field that every step and Agregar use, reports status and progress before each
 * step, and turns any exception into a single not-reported row. The processor step fills CpuInfo,
 * which the RAM, motherboard and turbo steps read later, so the step order matters. Static
 * catalogs loaded elsewhere refine the processor's generation, year and vigencia level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Edith
{
    /// <summary>
    /// Motor de escaneo: lee WMI pestaña por pestaña, llena los datos que usan Informe y
    /// Servidor, y entrega cada fila al receptor.
    /// </summary>
    public partial class Escaner
    {
        /// <summary>
        /// Agregar puts this text in place of any null or empty value.
        /// </summary>
        public const string NoInformado = "No informado";

        // ----- resultados del escaneo -----
        public InfoCpu CpuInfo;
        public InfoRam RamInfo;
        public List<InfoModulo> ModulosRam = new List<InfoModulo>();
        public List<InfoDisco> Discos = new List<InfoDisco>();
        /// <summary>
        /// Short manufacturer name set by EscanearPlaca. It is empty when the displayed model
        /// already begins with that name.
        /// </summary>
        public string FabPlacaResumen = "";

        // ----- catálogos en línea, cargados por Servidor.CargarChips -----
        public static CpuCatalogo Catalogo;
        /// <summary>
        /// Maps an exact part number to a brand; MarcaModulo compares it trimmed and without case.
        /// </summary>
        public static List<KeyValuePair<string, string>> ChipsEnLinea = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Maps a pattern over RAM part numbers to a brand; the first match wins in MarcaModulo.
        /// </summary>
        public static List<KeyValuePair<string, string>> ReglasMemMarca = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Maps a pattern to a memory type; TipoMemoria uses it only when the SMBIOS code is not in
        /// TiposSmbios.
        /// </summary>
        public static List<KeyValuePair<string, string>> ReglasMemTipo = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Maps a BIOS manufacturer string to a brand; MarcaBios matches the whole string without
        /// case.
        /// </summary>
        public static List<KeyValuePair<string, string>> CodigosBios = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Maps a pattern to a disk brand; MarcaDisco tries these after the DiscosEnLinea lookup.
        /// </summary>
        public static List<KeyValuePair<string, string>> ReglasDisco = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by ClaveDisco of the disk model.
        /// </summary>
        public static Dictionary<string, string> DiscosEnLinea = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the upper-cased ModeloCpuLimpio of the processor name. An entry overrides the
        /// generation, year and level derived from the name.
        /// </summary>
        public static Dictionary<string, CpuCorregido> CpusEnLinea = new Dictionary<string, CpuCorregido>();

        /// <summary>Grupo de cada pestaña cuyas filas se muestran sin encabezado.</summary>
        public static readonly Dictionary<string, string> GrupoDefecto = new Dictionary<string, string>
        {
            { "cpu", "Procesador" }, { "ram", "Memoria" }, { "placa", "Placa madre" }, { "disco", "Almacenamiento" },
            { "bat", "Batería" }, { "so", "Windows" }, { "office", "Microsoft Office" }
        };

        /// <summary>
        /// Assigned at the start of Escanear; Agregar and MedirTurbo dereference it, so the step
        /// methods rely on Escanear having set it.
        /// </summary>
        private IReceptor r;
        /// <summary>
        /// True while MedirTurbo's busy-loop threads run. It is volatile so those threads see the
        /// switch to false and leave their loops.
        /// </summary>
        private volatile bool cargando;

        /// <summary>
        /// Escanea el equipo. Se ejecuta en un hilo de trabajo; ninguna excepción llega al
        /// llamador, y se detiene en cuanto el receptor pide cancelar.
        /// </summary>
        public void Escanear(IReceptor receptor)
        {
            r = receptor;
            // Each step holds a tab key, a status text and a method; the tab key picks the group
            // for the fallback row. MedirTurbo runs last, so the row it updates already exists and
            // CpuInfo is set.
            var pasos = new[]
            {
                Tuple.Create("cpu", "Analizando el procesador...", (Action)EscanearCpu),
                Tuple.Create("ram", "Analizando la memoria RAM...", (Action)EscanearRam),
                Tuple.Create("placa", "Analizando la placa madre...", (Action)EscanearPlaca),
                Tuple.Create("disco", "Analizando el almacenamiento...", (Action)EscanearDiscos),
                Tuple.Create("bat", "Analizando la batería...", (Action)EscanearBateria),
                Tuple.Create("so", "Analizando Windows...", (Action)EscanearSistema),
                Tuple.Create("office", "Analizando Microsoft Office...", (Action)EscanearOffice),
                Tuple.Create("cpu", "Midiendo la velocidad turbo...", (Action)MedirTurbo)
            };
            // Cancellation is checked before each step starts.
            for (int i = 0; i < pasos.Length && !r.Cancelado; i++)
            {
                r.Estado(pasos[i].Item2);
                // Progress is the share of steps already started: with eight steps, index 3
                // reports 37.5 %. The value 100 is sent only after the loop.
                r.Progreso(i * 100.0 / pasos.Length);
                // A failing step adds one "Lectura" row with NoInformado to its tab's default
                // group. Rows it added before the failure stay.
                try { pasos[i].Item3(); }
                catch { Agregar(pasos[i].Item1, GrupoDefecto[pasos[i].Item1], "Lectura", NoInformado); }
            }
            r.Progreso(100);
            r.Estado(r.Cancelado ? "Escaneo cancelado." : "Escaneo terminado.");
        }

        /// <summary>Entrega una fila; un valor vacío se muestra como no informado.</summary>
        private void Agregar(string tab, string grupo, string prop, string val, string nivel = "info", string clave = null)
        {
            // Every row passes through here. nivel goes through Niveles.Valido, and clave is set
            // only for rows that r.Actualizar changes later, such as the turbo row.
            r.Agregar(new Fila
            {
                Tab = tab, Grupo = grupo, Prop = prop, Val = string.IsNullOrEmpty(val) ? NoInformado : val,
                Nivel = Niveles.Valido(nivel), Clave = clave
            });
        }

        // ===================== Procesador =====================

        private const string ClaveTurbo = "turbo";

        private void EscanearCpu()
        {
            const string g = "Procesador";
            var cpus = Wmi.Q("Win32_Processor");
            // Without Win32_Processor instances only a placeholder row is added and CpuInfo stays
            // null. MedirTurbo then does nothing.
            if (cpus.Count == 0) { Agregar("cpu", g, "Modelo", NoInformado); return; }
            // Cores and threads are summed over every socket; name, base clock and L3 come from
            // the first. L3CacheSize is divided by 1024, so 12288 becomes 12 MB.
            var c = new InfoCpu
            {
                Nombre = Wmi.S(cpus[0], "Name"),
                Nucleos = (int)cpus.Sum(x => Wmi.L(x, "NumberOfCores")),
                Hilos = (int)cpus.Sum(x => Wmi.L(x, "NumberOfLogicalProcessors")),
                BaseMhz = Wmi.D(cpus[0], "MaxClockSpeed"),
                L3Mb = Wmi.D(cpus[0], "L3CacheSize") / 1024.0
            };
            c.Entrada = Rx.Es(c.Nombre, @"Celeron|Pentium|Atom|Athlon|Sempron");
            // The machine counts as portable when any enclosure reports any of the listed chassis
            // type codes.
            c.Portatil = Wmi.Q("Win32_SystemEnclosure").Any(x => Wmi.Enteros(x, "ChassisTypes").Any(t => new[] { 8, 9, 10, 11, 14, 30, 31, 32 }.Contains(t)));

            var gen = Generacion(c.Nombre);
            CpuCorregido cor;
            // The lookup key is the cleaned, upper-cased name; cor stays null when nothing
            // matches.
            CpusEnLinea.TryGetValue(ModeloCpuLimpio(c.Nombre).ToUpperInvariant(), out cor);
            var cat = Catalogo;
            // Precedence is the online correction, then the name-based generation, and for the
            // year finally the catalog year. The generation text falls back to empty, not null.
            c.Generacion = cor != null ? cor.Generacion : gen != null ? gen.Texto : "";
            c.AnioExacto = cat != null ? cat.Anio : 0;
            c.Anio = cor != null ? cor.Anio : gen != null ? gen.Anio : c.AnioExacto;
            // With neither generation text nor a year, no vigencia is computed and its row is left
            // out.
            if (c.Generacion.Length > 0 || c.Anio > 0)
                c.Vigencia = Vigencia(c, cor != null ? cor.Nivel : null, cat != null ? cat.Base : null);
            CpuInfo = c;

            Agregar("cpu", g, "Modelo", c.Nombre);
            Agregar("cpu", g, "Generación", c.Generacion);
            if (c.Anio > 0) Agregar("cpu", g, "Lanzamiento", c.AnioExacto > 0 ? c.AnioExacto.ToString() : "≈ " + c.Anio);
            Agregar("cpu", g, "Núcleos / Hilos", c.Nucleos > 0 ? c.Nucleos + " / " + c.Hilos : null);
            Agregar("cpu", g, "Velocidad base", Fmt.GHz(c.BaseMhz));
            // Placeholder row with key ClaveTurbo; MedirTurbo later replaces its value and level
            // through r.Actualizar.
            Agregar("cpu", g, "Velocidad turbo (medida)", "Midiendo...", "info", ClaveTurbo);
            Agregar("cpu", g, "Caché L3", c.L3Mb > 0 ? c.L3Mb.ToString("0.#") + " MB" : null);
            Agregar("cpu", g, "Tipo de equipo", c.Portatil ? "Notebook" : "PC de escritorio");
            if (c.Vigencia != null) Agregar("cpu", g, "Vigencia", c.Vigencia.Texto, c.Vigencia.NivelColor);
        }

        /// <summary>
        /// Generación del procesador según su nombre: Intel Core i3/i5/i7/i9 por el número de
        /// modelo, Intel Core Ultra y AMD Ryzen por su serie. Null si no se reconoce.
        /// </summary>
        public static GenCpu Generacion(string nombre)
        {
            Match m;
            // For Core Ultra, the first digit of the three-digit model is the series. "Core Ultra
            // 7 155H" gives series 1 and year 2023; any higher series is dated 2024.
            if (Rx.M(nombre, @"Core(?:\(TM\))?\s+Ultra\s+[3579]\s+(\d)\d\d", out m))
            {
                int serie = int.Parse(m.Groups[1].Value);
                return new GenCpu { Texto = "Intel Core de serie Ultra " + serie, Anio = serie <= 1 ? 2023 : 2024, W11 = true };
            }
            if (Rx.M(nombre, @"\bi[3579]-?\s*(\d{3,5})", out m))
            {
                string num = m.Groups[1].Value;
                // Three digits give generation 1. Five digits, or four starting with 1, take two
                // digits: i5-12400 gives 12 and i7-1165G7 gives 11. Otherwise the first digit is
                // used: i7-8550U gives 8.
                int gen = num.Length == 3 ? 1 : num.Length == 5 || num[0] == '1' ? int.Parse(num.Substring(0, 2)) : num[0] - '0';
                // Values outside 1 to 14 have no entry in anios and count as unrecognised.
                if (gen < 1 || gen > 14) return null;
                // Indexed by generation minus one, so generation 8 gives 2017. Windows 11 support
                // is set from generation 8 on.
                int[] anios = { 2010, 2011, 2012, 2013, 2015, 2015, 2017, 2017, 2018, 2020, 2021, 2022, 2023, 2024 };
                return new GenCpu { Texto = "Intel Core de " + gen + ".ª generación", Anio = anios[gen - 1], W11 = gen >= 8 };
            }
            // Checked before the numbered Ryzen pattern so AI models are not read by their digits.
            if (Rx.Es(nombre, @"Ryzen\s+AI\b"))
                return new GenCpu { Texto = "AMD Ryzen AI", Anio = 2024, W11 = true };
            // Takes the first digit of the four-digit model after a Ryzen 3/5/7/9 or Threadripper
            // prefix. "Ryzen 5 5600X" gives series 5, "5000" and year 2021.
            if (Rx.M(nombre, @"Ryzen\s+(?:Threadripper\s+(?:PRO\s+)?|[3579]\s+(?:PRO\s+)?)(\d)\d{3}", out m))
            {
                int serie = int.Parse(m.Groups[1].Value);
                // A leading 0 has no year; digits 1 to 9 index anios directly.
                if (serie < 1) return null;
                int[] anios = { 2017, 2018, 2019, 2020, 2021, 2022, 2023, 2024, 2024 };
                return new GenCpu { Texto = "AMD Ryzen serie " + serie + "000", Anio = anios[serie - 1], W11 = serie >= 2 };
            }
            return null;
        }

        /// <summary>
        /// Vigencia por la antigüedad de la generación, o el nivel que corrige el catálogo en
        /// línea. En una placa AM4 con un Ryzen anterior a la serie 5000 conviene cambiar solo
        /// el procesador.
        /// </summary>
        private static VigenciaCpu Vigencia(InfoCpu c, string nivelCorregido, string plataforma)
        {
            // An unknown year counts as 99, so without a correction the level is "antiguo". Up to
            // 4 years is "actual", up to 7 is "intermedio", and anything older is "antiguo".
            int edad = c.Anio > 0 ? DateTime.Now.Year - c.Anio : 99;
            var v = new VigenciaCpu
            {
                Nivel = !string.IsNullOrEmpty(nivelCorregido) ? nivelCorregido : edad <= 4 ? "actual" : edad <= 7 ? "intermedio" : "antiguo"
            };
            Match m;
            // AM4 comes from the catalog platform when one is given. Otherwise it comes from the
            // name: a Ryzen 1000 to 5000 whose suffix is not U, H, HS or HX. "Ryzen 5 3600X"
            // (suffix X) counts; "Ryzen 7 4800H" does not.
            bool am4 = plataforma != null ? plataforma.Equals("AM4", StringComparison.OrdinalIgnoreCase)
                : Rx.M(c.Nombre, @"Ryzen\s+[3579]\s+(?:PRO\s+)?[1-5]\d{3}(\w*)", out m) && !Rx.Es(m.Groups[1].Value, "^(U|H|HS|HX)$");
            // Only series 1000 to 4000 qualify as old.
            bool ryzenViejo = Rx.Es(c.Nombre, @"Ryzen\s+[3579]\s+(?:PRO\s+)?[1-4]\d{3}");
            // Portables always get "notebook". A desktop gets "procesador" only for an old Ryzen
            // on AM4 that is not already current; otherwise it gets "equipo".
            v.Accion = c.Portatil ? "notebook" : am4 && ryzenViejo && v.Nivel != "actual" ? "procesador" : "equipo";
            string edadTxt = c.Anio > 0 ? " (≈ " + edad + " años)" : "";
            if (v.Nivel == "actual")
            {
                v.Texto = "Generación actual" + edadTxt;
                v.Detalle = "Procesador vigente: no requiere cambios.";
            }
            else
            {
                v.Texto = (v.Nivel == "intermedio" ? "Generación intermedia" : "Generación antigua") + edadTxt;
                v.Detalle = v.Accion == "procesador" ? "Cambiar el procesador por un Ryzen 5000 compatible con la placa AM4."
                    : v.Accion == "notebook" ? "En un notebook el procesador no se cambia: evaluar la renovación del equipo."
                    : "La placa no admite un procesador actual: evaluar la renovación del equipo.";
            }
            return v;
        }

        /// <summary>Nombre del procesador sin marcas registradas, "CPU" ni la frecuencia.</summary>
        public static string ModeloCpuLimpio(string nombre)
        {
            // First removes (R), (TM), the word CPU and an "@ x.xx GHz" suffix, then collapses
            // spaces. "Intel(R) Core(TM) i5-8400 CPU @ 2.80GHz" becomes "Intel Core i5-8400".
            return Rx.Rep(Rx.Rep(nombre, @"\((R|TM)\)|\bCPU\b|@\s*[\d.,]+\s*GHz", " "), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Carga los núcleos unos segundos y mide la velocidad alcanzada con los contadores de
        /// rendimiento del procesador.
        /// </summary>
        private void MedirTurbo()
        {
            const string clase = "Win32_PerfFormattedData_Counters_ProcessorInformation", filtro = "Name='_Total'";
            var c = CpuInfo;
            if (c == null) return;
            // Without a base clock or the performance counter class, the placeholder becomes
            // NoInformado before any load is started.
            if (c.BaseMhz <= 0 || Wmi.Uno(clase, null, filtro) == null) { r.Actualizar("cpu", ClaveTurbo, NoInformado, "info"); return; }
            double pct = 0, carga = 0;
            cargando = true;
            // One busy-loop thread per logical processor. They are background threads at
            // below-normal priority, and each spins until cargando drops or the scan is cancelled.
            var hilos = Enumerable.Range(0, Environment.ProcessorCount)
                .Select(i => new Thread(() => { while (cargando && !r.Cancelado) { } }) { IsBackground = true, Priority = ThreadPriority.BelowNormal })
                .ToList();
            // The finally block clears cargando even if a query throws, so the spinning threads
            // stop.
            try
            {
                hilos.ForEach(h => h.Start());
                // Takes six samples half a second apart, about three seconds of load. It keeps the
                // highest PercentProcessorPerformance together with the utility from that same
                // sample.
                for (int i = 0; i < 6 && !r.Cancelado; i++)
                {
                    Thread.Sleep(500);
                    var o = Wmi.Uno(clase, null, filtro);
                    double p = Wmi.D(o, "PercentProcessorPerformance");
                    if (p > pct)
                    {
                        pct = p;
                        carga = Wmi.D(o, "PercentProcessorUtility");
                    }
                }
            }
            finally { cargando = false; }
            // On cancel the "Midiendo..." row is left as it is.
            if (r.Cancelado) return;
            if (pct <= 0) { r.Actualizar("cpu", ClaveTurbo, NoInformado, "info"); return; }
            // The percentage is relative to the base clock: 2800 MHz at 140 % gives 3920 MHz and
            // level "ok". A result at or below base gives "warn".
            double mhz = c.BaseMhz * pct / 100;
            // A load of 50 % or more is shown with its value; below that the reading is labelled
            // "sin carga".
            string val = Fmt.GHz(mhz) + (carga >= 50 ? " al " + Math.Round(carga) + " % de carga" : " sin carga");
            r.Actualizar("cpu", ClaveTurbo, val, mhz > c.BaseMhz ? "ok" : "warn");
        }

        /// <summary>Clave con que se buscan los modelos de disco en DiscosEnLinea.</summary>
        public static string ClaveDisco(string modelo)
        {
            // Builds the DiscosEnLinea key: Rx.Rep removes characters outside A-Z and 0-9, and the
            // result is upper-cased.
            return Rx.Rep(modelo, @"[^A-Z0-9]", "").ToUpperInvariant();
        }
    }
}
