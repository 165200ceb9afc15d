/*
 * Builds a diagnostic report from scanned hardware and software data. It reads rows grouped by
 * section id (such as "ram", "cpu", "so" and "office") through snapshot copies, rates memory, disk
 * and processor as three sufficiency verdicts, and derives a prioritized list of recommendations
 * and a set of per-component summary cards. It then renders everything as a self-contained HTML
 * page or as plain text. Evaluar must run before Recomendar: it fills LibreC, which Recomendar
 * reads, and its result holds the "ram", "disco" and "cpu" keys that Recomendar indexes directly.
 * Html calls the three in that order, and the HTML can be printed to PDF through a headless Edge
 * with a throwaway profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Edith {
    /// <summary>
    /// Keeps references to the shared scan data rather than copies, and every read goes through
    /// Filas, so each method sees the rows present at the moment it runs.
    /// </summary>
    public class Informe {
        /// <summary>
        /// Maps a section id to its row list; Filas locks each list before copying it, so other
        /// code may be filling these lists concurrently.
        /// </summary>
        private readonly Dictionary<string, List<Fila>> datos;
        /// <summary>
        /// Scanner whose parsed RamInfo, CpuInfo, Discos and FabPlacaResumen feed the verdicts and
        /// cards directly, alongside the text rows.
        /// </summary>
        private readonly Escaner esc;
        /// <summary>
        /// Section ids in display order for the technical table and the text report; each id here
        /// must also be a key in titulos, and for Html in Escaner.GrupoDefecto, or rendering throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly string[] orden;
        /// <summary>
        /// Per-section strings; only element 0, the section heading, is read here.
        /// </summary>
        private readonly Dictionary<string, string[]> titulos;

        /// <summary>
        /// Inline SVG markup inserted verbatim into the HTML header, so the report needs no
        /// external image file.
        /// </summary>
        private const string LogoSvg = "<svg viewBox=\"0 0 76 76\"><rect x=\"32\" y=\"9\" width=\"12\" height=\"9\" rx=\"4\" fill=\"#134E4A\"/><rect x=\"7\" y=\"32\" width=\"9\" height=\"17\" rx=\"4.5\" fill=\"#134E4A\"/><rect x=\"60\" y=\"32\" width=\"9\" height=\"17\" rx=\"4.5\" fill=\"#134E4A\"/><circle cx=\"38\" cy=\"41\" r=\"25\" fill=\"#CCFBF1\" stroke=\"#134E4A\" stroke-width=\"3.2\"/><rect x=\"20\" y=\"29\" width=\"36\" height=\"19\" rx=\"9.5\" fill=\"#fff\" stroke=\"#134E4A\" stroke-width=\"3\"/><rect x=\"29.5\" y=\"33\" width=\"4.5\" height=\"11\" rx=\"2.25\" fill=\"#134E4A\"/><rect x=\"42\" y=\"33\" width=\"4.5\" height=\"11\" rx=\"2.25\" fill=\"#134E4A\"/><path d=\"M33 55Q38 59.5 43 55\" fill=\"none\" stroke=\"#134E4A\" stroke-width=\"2.8\" stroke-linecap=\"round\"/></svg>";

        /// <summary>
        /// Free space on C: as a percentage; stays -1 until Evaluar assigns it, and every check
        /// tests LibreC &gt;= 0 first, so an unknown value never triggers a low-space verdict.
        /// </summary>
        public int LibreC = -1;

        public Informe(Dictionary<string, List<Fila>> datos, Escaner esc, string[] orden, Dictionary<string, string[]> titulos) {
            this.datos = datos;
            this.esc = esc;
            this.orden = orden;
            this.titulos = titulos;
        }

        /// <summary>
        /// Returns a copy of a section's rows taken while holding that list's lock, so callers can
        /// iterate without racing writers; an unknown section yields a new empty list instead of
        /// null.
        /// </summary>
        private List<Fila> Filas(string tab) {
            List<Fila> lst;
            if(!datos.TryGetValue(tab, out lst)) return new List<Fila>();
            lock(lst) return lst.ToList();
        }

        /// <summary>
        /// Returns the first row whose Prop matches exactly, or null; each call recopies the
        /// section, so repeated lookups are linear scans over fresh snapshots.
        /// </summary>
        private Fila Dato(string tab, string prop) {
            return Filas(tab).FirstOrDefault(x => x.Prop == prop);
        }

        /// <summary>
        /// Returns a row's value, or an empty string when the row is absent, so callers can use
        /// Length, StartsWith and regexes without null checks.
        /// </summary>
        private string Val(string tab, string prop) {
            var d = Dato(tab, prop);
            return d != null ? d.Val : "";
        }

        /// <summary>
        /// Returns a row's level, which the checks below compare with "ok", "warn", "bad" and
        /// "info", or an empty string when the row is absent; an empty level matches none of those
        /// comparisons.
        /// </summary>
        private string Lvl(string tab, string prop) {
            var d = Dato(tab, prop);
            return d != null ? d.Nivel : "";
        }

        /// <summary>
        /// HTML-encodes text for the report, turning null into an empty string first.
        /// </summary>
        private static string H(string t) {
            return WebUtility.HtmlEncode(t ?? "");
        }

        /// <summary>
        /// Upper-cases only the first character and returns null or empty input unchanged; used so
        /// the joined renewal diagnosis starts like a sentence.
        /// </summary>
        private static string Mayus(string t) {
            return string.IsNullOrEmpty(t) ? t : t.Substring(0, 1).ToUpper() + t.Substring(1);
        }

        /// <summary>
        /// Produces exactly three verdicts, and every branch in each block assigns its key, so
        /// callers can index ev["ram"], ev["disco"] and ev["cpu"] without a missing-key failure.
        /// </summary>
        public Dictionary<string, Evaluacion> Evaluar() {
            var ev = new Dictionary<string, Evaluacion>();
            // Local clock year, used to turn the processor's Anio into an age in years.
            int anioActual = DateTime.Now.Year;

            // --- Memoria RAM ---
            double gb = esc.RamInfo != null ? esc.RamInfo.TotalGB : 0;
            // N0 rounds to whole gigabytes for display (7.8 shows as 8 GB), while the comparisons
            // below use the unrounded value.
            string gbStr = string.Format("{0:N0} GB", gb);
            // The thresholds sit just under 16 and 8, so capacity reported slightly below nominal
            // still passes: 15.8 GB is ok, 7.8 GB is warn and 4 GB is bad; with no RamInfo, gb is
            // 0 and the verdict is bad.
            if(gb >= 15.5) ev["ram"] = new Evaluacion { Nivel = "ok", Titulo = "Suficiente", Valor = gbStr, Detalle = "Suficiente para uso de oficina con varios programas abiertos." };
            else if(gb >= 7.5) ev["ram"] = new Evaluacion { Nivel = "warn", Titulo = "Justa", Valor = gbStr, Detalle = "Alcanza para tareas básicas; con varias pestañas, Office y Teams se pone lenta." };
            else ev["ram"] = new Evaluacion { Nivel = "bad", Titulo = "Insuficiente", Valor = gbStr, Detalle = "Muy poca memoria para Windows 11 y Office: el equipo se pondrá lento con frecuencia." };

            // --- Disco del sistema ---
            int numSis = Escaner.DiscoSistema();
            // Only internal disks are considered, so external drives never decide the system
            // verdict.
            var discos = esc.Discos.Where(x => !x.Externo).ToList();
            // Picks the internal disk whose number matches Escaner.DiscoSistema and falls back to
            // the first internal disk; with none, d is null and the verdict becomes "Sin datos".
            var d = discos.FirstOrDefault(x => x.Numero == numSis) ?? discos.FirstOrDefault();
            // Stored in the field so Recomendar reuses the same figure.
            LibreC = Escaner.LibreC();
            if(d != null) {
                // Sizes of 1000 GB or more are shown in TB with one decimal, so 1024 becomes 1.0
                // TB (the separator follows the current culture); smaller sizes are shown in whole
                // gigabytes.
                string dgb = d.GB >= 1000 ? string.Format("{0:N1} TB", d.GB / 1000.0) : string.Format("{0:N0} GB", d.GB);
                // Order matters: a mechanical disk is bad whatever its size or free space. After
                // that, an SSD under 230 GB is warn (a 128 GB drive, for example), and then a
                // known free space under 15 % is warn. Only otherwise is the disk ok.
                if(d.Tipo == "HDD") ev["disco"] = new Evaluacion { Nivel = "bad", Titulo = "Insuficiente", Valor = "Disco mecánico " + dgb, Detalle = "Los discos mecánicos son la causa más común de lentitud: arranque y programas lentos." };
                else if(d.GB < 230) ev["disco"] = new Evaluacion { Nivel = "warn", Titulo = "Justo", Valor = "SSD " + dgb, Detalle = "Disco rápido, pero de poca capacidad: se llena con facilidad." };
                else if(LibreC >= 0 && LibreC < 15) ev["disco"] = new Evaluacion { Nivel = "warn", Titulo = "Justo", Valor = "SSD " + dgb, Detalle = "Disco rápido, pero con solo " + LibreC + " % de espacio libre." };
                else {
                    // The label says NVMe when either the bus field says so or the link text
                    // matches PCIe or NVMe.
                    string tipo = (d.Bus == "NVMe" || Rx.Es(d.Enlace, "PCIe|NVMe")) ? "Disco rápido (NVMe)" : "Disco rápido (SSD)";
                    ev["disco"] = new Evaluacion { Nivel = "ok", Titulo = "Suficiente", Valor = "SSD " + dgb, Detalle = tipo + " y con buena capacidad." };
                }
            } else ev["disco"] = new Evaluacion { Nivel = "info", Titulo = "Sin datos", Valor = "—", Detalle = "No se pudo evaluar el disco del sistema." };

            // --- Procesador ---
            var cpu = esc.CpuInfo;
            // Age in years from the processor's year, or -1 when the year is unknown, which fails
            // both age tests below; Anio 2014 with a current year of 2025 gives 11, which rates as
            // bad.
            int antiguedad = cpu != null && cpu.Anio > 0 ? anioActual - cpu.Anio : -1;
            int nucleos = cpu != null ? cpu.Nucleos : 0;
            // When a generation classification exists, it replaces the core-count and age
            // heuristics entirely.
            var vig = cpu != null ? cpu.Vigencia : null;
            if(vig != null) {
                if(vig.Nivel == "antiguo") ev["cpu"] = new Evaluacion { Nivel = "bad", Titulo = "Insuficiente", Valor = "Generación antigua", Detalle = "Procesador de una generación antigua: es la principal limitación del equipo." };
                else if(vig.Nivel == "intermedio") ev["cpu"] = new Evaluacion { Nivel = "warn", Titulo = "Justo", Valor = "Generación intermedia", Detalle = "Cumple para uso de oficina, pero ya no es de las últimas generaciones." };
                else ev["cpu"] = new Evaluacion { Nivel = "ok", Titulo = "Suficiente", Valor = "Generación actual", Detalle = "Procesador de generación actual: rendimiento adecuado." };
            } else if(cpu == null) ev["cpu"] = new Evaluacion { Nivel = "info", Titulo = "Sin datos", Valor = "—", Detalle = "No se pudo evaluar el procesador." };
            else {
                // The fallback heuristic rates an entry-level flag or an age of 10 or more years
                // as bad. Otherwise, 2 or fewer cores or an age of 7 or more years is warn, and
                // the shown value favours the core count when both apply; 4 cores at 8 years is
                // warn, shown as about 8 years.
                if(cpu != null && (cpu.Entrada || antiguedad >= 10)) ev["cpu"] = new Evaluacion { Nivel = "bad", Titulo = "Insuficiente", Valor = cpu.Entrada ? "Gama de entrada" : "≈ " + antiguedad + " años", Detalle = "Procesador lento para el uso actual: es la principal limitación del equipo." };
                else if(nucleos <= 2 || antiguedad >= 7) ev["cpu"] = new Evaluacion { Nivel = "warn", Titulo = "Justo", Valor = nucleos <= 2 ? nucleos + " núcleos" : "≈ " + antiguedad + " años", Detalle = nucleos <= 2 ? "Gama de entrada: puede sentirse lento con varios programas abiertos." : "Procesador con varios años: cumple, pero ya se nota más lento que uno actual." };
                else ev["cpu"] = new Evaluacion { Nivel = "ok", Titulo = "Suficiente", Valor = nucleos + " núcleos", Detalle = "Rendimiento adecuado para uso de oficina." };
            }

            return ev;
        }

        /// <summary>
        /// Builds recommendations from the verdicts and from individual row levels; priority 1 is
        /// urgent, 2 recommended and 3 suggested. Findings that cannot be fixed go into diag and
        /// become one renewal item at the end.
        /// </summary>
        public List<Recomendacion> Recomendar(Dictionary<string, Evaluacion> ev) {
            var rec = new List<Recomendacion>();
            // Shorthand that appends one recommendation; the order of calls matters only between
            // items of equal priority, because the final sort keeps insertion order.
            Action<int, string, string> add = (pri, tit, det) => rec.Add(new Recomendacion { Prioridad = pri, Titulo = tit, Detalle = det });
            // Reasons why the machine cannot simply be upgraded, joined later into a single
            // renewal recommendation.
            var diag = new List<string>();
            // Lowest priority seen among diag entries; 9 is a sentinel above any real priority and
            // is read only when diag is non-empty.
            int diagP = 9;

            // --- Memoria ---
            var R = esc.RamInfo;
            // Memory advice is skipped when there is no parsed memory data or when the capacity
            // verdict is already ok.
            if(R != null && ev["ram"].Nivel != "ok") {
                int pri = ev["ram"].Nivel == "bad" ? 1 : 2;
                // The target is 16 GB, lowered to the board maximum when that is known and
                // smaller. With MaxGB 8 the target is 8, and with 8 GB installed no upgrade item
                // is added, because the target is not above TotalGB.
                int objetivo = 16;
                if(R.MaxGB > 0 && R.MaxGB < objetivo) objetivo = (int)R.MaxGB;
                string tipo = (R.Tipo + " " + R.Formato).Trim();
                var caps = R.Caps;
                // "no" means there is no upgrade path, so the memory becomes a renewal reason
                // instead of an action. It is described as soldered when every used slot is
                // soldered (NSold equals Usadas), otherwise as already at the board maximum.
                if(R.Ampliacion == "no") {
                    diag.Add(R.NSold > 0 && R.NSold == R.Usadas
                        ? string.Format("la memoria ({0:N0} GB) está soldada y no se puede ampliar", R.TotalGB)
                        : string.Format("la memoria ({0:N0} GB) ya está en el máximo que admite la placa", R.TotalGB));
                    diagP = Math.Min(diagP, pri);
                } else if(R.Ampliacion == "verificar" && objetivo > R.TotalGB) {
                    // For "verificar" the slot layout is uncertain, so the advice asks to open the
                    // case before buying rather than naming a module.
                    add(pri, "Evaluar ampliar la memoria RAM a " + objetivo + " GB",
                        string.Format("Tiene {0:N0} GB. Antes de comprar memoria, abra el equipo para confirmar si tiene una ranura libre o si la memoria está soldada: Windows no lo informa con seguridad.", R.TotalGB));
                } else if(R.Ampliacion != "verificar" && objetivo > R.TotalGB) {
                    // With a free slot, the module size is the missing amount rounded up to a
                    // multiple of 4 GB, with a minimum of 4. Going from 8 GB to 16 gives (16-8)/4
                    // = 2, so an 8 GB module; 14 GB gives ceil(0.5)*4, so a 4 GB module.
                    if(R.Libres > 0) {
                        int modulo = (int)Math.Max(4, Math.Ceiling((objetivo - R.TotalGB) / 4.0) * 4);
                        add(pri, "Ampliar la memoria RAM a " + objetivo + " GB",
                            string.Format("Tiene {0:N0} GB y queda {1} ranura libre: agregar un módulo de {2} GB {3}.", R.TotalGB, R.Libres, modulo, tipo));
                    } else if(caps.Count > 0) {
                        // With no free slot but known module capacities, soldered memory plus one
                        // module means replacing that module with target minus soldered, such as
                        // 16 - 4 = 12 GB. Without soldered memory, every module is replaced by
                        // target divided by module count, at least 4, such as 16 / 2 = 8 GB each.
                        // With no free slot and no capacities, no memory item is added.
                        if(R.NSold > 0) {
                            add(pri, "Ampliar la memoria RAM a " + objetivo + " GB",
                                string.Format("Tiene {0:N0} GB soldados más un módulo de {1:N0} GB: reemplazar ese módulo por uno de {2:N0} GB {3}.", R.GBSold, caps[0], objetivo - R.GBSold, tipo));
                        } else {
                            int modulo = Math.Max(4, objetivo / caps.Count);
                            string tope = R.MaxGB > 0 ? string.Format(" (admite hasta {0:N0} GB)", R.MaxGB) : "";
                            add(pri, "Ampliar la memoria RAM a " + objetivo + " GB",
                                string.Format("Tiene {0:N0} GB en {1} módulo(s) de {2:N0} GB y no quedan ranuras libres: reemplazarlos por {1} módulo(s) de {3} GB {4}{5}.", R.TotalGB, caps.Count, caps[0], modulo, tipo, tope));
                        }
                    }
                }
            }
            // The XMP and channel-layout items come from the memory rows independently of the
            // capacity verdict, so they can appear even when capacity is ok.
            if(Lvl("ram", "Perfil XMP / DOCP") == "warn")
                add(2, "Activar el perfil XMP de la memoria en la BIOS", "La memoria funciona más lenta que su velocidad nominal; activarlo mejora el rendimiento sin costo.");
            if(Lvl("ram", "Dual Channel") == "bad")
                add(2, "Reubicar los módulos de memoria", "Ambos módulos están en el mismo canal: moverlos a ranuras de distinto canal duplica el ancho de banda.");

            // --- Disco ---
            if(ev["disco"].Nivel == "bad")
                add(1, "Cambiar el disco por un SSD", "Es la mejora que más acelera un equipo: el arranque y la apertura de programas pasan de minutos a segundos.");
            else if(ev["disco"].Nivel == "warn") {
                // A warn disk verdict comes from low free space or from small capacity. When free
                // space is known and under 15 %, the free-space advice wins, with priority 1 below
                // 8 % (such as 5 %) and priority 2 otherwise (such as 12 %).
                if(LibreC >= 0 && LibreC < 15)
                    add(LibreC < 8 ? 1 : 2, "Liberar espacio en el disco", "Queda solo " + LibreC + " % libre en C:. Con poco espacio, Windows se pone lento y no puede actualizarse.");
                else
                    add(3, "Considerar un disco de mayor capacidad", "El disco es rápido, pero pequeño: un SSD de 512 GB evita problemas de espacio.");
            }
            // The health level of every internal disk is checked apart from the system-disk
            // verdict, so a failing secondary disk still produces an item.
            foreach(var disk in esc.Discos.Where(x => !x.Externo)) {
                if(disk.Nivel == "bad") add(1, "Respaldar la información y reemplazar el disco " + disk.Modelo, "El disco presenta fallas o desgaste severo: hay riesgo de perder información.");
                else if(disk.Nivel == "warn") add(2, "Revisar el disco " + disk.Modelo, "Presenta desgaste o temperatura elevada: conviene respaldar y vigilarlo.");
            }

            // --- Vida útil: procesador y plataforma ---
            var pv = esc.CpuInfo != null ? esc.CpuInfo.Vigencia : null;
            // With a generation classification, an upgradable platform (Accion "procesador") gives
            // a processor-swap item. Any other old or intermediate case becomes a renewal reason,
            // with wording chosen from Accion for old processors and from Portatil for
            // intermediate ones.
            if(pv != null) {
                if(pv.Accion == "procesador") add(pv.Nivel == "antiguo" ? 2 : 3, "Cambiar el procesador", "El procesador es de una generación " + (pv.Nivel == "antiguo" ? "antigua" : "intermedia") + ". La placa AM4 puede admitir un Ryzen 5000, que mejora bastante el rendimiento (confirmar que el modelo de placa lo soporte y actualizar la BIOS antes).");
                else if(pv.Nivel == "antiguo") { diag.Add(pv.Accion == "notebook" ? "el procesador es de una generación antigua y en un notebook no se puede cambiar" : "el procesador es de una generación antigua y la placa no admite uno actual"); diagP = Math.Min(diagP, 2); }
                else if(pv.Nivel == "intermedio") { diag.Add(esc.CpuInfo.Portatil ? "el procesador ya no es de las últimas generaciones y en un notebook no se puede cambiar" : "el procesador ya no es de las últimas generaciones y en esta placa la mejora de procesador es poca"); diagP = Math.Min(diagP, 3); }
            }
            else if(ev["cpu"].Nivel == "bad") { diag.Add("el procesador es lento para el uso actual y no se puede cambiar"); diagP = Math.Min(diagP, 2); }
            else if(ev["cpu"].Nivel == "warn") { diag.Add(esc.CpuInfo != null && esc.CpuInfo.Nucleos <= 2 ? "el procesador es de gama de entrada (" + esc.CpuInfo.Nucleos + " núcleos) y no se puede cambiar" : "el procesador ya tiene varios años"); diagP = Math.Min(diagP, 3); }

            { var n = Lvl("placa", "Antigüedad estimada");
              // Platform age counts toward renewal only when its row is warn or bad and its value
              // contains a number followed by "años"; the captured number is quoted in the text.
              if(n == "warn" || n == "bad") { Match x; if(Rx.M(Val("placa", "Antigüedad estimada"), @"(\d+)\s*años", out x)) { diag.Add("la plataforma tiene cerca de " + x.Groups[1].Value + " años"); diagP = Math.Min(diagP, 3); } } }
            { var v = Val("cpu", "Velocidad turbo (medida)");
              // Suggests checking power settings and cooling only when the measured-turbo row is
              // warn and its value matches "al" but not "sin carga".
              if(Lvl("cpu", "Velocidad turbo (medida)") == "warn" && Rx.Es(v, "al") && !Rx.Es(v, "sin carga"))
                  add(3, "Revisar el plan de energía y la temperatura", "El procesador no alcanza su velocidad máxima: puede deberse al modo de ahorro de energía o a polvo en el ventilador."); }

            // --- Batería y sistema ---
            { var n = Lvl("bat", "Vida útil restante");
              Match x;
              // Leading digits of the remaining-capacity value; with none, avail is empty and the
              // sentence is built without a number.
              string avail = Rx.M(Val("bat", "Vida útil restante"), @"^(\d+)", out x) ? x.Groups[1].Value : "";
              if(n == "bad") add(1, "Reemplazar la batería", "Conserva solo el " + avail + " % de su capacidad original: la autonomía es muy baja.");
              else if(n == "warn") add(2, "Considerar el reemplazo de la batería", "Conserva el " + avail + " % de su capacidad original: dura bastante menos que cuando era nueva.");
              // Charger advice is priority 1 for bad and priority 2 for warn.
              var w = Lvl("bat", "Diagnóstico del cargador");
              if(w == "warn" || w == "bad") add(w == "bad" ? 1 : 2, "Revisar el cargador", "Entrega menos potencia de la esperada: puede ser un cargador genérico, de menor potencia o con el cable dañado."); }

            { var n = Lvl("so", "Activación");
              if(n == "bad") add(1, "Activar Windows con una licencia válida", "Windows no está activado: algunas funciones se limitan y aparecen avisos.");
              else if(n == "warn") add(2, "Verificar la licencia de Windows", "La activación no corresponde a una licencia corporativa normal: conviene regularizarla."); }

            { var n = Lvl("so", "Antivirus");
              if(n == "bad") add(1, "Activar un antivirus", "No hay ningún antivirus activo protegiendo el equipo.");
              else if(n == "warn") add(2, "Actualizar el antivirus", "El antivirus tiene las firmas desactualizadas."); }
            // A conflict row triggers the item just by being present, whatever its level; the
            // Windows 10 and leftover-license checks below work the same way.
            if(Dato("so", "Conflicto de antivirus") != null) add(2, "Dejar un solo antivirus", "Hay más de un antivirus activo a la vez: causa lentitud y conflictos.");
            if(Lvl("so", "Firewall") == "warn") add(2, "Activar el firewall de Windows", "El firewall está desactivado en uno o más perfiles de red.");

            if(Dato("so", "Soporte de Windows 10") != null) {
                // When the Windows 10 support row exists, an upgrade is advised only if the
                // compatibility value starts with "Compatible"; otherwise the finding becomes a
                // renewal reason with priority 1.
                if(Val("so", "Actualizar a Windows 11").StartsWith("Compatible")) add(1, "Actualizar a Windows 11", "Windows 10 ya no recibe actualizaciones de seguridad, y este equipo es compatible con Windows 11.");
                else { diag.Add("usa Windows 10, que ya no tiene soporte, y no es compatible con Windows 11"); diagP = Math.Min(diagP, 1); }
            }
            { var n = Lvl("so", "Última actualización instalada");
              // The texts quote 3 months and 45 days, but this method only reads the row level and
              // does not compute the age itself.
              if(n == "bad") add(1, "Instalar las actualizaciones de Windows", "El equipo lleva más de 3 meses sin actualizaciones de seguridad.");
              else if(n == "warn") add(2, "Instalar las actualizaciones de Windows", "El equipo lleva más de 45 días sin actualizaciones de seguridad.");
              if(Lvl("so", "Último reinicio completo") == "warn") add(2, "Reiniciar el equipo", "Hay actualizaciones de Windows esperando un reinicio para terminar de instalarse.");
              if(Lvl("so", "Secure Boot") == "warn") add(3, "Activar Secure Boot en la BIOS", "Protege el arranque del equipo contra software malicioso.");
              if(Lvl("so", "TPM") == "warn") add(3, "Revisar el TPM en la BIOS", "El chip de seguridad TPM no está activo o es de una versión antigua.");
            }

            { var off = Filas("office");
              // Office activation counts only rows outside the leftover-license group, and any ok
              // row suppresses both activation items, so one activated product is enough.
              var niv = off.Where(x => x.Prop == "Activación" && x.Grupo != "Licencia sobrante").Select(x => x.Nivel).ToList();
              if(niv.Contains("bad") && !niv.Contains("ok")) add(1, "Activar Microsoft Office", "Office no está activado: Word, Excel y los demás programas funcionarán con limitaciones.");
              else if(niv.Contains("warn") && !niv.Contains("ok")) add(2, "Verificar la licencia de Microsoft Office", "No se pudo confirmar la activación: revise en Word > Archivo > Cuenta.");
              if(off.Any(x => x.Grupo == "Licencia sobrante")) add(3, "Eliminar la licencia sobrante de Office", "Hay una licencia antigua sin usar que puede generar avisos de activación.");
            }

            // The final renewal item takes diagP raised to at least 2, so even a Windows 10 reason
            // (diagP 1) never becomes urgent. A diagP of 1 or 2 selects the planning title and 3
            // the medium-term one; an aging processor plus an old platform gives diagP 3, so
            // priority 3, with the reasons joined by "; " and capitalized.
            if(diag.Count > 0) add(Math.Max(2, diagP), diagP <= 2 ? "Planificar la renovación del equipo" : "Evaluar la renovación del equipo a mediano plazo", Mayus(string.Join("; ", diag)) + ".");

            // OrderBy is stable, so items of equal priority keep the order in which they were
            // added.
            return rec.OrderBy(x => x.Prioridad).ToList();
        }

        /// <summary>
        /// Builds eight summary cards in a fixed order: processor, memory, storage, battery, board,
        /// Windows, Office and security. Each card has a chip text, a level that selects its colour
        /// class, a main line and a detail line.
        /// </summary>
        public List<TarjetaInforme> Tarjetas() {
            var t = new List<TarjetaInforme>();
            Action<string, string, string, string, string> card = (tit, chip, niv, pri, det) => t.Add(new TarjetaInforme { Titulo = tit, Chip = chip, Nivel = niv, Principal = pri, Detalle = det });
            // Shared capture target for the regex matches below.
            Match m;

            // --- Procesador ---
            string cpuMod = Rx.Rep(Rx.Rep(Val("cpu", "Modelo"), @"\(R\)|\(TM\)|\bCPU\b|@.*$|with Radeon.*$", ""), @"\s+", " ").Trim();
            // The model above loses trademark marks, the word CPU, anything from "@" on and any
            // integrated-graphics suffix, then has its spaces collapsed: "Name(R) Model CPU @
            // 2.0GHz" becomes "Name Model".
            string turbo = Lvl("cpu", "Velocidad turbo (medida)");
            string cpuGen = Rx.Rep(Rx.Rep(Val("cpu", "Generación"), "^Intel Core de ", ""), "^AMD ", "");
            // The chip reflects only whether processor data exists and the turbo row, not the
            // sufficiency verdict from Evaluar.
            card("Procesador", esc.CpuInfo == null ? "Sin datos" : turbo == "warn" ? "Turbo limitado" : "Correcto", esc.CpuInfo == null ? "info" : turbo == "warn" ? "warn" : "ok", cpuMod,
                cpuGen + " · " + Val("cpu", "Núcleos / Hilos") + " · " + Val("cpu", "Velocidad base"));

            // --- Memoria RAM ---
            string lvlCH = Lvl("ram", "Dual Channel"), lvlXMP = Lvl("ram", "Perfil XMP / DOCP"), lvlFq = Lvl("ram", "Frecuencia");
            // The first matching condition wins: wrong channel layout, then XMP off, then
            // mismatched frequency, then a single module.
            string st, lvl;
            if(lvlCH == "bad") { st = "Mal configurada"; lvl = "bad"; }
            else if(lvlXMP == "warn") { st = "XMP desactivado"; lvl = "warn"; }
            else if(lvlFq == "warn") { st = "Módulos distintos"; lvl = "warn"; }
            else if(lvlCH == "warn") { st = "Un solo módulo"; lvl = "warn"; }
            else { st = "Correcto"; lvl = "ok"; }
            string chTag = lvlCH == "ok" ? " · Dual Channel" : "";
            // Keeps only the first two space-separated tokens of the frequency value.
            string memFreq = string.Join(" ", Val("ram", "Frecuencia").Split(' ').Take(2));
            // Capacity keeps only the text before the first double space.
            card("Memoria RAM", st, lvl, Val("ram", "Capacidad total").Split(new[] { "  " }, StringSplitOptions.None)[0] + " " + Val("ram", "Tipo") + chTag,
                esc.RamInfo != null ? Fmt.Corto(Val("ram", "Formato")) + " · " + memFreq : "");

            // --- Almacenamiento ---
            var discos = esc.Discos.Where(x => !x.Externo).ToList();
            // The chip follows the level Niveles.Peor returns for all internal disks, while the
            // main line describes only the first internal disk and adds (+N) for the others; three
            // disks give (+2).
            string dkLvl = Niveles.Peor(discos.Select(x => x.Nivel));
            var dsk = discos.FirstOrDefault();
            string dkTipo = dsk == null ? "" : dsk.Tipo == "HDD" ? "Disco mecánico" : (dsk.Bus == "NVMe" || Rx.Es(dsk.Enlace, "PCIe|NVMe")) ? "SSD NVMe" : "SSD";
            string dkPri = dsk != null ? dkTipo + " " + dsk.Cap + (discos.Count > 1 ? " (+" + (discos.Count - 1) + ")" : "") : "Sin datos";
            // Remaining life is appended to the detail only when its value starts with digits.
            string vida = Val("disco", "Vida útil restante");
            card("Almacenamiento", dkLvl == "ok" ? "Correcto" : dkLvl == "warn" ? "Revisar" : dkLvl == "bad" ? "Falla" : "Sin datos", dkLvl, dkPri,
                (dsk != null ? dsk.Modelo + (Rx.M(vida, @"^(\d+)", out m) ? " · vida útil " + m.Groups[1].Value + " %" : "") : ""));

            // --- Batería ---
            if(Dato("bat", "Batería") != null) {
                card("Batería", "No aplica", "info", "Sin batería", "Equipo de escritorio");
            } else {
                string bLvl = Lvl("bat", "Vida útil restante");
                // Captures the leading digits with their percent sign, such as "87 %"; without
                // them the main line reads "Sin datos".
                string vPct = Rx.M(Val("bat", "Vida útil restante"), @"^(\d+\s*%)", out m) ? m.Groups[1].Value : "Sin datos";
                string df = Val("bat", "Capacidad de diseño (nueva)"), fc = Val("bat", "Capacidad actual (carga completa)");
                // An empty battery level falls back to info, so the chip class stays one of the
                // known levels.
                card("Batería", bLvl == "ok" ? "Buena" : bLvl == "warn" ? "Desgastada" : bLvl == "bad" ? "Reemplazar" : "Sin datos", bLvl.Length > 0 ? bLvl : "info",
                    vPct + " de vida útil", (df.Length > 0 && fc.Length > 0) ? df + " de diseño → " + fc + " actuales" : "");
            }

            // --- Placa madre ---
            string placaLvl = Lvl("placa", "Antigüedad estimada");
            string modPlaca = Val("placa", "Modelo del equipo");
            // Uses the board model when the device model is empty or starts with
            // Escaner.NoInformado.
            if(modPlaca.Length == 0 || modPlaca.StartsWith(Escaner.NoInformado)) modPlaca = Val("placa", "Modelo de la placa");
            string antig = Rx.M(Val("placa", "Antigüedad estimada"), @"(\d+)\s*años", out m) ? "Plataforma de ≈ " + m.Groups[1].Value + " años" : "";
            // A trailing parenthesized part is stripped from the name, and the detail is trimmed
            // of spaces and middle dots, so a missing age leaves no leading separator.
            card("Placa madre", placaLvl == "ok" ? "Reciente" : placaLvl == "warn" ? "Edad media" : placaLvl == "bad" ? "Antigua" : "Sin datos", placaLvl.Length > 0 ? placaLvl : "info",
                Rx.Rep(esc.FabPlacaResumen + " " + modPlaca, @"\s*\(.*\)$", "").Trim(), (antig + " · BIOS " + Val("placa", "Versión de BIOS")).Trim(' ', '·'));

            // --- Windows ---
            string actLvl = Lvl("so", "Activación");
            string updLvl = Lvl("so", "Última actualización instalada");
            string wLvl, wChip;
            // For the Windows chip the first matching condition wins. Activation failure outranks
            // an unsupported version, then a missing antivirus, pending updates, a pending
            // restart, two antiviruses and a license to verify; pending updates keep their own
            // warn or bad level.
            if(actLvl == "bad") { wChip = "Sin activar"; wLvl = "bad"; }
            else if(Dato("so", "Soporte de Windows 10") != null) { wChip = "Sin soporte"; wLvl = "warn"; }
            else if(Lvl("so", "Antivirus") == "bad") { wChip = "Sin antivirus"; wLvl = "bad"; }
            else if(updLvl == "warn" || updLvl == "bad") { wChip = "Sin actualizar"; wLvl = updLvl; }
            else if(Lvl("so", "Último reinicio completo") == "warn") { wChip = "Reinicio pendiente"; wLvl = "warn"; }
            else if(Dato("so", "Conflicto de antivirus") != null) { wChip = "2 antivirus"; wLvl = "warn"; }
            else if(actLvl == "warn") { wChip = "Licencia por verificar"; wLvl = "warn"; }
            else { wChip = "Correcto"; wLvl = "ok"; }
            string actTxt = actLvl == "ok" ? "Activado" : actLvl == "bad" ? "No activado" : "Activación por verificar";
            // Takes the first " · "-separated antivirus entry that contains "(activo" and keeps
            // the text before " ("; "A (activo) · B (inactivo)" yields "A", and no match yields
            // null.
            string avName = Val("so", "Antivirus").Split(new[] { " · " }, StringSplitOptions.None).Where(x => x.Contains("(activo")).Select(x => x.Split(new[] { " (" }, StringSplitOptions.None)[0]).FirstOrDefault();
            string osEd = Val("so", "Edición").Replace(" Single Language", "").Trim();
            card("Windows", wChip, wLvl, osEd + " · " + actTxt, "Antivirus " + (avName != null ? avName + " activo" : "no activo") + " · Firewall " + (Lvl("so", "Firewall") == "ok" ? "activo" : "por revisar"));

            // --- Microsoft Office ---
            string offProd = Val("office", "Producto");
            // Falls back to the first numbered product row when there is no single product row;
            // with neither, Office is shown as not installed.
            if(offProd.Length == 0) offProd = Val("office", "Producto 1");
            if(offProd.Length == 0) {
                card("Microsoft Office", "No instalado", "info", "No instalado", "");
            } else {
                var off = Filas("office");
                var offLvls = off.Where(x => x.Prop == "Activación" && x.Grupo != "Licencia sobrante").Select(x => x.Nivel).ToList();
                string offChip, offLvl;
                // Any ok activation row marks Office as activated, even if other products are not.
                if(offLvls.Contains("ok")) { offChip = "Activado"; offLvl = "ok"; }
                else if(offLvls.Contains("bad")) { offChip = "Sin activar"; offLvl = "bad"; }
                else { offChip = "Por verificar"; offLvl = "warn"; }
                var actOk = off.FirstOrDefault(x => x.Prop == "Activación" && x.Nivel == "ok");
                // Shows the last " · "-separated segment of the first ok activation value.
                string actPri = actOk != null ? actOk.Val.Split(new[] { " · " }, StringSplitOptions.None).Last() : "Activación no confirmada";
                card("Microsoft Office", offChip, offLvl, offProd, actPri + (Lvl("office", "Actualizaciones automáticas") == "ok" ? " · actualizaciones automáticas" : ""));
            }

            // --- Seguridad ---
            string sbLvl = Lvl("so", "Secure Boot");
            string tpmLvl = Lvl("so", "TPM");
            // The card counts as protected only when both Secure Boot and TPM are ok, so a missing
            // row for either yields Revisar.
            bool okAll = sbLvl == "ok" && tpmLvl == "ok";
            var segP = new List<string>();
            if(sbLvl.Length > 0) segP.Add(sbLvl == "ok" ? "Secure Boot activo" : "Secure Boot desactivado");
            // The TPM text is the row value with a leading "Versión" replaced by "TPM".
            if(tpmLvl.Length > 0) segP.Add(Rx.Rep(Val("so", "TPM"), "^Versión", "TPM"));
            // BitLocker reads as active only when its value starts with "Activado", so a missing
            // row reads as inactive.
            card("Seguridad", okAll ? "Protegido" : "Revisar", okAll ? "ok" : "warn", string.Join(" · ", segP),
                "BitLocker " + (Val("so", "BitLocker (C:)").StartsWith("Activado") ? "activado" : "desactivado"));

            return t;
        }

        /// <summary>
        /// Renders the full report; Evaluar runs first because it sets LibreC, which Recomendar
        /// reads.
        /// </summary>
        public string Html(string version, string empresa) {
            var ev = Evaluar();
            var rec = Recomendar(ev);
            var card = Tarjetas();

            // The banner depends only on recommendation priorities: any priority 1 gives the
            // attention state, otherwise any priority 2 gives the action state, otherwise good.
            // Info cards are counted in neither card total.
            int conAccion = rec.Count(x => x.Prioridad == 1), conMejora = rec.Count(x => x.Prioridad == 2);
            int okCount = card.Count(x => x.Nivel == "ok"), issues = card.Count(x => x.Nivel == "warn" || x.Nivel == "bad");
            string cls, emo, titulo, txt;
            if(conAccion > 0) { cls = "bd"; emo = "⛔"; titulo = "Requiere atención"; txt = "Se encontraron problemas que conviene resolver pronto para evitar fallas, lentitud o riesgos de seguridad."; }
            else if(conMejora > 0) { cls = "wn"; emo = "⚠\uFE0F"; titulo = "Requiere algunas acciones"; txt = "El equipo funciona, pero hay puntos que conviene atender para mantener su rendimiento y seguridad."; }
            else { cls = "ok"; emo = "✅"; titulo = "En buen estado"; txt = "No se encontraron problemas importantes. Se recomienda mantener las actualizaciones al día."; }

            string modClave = Val("placa", "Modelo del equipo");
            if(modClave.Length == 0 || modClave.StartsWith(Escaner.NoInformado)) modClave = Val("placa", "Modelo de la placa");
            // Uses the same device-model fallback as the board card, prefixed with the board maker
            // summary.
            modClave = Rx.Rep(esc.FabPlacaResumen + " " + modClave, @"\s*\(.*\)$", "").Trim();

            var sb = new StringBuilder();
            // Styles are inlined and the logo is inline SVG, so the page stands alone when printed
            // to PDF.
            sb.Append("<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Reporte E.D.I.T.H. - " + H(Environment.MachineName) + "</title><style>" + EstiloReporte.Css + "</style></head><body>");

            sb.Append("<div class=\"cab\">" + LogoSvg + "<div><h1>E.D.I.T.H.</h1><div class=\"sub\">Reporte de diagnóstico de hardware y software</div></div>");
            // The timestamp is the local time at rendering.
            sb.Append("<div class=\"der\"><b>" + H(Environment.MachineName) + "</b><br>" + H(modClave) + "<br>" + DateTime.Now.ToString("dd-MM-yyyy HH:mm") + "</div></div>");

            sb.Append("<div class=\"estado " + cls + "\"><div class=\"ic\">" + emo + "</div><div><h2>" + titulo + "</h2><p>" + txt + "</p></div><div class=\"cont\">");
            sb.Append("<span class=\"chip c-ok\">" + okCount + " en buen estado</span>");
            if(issues > 0) sb.Append("<span class=\"chip c-warn\">" + issues + " por revisar</span>");
            sb.Append("</div></div>");

            sb.Append("<h3>¿Es suficiente para el uso diario?</h3><div class=\"perf\">");
            // Each verdict draws three bar segments in its level's colour, filling 3 for ok, 2 for
            // warn, 1 for bad and 0 for info.
            foreach(var par in new[] { new[] { "ram", "Memoria RAM" }, new[] { "disco", "Disco" }, new[] { "cpu", "Procesador" } }) {
                var d = ev[par[0]];
                string color = d.Nivel == "ok" ? "#15803D" : d.Nivel == "warn" ? "#B45309" : d.Nivel == "bad" ? "#DC2626" : "#9CA3AF";
                int seg = d.Nivel == "ok" ? 3 : d.Nivel == "warn" ? 2 : d.Nivel == "bad" ? 1 : 0;
                var segmentos = new StringBuilder();
                for(int j = 1; j <= 3; j++) segmentos.Append(j <= seg ? "<i style=\"background:" + color + "\"></i>" : "<i></i>");
                sb.Append("<div class=\"pf\"><small>" + par[1] + "</small><div class=\"v " + d.Nivel + "\">" + H(d.Titulo) + " · " + H(d.Valor) + "</div><div class=\"barra\">" + segmentos + "</div><div class=\"d\">" + H(d.Detalle) + "</div></div>");
            }
            sb.Append("</div>");

            sb.Append("<h3>Recomendaciones</h3>");
            // An empty recommendation list shows a single placeholder row; otherwise the items are
            // numbered from 1.
            if(rec.Count == 0) sb.Append("<div class=\"rec\"><div class=\"n\">✓</div><div><b>Sin acciones pendientes</b><span>Mantener Windows, Office y el antivirus actualizados.</span></div></div>");
            int nRec = 1;
            foreach(var r in rec) {
                // The chip follows priority: 1 is Urgente, 2 is Recomendado and anything else is
                // Sugerido.
                string chip = r.Prioridad == 1 ? "<span class=\"chip c-bad\">Urgente</span>" : r.Prioridad == 2 ? "<span class=\"chip c-warn\">Recomendado</span>" : "<span class=\"chip c-ok\">Sugerido</span>";
                sb.Append("<div class=\"rec\"><div class=\"n\">" + nRec + "</div><div><b>" + H(r.Titulo) + "</b><span>" + H(r.Detalle) + "</span></div>" + chip + "</div>");
                nRec++;
            }

            sb.Append("<h3>Resumen por componente</h3><div class=\"grid\">");
            foreach(var tj in card)
                sb.Append("<div class=\"card\"><div class=\"t\"><small>" + H(tj.Titulo) + "</small><span class=\"chip c-" + tj.Nivel + "\">" + H(tj.Chip) + "</span></div><div class=\"p\">" + H(tj.Principal) + "</div><div class=\"d\">" + H(tj.Detalle) + "</div></div>");
            sb.Append("</div>");

            // The technical table lists every section in orden order, skipping Nota rows and any
            // section that this filter leaves empty.
            sb.Append("<div class=\"salto\"></div><h3>Detalle técnico</h3><table>");
            foreach(var id in orden) {
                var filas = Filas(id).Where(x => x.Prop != "Nota").ToList();
                if(filas.Count == 0) continue;
                sb.Append("<tr class=\"s\"><td colspan=\"2\">" + H(titulos[id][0]) + "</td></tr>");
                string lg = null;
                foreach(var f in filas) {
                    // A group header is printed whenever the group changes, except for the
                    // section's default group from Escaner.GrupoDefecto.
                    if(f.Grupo != lg && f.Grupo != Escaner.GrupoDefecto[id]) sb.Append("<tr class=\"g\"><td colspan=\"2\">" + H(f.Grupo) + "</td></tr>");
                    lg = f.Grupo;
                    // Only the four known levels become a cell class; any other value leaves the
                    // cell unstyled.
                    string cs = (f.Nivel == "ok" || f.Nivel == "warn" || f.Nivel == "bad" || f.Nivel == "info") ? " class=\"" + f.Nivel + "\"" : "";
                    sb.Append("<tr><td>" + H(f.Prop) + "</td><td" + cs + ">" + H(f.Val) + "</td></tr>");
                }
            }
            sb.Append("</table>");

            sb.Append("<div class=\"pie\"><span>Generado por E.D.I.T.H. v" + H(version) + " · Evaluación y Diagnóstico Inteligente de Tecnología y Hardware</span><span>" + H(empresa) + "</span></div>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Plain-text form of the technical rows only, without verdicts, recommendations or cards.
        /// Unlike Html, it keeps Nota rows and prints a bracketed header at every group change, the
        /// default group included.
        /// </summary>
        public string Texto(string version, string empresa) {
            var sb = new StringBuilder();
            sb.AppendLine("E.D.I.T.H. — Evaluación y Diagnóstico Inteligente de Tecnología y Hardware");
            sb.AppendLine("Equipo: " + Environment.MachineName);
            sb.AppendLine("Fecha: " + DateTime.Now.ToString("dd-MM-yyyy HH:mm"));
            foreach(var id in orden) {
                var filas = Filas(id);
                if(filas.Count == 0) continue;
                sb.AppendLine();
                sb.AppendLine(new string('=', 70));
                sb.AppendLine(titulos[id][0].ToUpper());
                sb.AppendLine(new string('=', 70));
                string lg = null;
                foreach(var f in filas) {
                    if(f.Grupo != lg) { sb.AppendLine(); sb.AppendLine("[" + f.Grupo + "]"); lg = f.Grupo; }
                    // Property names are left-aligned in a 36-character column; longer names push
                    // the colon right rather than being cut.
                    sb.AppendLine(string.Format("{0,-36}: {1}", f.Prop, f.Val));
                }
            }
            sb.AppendLine();
            sb.AppendLine(new string('-', 70));
            sb.AppendLine("Reporte generado por E.D.I.T.H. v" + version);
            sb.AppendLine("Desarrollado por " + empresa);
            return sb.ToString();
        }

        // --- Generación del PDF con Edge ---

        public static string BuscarEdge() {
            // Checks the 32-bit and 64-bit program folders and then the per-user install,
            // returning the first msedge.exe that exists, or null.
            string c1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
            string c2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe");
            string c3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe");
            return new[] { c1, c2, c3 }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Prints HTML to PDF with headless Edge. It returns false when Edge is missing, when the
        /// output is absent or empty, or when any step throws.
        /// </summary>
        public static bool CrearPdf(string html, string destino) {
            string edge = BuscarEdge();
            // Un perfil propio por invocación evita conflictos con instancias abiertas y el bloqueo de Singleton.
            int pid = Process.GetCurrentProcess().Id;
            // Temporary names include the process id, so simultaneous runs do not collide and
            // LimpiarResiduos can match leftovers by prefix.
            string rutaHtml = Path.Combine(Path.GetTempPath(), "EDITH_reporte_" + pid + ".html");
            string userdir = Path.Combine(Path.GetTempPath(), "EDITH_edge_" + pid);
            try {
                // Returning here still runs the finally cleanup.
                if(edge == null) return false;
                // Written as UTF-8 with a byte-order mark, matching the page's charset
                // declaration.
                File.WriteAllText(rutaHtml, html, new UTF8Encoding(true));
                // Deleting an old file first makes the existence check at the end reflect this run
                // only.
                if(File.Exists(destino)) File.Delete(destino);
                // Edge receives the page as a file URI.
                string uri = new Uri(rutaHtml).AbsoluteUri;
                string argumentos = "--headless --disable-gpu --no-first-run --no-default-browser-check --disable-extensions --no-pdf-header-footer " +
                    "--user-data-dir=\"" + userdir + "\" --print-to-pdf=\"" + destino + "\" \"" + uri + "\"";
                var psi = new ProcessStartInfo(edge, argumentos) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                using(var p = Process.Start(psi)) {
                    // Waits up to 60 seconds and then kills Edge; a failed kill is ignored, and
                    // the result is judged by the output file alone.
                    if(!p.WaitForExit(60000)) { try { p.Kill(); } catch { } }
                }
                // Short pause before the output file is checked.
                System.Threading.Thread.Sleep(400);
                // A non-empty output file counts as success; the exit code is not inspected.
                return File.Exists(destino) && new FileInfo(destino).Length > 0;
            } catch { return false;
            } finally {
                // Cleanup failures are swallowed, so they never change the returned result.
                try {
                    if(File.Exists(rutaHtml)) File.Delete(rutaHtml);
                } catch {
                }
                try {
                    if(Directory.Exists(userdir)) Directory.Delete(userdir, true);
                } catch {
                }
            }
        }

        /// <summary>
        /// Deletes leftovers from earlier runs in the temp folder: XML files matching the battery
        /// patterns, report HTML files and Edge profile folders with the prefixes used above. Each
        /// failure is ignored individually, so one locked file does not stop the rest.
        /// </summary>
        public static void LimpiarResiduos() {
            try {
                string tmp = Path.GetTempPath();
                foreach(var patron in new[] { "EDITH_bateria_*.xml", "diag_bateria*.xml", "EDITH_reporte_*.html" })
                    foreach(var f in Directory.GetFiles(tmp, patron)) {
                        try {
                            File.Delete(f);
                        } catch {
                        }
                    }
                foreach(var d in Directory.GetDirectories(tmp, "EDITH_edge_*")) {
                    try {
                        Directory.Delete(d, true);
                    } catch {
                    }
                }
            } catch {
            }
        }
    }
}
