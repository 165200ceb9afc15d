/*
 * Builds the memory section from Win32_PhysicalMemory and Win32_PhysicalMemoryArray. Each module
 * becomes an InfoModulo in ModulosRam, with type, brand and a soldered flag, plus its own group of
 * rows. Totals, slot counts, channel hints and speeds are gathered along the way into an InfoRam
 * stored in RamInfo. Type and brand come from SMBIOS values first and the static online rules
 * second. CpuInfo.Portatil, set by the processor step, decides the fallback format and whether the
 * XMP row is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Edith
{
    public partial class Escaner
    {
        // ===================== Memoria RAM =====================

        private static readonly Dictionary<long, string> TiposSmbios = new Dictionary<long, string>
        {
            { 20, "DDR" }, { 21, "DDR2" }, { 24, "DDR3" }, { 26, "DDR4" }, { 27, "LPDDR" },
            { 28, "LPDDR2" }, { 29, "LPDDR3" }, { 30, "LPDDR4" }, { 34, "DDR5" }, { 35, "LPDDR5" }
        };

        private void EscanearRam()
        {
            const string g = "Memoria";
            var mods = Wmi.Q("Win32_PhysicalMemory");
            // With no modules only a placeholder row is added and RamInfo stays null.
            if (mods.Count == 0) { Agregar("ram", g, "Capacidad total", NoInformado); return; }
            bool portatil = CpuInfo != null && CpuInfo.Portatil;
            var R = new InfoRam();
            // Set when a removable module has a form factor other than 8 (DIMM) or 12 (SODIMM).
            // This turns the upgrade verdict into "verificar".
            bool dudoso = false;
            var canales = new List<string>();
            var velocidades = new List<long>();
            long configurada = 0;
            int n = 0;
            foreach (var o in mods)
            {
                string parte = Wmi.S(o, "PartNumber");
                long ff = Wmi.L(o, "FormFactor");
                string ranura = (Wmi.S(o, "DeviceLocator") + " " + Wmi.S(o, "BankLabel")).Trim();
                // Capacity is in binary gigabytes: 8589934592 bytes give 8. The brand from the
                // part number wins over the BIOS manufacturer.
                var m = new InfoModulo
                {
                    Parte = parte,
                    Gb = Wmi.D(o, "Capacity") / (1024.0 * 1024 * 1024),
                    Mts = Wmi.L(o, "Speed"),
                    Tipo = TipoMemoria(Wmi.L(o, "SMBIOSMemoryType"), parte),
                    MarcaBios = MarcaBios(Wmi.S(o, "Manufacturer"))
                };
                m.Marca = MarcaModulo(parte) ?? m.MarcaBios;
                // LPDDR y los encapsulados de montaje superficial van soldados a la placa
                m.Soldado = m.Tipo.StartsWith("LPDDR") || new long[] { 9, 14, 21, 22 }.Contains(ff) || Rx.Es(ranura, "on ?board|soldered");
                dudoso |= !m.Soldado && ff != 8 && ff != 12;
                ModulosRam.Add(m);
                R.TotalGB += m.Gb;
                // Soldered modules count toward NSold and GBSold; removable ones add their size to
                // Caps.
                if (m.Soldado) { R.NSold++; R.GBSold += m.Gb; }
                else R.Caps.Add(m.Gb);
                // Type and format come from the first module that reports them.
                if (R.Tipo == null && m.Tipo.Length > 0) R.Tipo = m.Tipo;
                if (R.Formato == null && (ff == 8 || ff == 12)) R.Formato = ff == 8 ? "DIMM" : "SODIMM";
                if (m.Mts > 0) velocidades.Add(m.Mts);
                // Keeps the highest configured speed across modules.
                configurada = Math.Max(configurada, Wmi.L(o, "ConfiguredClockSpeed"));
                Match c;
                // Reads the channel from the slot text: "ChannelA-DIMM0" gives A, "DIMM_B1" gives
                // B and "BANK 2" gives 2. No match adds null.
                canales.Add(Rx.M(ranura, @"Channel\s*([A-H])\b|\bDIMM[\s_]*([A-H])\d|^([A-H])\d?[\s_-]*DIMM|BANK\s*(\d+)", out c)
                    ? c.Groups.Cast<Group>().Skip(1).First(x => x.Success).Value.ToUpperInvariant() : null);

                string grupo = "Módulo " + ++n;
                Agregar("ram", grupo, "Ranura", (m.Soldado ? "Soldada " : "") + ranura);
                Agregar("ram", grupo, "Capacidad", string.Format("{0:0.#} GB", m.Gb));
                Agregar("ram", grupo, "Número de parte", parte);
                Agregar("ram", grupo, "Marca", m.Marca);
            }
            R.Usadas = mods.Count;
            var arreglos = Wmi.Q("Win32_PhysicalMemoryArray");
            // Slot count and maximum are summed over all arrays. MaxCapacityEx is in kilobytes, so
            // 33554432 becomes 32 GB.
            R.Ranuras = (int)arreglos.Sum(x => Wmi.L(x, "MemoryDevices"));
            // Clamped because the reported modules can outnumber the counted slots.
            R.Libres = Math.Max(0, R.Ranuras - R.Usadas);
            long maxKb = arreglos.Sum(x => Wmi.L(x, "MaxCapacityEx"));
            R.MaxGB = maxKb / (1024.0 * 1024);
            // Without a DIMM or SODIMM code: if every module is soldered the format is "soldada";
            // otherwise the chassis type decides.
            if (R.Formato == null) R.Formato = R.NSold == R.Usadas ? "soldada" : portatil ? "SODIMM" : "DIMM";
            // "no" when every module is soldered or the total already reaches the maximum.
            // "verificar" when slots are unknown or a form factor was doubtful. Otherwise "si".
            R.Ampliacion = R.NSold == R.Usadas || (R.MaxGB > 0 && R.TotalGB >= R.MaxGB) ? "no"
                : R.Ranuras == 0 || dudoso ? "verificar" : "si";
            RamInfo = R;

            var caps = ModulosRam.Select(x => string.Format("{0:0.#} GB", x.Gb)).ToList();
            // Two 8 GB modules give "  (2 × 8 GB)", and 8 plus 4 give "  (8 GB + 4 GB)". A single
            // module adds nothing.
            string detalle = caps.Count < 2 ? "" : caps.Distinct().Count() == 1 ? "  (" + caps.Count + " × " + caps[0] + ")" : "  (" + string.Join(" + ", caps) + ")";
            Agregar("ram", g, "Capacidad total", string.Format("{0:0.#} GB", R.TotalGB) + detalle);
            Agregar("ram", g, "Tipo", R.Tipo);
            Agregar("ram", g, "Formato", R.Formato + (portatil ? " (notebook)" : " (escritorio)"));
            long nominal = velocidades.Count > 0 ? velocidades.Max() : 0;
            // The actual speed is the configured one, else the highest nominal. Mixed module
            // speeds mark the row "warn".
            long actual = configurada > 0 ? configurada : nominal;
            Agregar("ram", g, "Frecuencia", actual > 0 ? actual + " MT/s" + (nominal > actual ? " (nominal " + nominal + " MT/s)" : "") : null,
                velocidades.Distinct().Count() > 1 ? "warn" : "info");
            // One module gives "warn". Any module without a recognised channel gives "info". Two
            // or more distinct channels give "ok", and all in one channel gives "bad".
            string dual = R.Usadas == 1 ? "warn" : canales.Contains(null) ? "info" : canales.Distinct().Count() > 1 ? "ok" : "bad";
            Agregar("ram", g, "Dual Channel", dual == "warn" ? "No (un solo módulo)" : dual == "ok" ? "Sí (" + canales.Distinct().Count() + " canales)"
                : dual == "bad" ? "No: los módulos comparten un canal" : "No se pudo determinar", dual);
            // Shown for desktops only, and only when both speeds are known. A configured speed
            // below nominal reads as the profile being off.
            if (!portatil && nominal > 0 && configurada > 0)
                Agregar("ram", g, "Perfil XMP / DOCP", configurada < nominal ? "Desactivado: funciona a " + configurada + " de " + nominal + " MT/s" : "Velocidad nominal",
                    configurada < nominal ? "warn" : "ok");
            Agregar("ram", g, "Ranuras", R.Ranuras > 0 ? R.Usadas + " de " + R.Ranuras + " en uso" : null);
            Agregar("ram", g, "Máximo admitido", R.MaxGB > 0 ? string.Format("{0:0.#} GB", R.MaxGB) : null);
        }

        /// <summary>Tipo por el código SMBIOS, o por las reglas en línea sobre el número de parte.</summary>
        private static string TipoMemoria(long smbios, string parte)
        {
            string t;
            // An unknown SMBIOS code falls to the first matching rule. With no match, the default
            // pair's null Value becomes an empty string.
            if (TiposSmbios.TryGetValue(smbios, out t)) return t;
            var regla = ReglasMemTipo.FirstOrDefault(x => Rx.EsSeguro(parte, x.Key));
            return regla.Value ?? "";
        }

        /// <summary>Marca por el número de parte: catálogo en línea, luego sus reglas.</summary>
        private static string MarcaModulo(string parte)
        {
            // An empty part number returns null, so EscanearRam uses the BIOS brand.
            if (parte.Length == 0) return null;
            // Catalog keys are trimmed and compared without case.
            var chip = ChipsEnLinea.FirstOrDefault(x => string.Equals(x.Key.Trim(), parte, StringComparison.OrdinalIgnoreCase));
            if (chip.Value != null) return chip.Value;
            // Null when no rule matches.
            return ReglasMemMarca.FirstOrDefault(x => Rx.EsSeguro(parte, x.Key)).Value;
        }

        /// <summary>Marca según el fabricante que informa la BIOS: un código JEDEC o un nombre.</summary>
        private static string MarcaBios(string fabricante)
        {
            var cod = CodigosBios.FirstOrDefault(x => string.Equals(x.Key, fabricante, StringComparison.OrdinalIgnoreCase));
            if (cod.Value != null) return cod.Value;
            // Returns empty for an empty string, a pure hex code not in CodigosBios, or Unknown,
            // Undefined, N/A or NA. Any other name is returned as reported.
            return Rx.Es(fabricante, @"^([0-9A-F]+|Unknown|Undefined|N/?A)?$") ? "" : fabricante;
        }
    }
}
