/*
 * Reads the motherboard and storage sections of the scan. The motherboard step combines
 * Win32_ComputerSystem, Win32_BaseBoard and Win32_BIOS, and dates the board from CpuInfo when the
 * processor step set a year. The storage step lists physical disks from the Storage namespace and
 * joins each with its reliability counters by DeviceId. For NVMe disks it also joins
 * Win32_DiskDrive by index to read the PCIe link through cfgmgr32. Each disk is added to Discos
 * and shown as its own group, internal disks first. DiscoSistema and LibreC answer single
 * questions about drive C:.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Edith
{
    public partial class Escaner
    {
        // ===================== Placa madre =====================

        private void EscanearPlaca()
        {
            const string g = "Placa madre";
            var cs = Wmi.Uno("Win32_ComputerSystem");
            var bb = Wmi.Uno("Win32_BaseBoard");
            var bios = Wmi.Uno("Win32_BIOS");
            // modelo may be null, which the ?? below relies on; it then shows as not reported.
            string modelo = Fmt.LimpiarModelo(Fmt.Limpiar(Wmi.S(cs, "Model")));
            string fabPlaca = Fmt.Limpiar(Wmi.S(bb, "Manufacturer")), producto = Fmt.Limpiar(Wmi.S(bb, "Product"));

            // Informe antepone el fabricante al modelo que muestra: el del equipo si lo hay, si
            // no el de la placa; queda vacío si ese modelo ya empieza con el nombre.
            string mostrado = modelo ?? producto;
            // The manufacturer comes from the same source as the displayed model: the system's
            // when a system model exists, else the board's.
            string fab = FabricanteCorto(modelo != null ? Fmt.Limpiar(Wmi.S(cs, "Manufacturer")) : fabPlaca);
            // For example, "ASUSTeK COMPUTER INC." shortens to "ASUS". If the displayed model
            // starts with "ASUS" as a whole word, the summary stays empty.
            FabPlacaResumen = fab.Length > 0 && !Rx.Es(mostrado, "^" + Regex.Escape(fab) + @"\b") ? fab : "";

            Agregar("placa", g, "Modelo del equipo", modelo);
            // With both parts the value reads "product (maker)"; otherwise it is whichever part
            // exists.
            Agregar("placa", g, "Modelo de la placa", producto != null && fabPlaca != null ? producto + " (" + fabPlaca + ")" : producto ?? fabPlaca);
            var fecha = Wmi.Fecha(bios, "ReleaseDate");
            // Version plus release date as dd-MM-yyyy; Trim removes the leading space when the
            // version is empty.
            Agregar("placa", g, "Versión de BIOS", (Wmi.S(bios, "SMBIOSBIOSVersion") + (fecha != null ? " (" + fecha.Value.ToString("dd-MM-yyyy") + ")" : "")).Trim());

            // Prefers the processor launch year, which needs EscanearCpu to have run first, and
            // falls back to the BIOS release year.
            int anio = CpuInfo != null && CpuInfo.Anio > 0 ? CpuInfo.Anio : fecha != null ? fecha.Value.Year : 0;
            if (anio > 0)
            {
                // Clamped at 0 for years ahead of the clock. Up to 4 years is "ok", up to 7 is
                // "warn", and older is "bad".
                int edad = Math.Max(0, DateTime.Now.Year - anio);
                Agregar("placa", g, "Antigüedad estimada", "≈ " + edad + " años", edad <= 4 ? "ok" : edad <= 7 ? "warn" : "bad");
            }
        }

        /// <summary>Nombre corto de un fabricante: su primera palabra, o la sigla conocida.</summary>
        private static string FabricanteCorto(string fab)
        {
            // Takes the first word after splitting on spaces and commas; null input gives an empty
            // string.
            var p = (fab ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // "Hewlett-Packard" gives "HP" and "Micro-Star International" gives "MSI". Any other
            // word only loses trailing dots.
            return Rx.Es(p, "^ASUSTeK") ? "ASUS" : Rx.Es(p, "^Hewlett") ? "HP" : Rx.Es(p, "^Micro-Star") ? "MSI" : p.TrimEnd('.');
        }

        // ===================== Almacenamiento =====================

        private const string NsAlmacenamiento = @"root\Microsoft\Windows\Storage";
        /// <summary>
        /// Indexed by the BusType value; 0 and values past the end map to an empty name. Value 17,
        /// "NVMe", also marks a disk as SSD and triggers the link reading.
        /// </summary>
        private static readonly string[] Buses =
        {
            "", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA",
            "SD", "eMMC", "Virtual", "Virtual", "Storage Spaces", "NVMe", "SCM", "UFS"
        };
        /// <summary>
        /// Used as an alternation inside a word-bounded regex; the match is mapped back to the
        /// spelling written here.
        /// </summary>
        private const string MarcasConocidas = "Samsung|Kingston|Crucial|Toshiba|Kioxia|SanDisk|Seagate|Intel|Micron|SK hynix|Hitachi|HGST|ADATA|Lexar|Transcend|PNY|Patriot|Corsair|Netac|Hikvision";

        private void EscanearDiscos()
        {
            // Queried once; matched to each disk by DeviceId below.
            var fiab = Wmi.Q("MSFT_StorageReliabilityCounter", NsAlmacenamiento);
            var unidades = Wmi.Q("Win32_DiskDrive");
            // Disk number holding C:, or -1 when unknown, which then matches no disk.
            int sis = DiscoSistema();
            // Primero los internos y entre ellos el del sistema: Informe resume el primero.
            var lista = Wmi.Q("MSFT_PhysicalDisk", NsAlmacenamiento).Select(o =>
            {
                int n;
                // A DeviceId that does not parse leaves n at 0.
                int.TryParse(Wmi.S(o, "DeviceId"), out n);
                long bus = Wmi.L(o, "BusType");
                // Bus values 7, 4 and 12 (USB, 1394 and SD in Buses) mark a disk as external. F is
                // null when the disk has no reliability counter.
                return new { O = o, N = n, Bus = bus, Externo = bus == 7 || bus == 4 || bus == 12, F = fiab.FirstOrDefault(x => Wmi.S(x, "DeviceId") == Wmi.S(o, "DeviceId")) };
            }).OrderBy(x => x.Externo).ThenBy(x => x.N != sis).ThenBy(x => x.N).ToList();
            if (lista.Count == 0) { Agregar("disco", "Almacenamiento", "Disco", NoInformado); return; }

            foreach (var x in lista)
            {
                var o = x.O;
                string modelo = Wmi.S(o, "FriendlyName");
                // Falls back to Model when FriendlyName is empty.
                if (modelo.Length == 0) modelo = Wmi.S(o, "Model");
                long mt = Wmi.L(o, "MediaType"), bus = x.Bus, rpm = Wmi.L(o, "SpindleSpeed");
                // MediaType 3 means HDD. MediaType 4, the NVMe bus, or "SSD"/"NVMe" in the name
                // means SSD. Otherwise a real spindle speed (positive and not uint.MaxValue) means
                // HDD, else the type is unknown. GB is decimal (Size / 1e9).
                var d = new InfoDisco
                {
                    Modelo = modelo, Numero = x.N, GB = Wmi.D(o, "Size") / 1e9,
                    Bus = bus > 0 && bus < Buses.Length ? Buses[bus] : "",
                    Externo = x.Externo,
                    Tipo = mt == 3 ? "HDD" : mt == 4 || bus == 17 || Rx.Es(modelo, "SSD|NVMe") ? "SSD" : rpm > 0 && rpm < uint.MaxValue ? "HDD" : "",
                    Marca = MarcaDisco(modelo)
                };
                // 512.1 GB shows as "512 GB" and 2000.4 GB as "2 TB"; a zero size leaves it empty.
                d.Cap = d.GB >= 1000 ? (d.GB / 1000).ToString("0.#") + " TB" : d.GB > 0 ? Math.Round(d.GB) + " GB" : "";
                if (d.Bus == "NVMe")
                    LeerEnlace(Wmi.S(unidades.FirstOrDefault(u => Wmi.L(u, "Index") == x.N), "PNPDeviceID"), d);

                // -1 when HealthStatus is absent, giving level "info" and a not-reported state
                // row.
                long salud = Wmi.Existe(o, "HealthStatus") ? Wmi.L(o, "HealthStatus") : -1;
                string nSalud = salud == 0 ? "ok" : salud == 1 ? "warn" : salud == 2 ? "bad" : "info";
                long desgaste = Wmi.L(x.F, "Wear"), temp = Wmi.L(x.F, "Temperature");
                // Remaining life is shown only for non-HDD disks whose counter reports Wear.
                bool conVida = d.Tipo != "HDD" && Wmi.Existe(x.F, "Wear");
                // Wear of 90 or more is "bad" and 70 or more is "warn". Wear 75 shows "25 %"
                // remaining with "warn".
                string nVida = !conVida ? null : desgaste >= 90 ? "bad" : desgaste >= 70 ? "warn" : "ok";
                // A temperature of 0 or less counts as absent and adds no row. The warning
                // threshold is 55 °C for HDD and 70 °C for any other type.
                string nTemp = temp <= 0 ? null : temp >= (d.Tipo == "HDD" ? 55 : 70) ? "warn" : "ok";
                // Niveles.Peor combines the three checks; any check that does not apply passes
                // null.
                d.Nivel = Niveles.Peor(new[] { nSalud, nVida, nTemp });
                Discos.Add(d);

                // The group falls back to "Disco N" when the disk has no name.
                string g = modelo.Length > 0 ? modelo : "Disco " + d.Numero;
                Agregar("disco", g, "Tipo", (d.Tipo + (d.Bus.Length > 0 ? " (" + d.Bus + ")" : "")).Trim());
                Agregar("disco", g, "Capacidad", d.Cap);
                Agregar("disco", g, "Marca", d.Marca);
                // The disk's own maximum is added only when it differs from the current link, e.g.
                // "PCIe 3.0 x4 (el disco admite PCIe 4.0 x4)".
                if (d.Enlace != null)
                    Agregar("disco", g, "Enlace", d.Enlace + (d.EnlaceDisco != null && d.EnlaceDisco != d.Enlace ? " (el disco admite " + d.EnlaceDisco + ")" : ""));
                if (conVida) Agregar("disco", g, "Vida útil restante", Math.Max(0, 100 - desgaste) + " %", nVida);
                if (nTemp != null) Agregar("disco", g, "Temperatura", temp + " °C", nTemp);
                Agregar("disco", g, "Estado de salud", salud == 0 ? "Correcto" : salud == 1 ? "Advertencia" : salud == 2 ? "Con fallas" : null, nSalud);
            }
        }

        /// <summary>
        /// Marca del disco: la del catálogo en línea, la primera regla del servidor que coincide
        /// con el modelo, o la que nombra el propio modelo.
        /// </summary>
        private static string MarcaDisco(string modelo)
        {
            string m;
            // Tries, in order: the exact catalog entry by ClaveDisco, the first matching server
            // rule, a brand from MarcasConocidas in the name, then a WD prefix or "Western
            // Digital". Otherwise it returns empty.
            if (DiscosEnLinea.TryGetValue(ClaveDisco(modelo), out m)) return m;
            foreach (var r in ReglasDisco)
            {
                if (Rx.EsSeguro(modelo, r.Key)) return r.Value;
            }
            Match k;
            if (Rx.M(modelo, @"\b(" + MarcasConocidas + @")\b", out k))
                return MarcasConocidas.Split('|').First(x => x.Equals(k.Value, StringComparison.OrdinalIgnoreCase));
            return Rx.Es(modelo, @"^WDC?\b|Western Digital") ? "Western Digital" : "";
        }

        /// <summary>
        /// Enlace PCIe del controlador NVMe (el padre del nodo del disco): el actual y el máximo
        /// que admite. Sin cfgmgr32 (fuera de Windows) el disco queda sin enlace.
        /// </summary>
        private static void LeerEnlace(string pnp, InfoDisco d)
        {
            // No PNP id means no link.
            if (pnp.Length == 0) return;
            try
            {
                uint nodo, padre;
                var id = new StringBuilder(200);
                // Any failing cfgmgr32 call, or a parent that is not a PCI device, leaves both
                // links null.
                if (Cfg.CM_Locate_DevNodeW(out nodo, pnp, 0) != 0 || Cfg.CM_Get_Parent(out padre, nodo, 0) != 0
                    || Cfg.CM_Get_Device_IDW(padre, id, id.Capacity, 0) != 0 || !id.ToString().StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
                    return;
                // Property ids 9 and 10 give the current link; 11 and 12 give the maximum.
                d.Enlace = Enlace(padre, 9, 10);
                d.EnlaceDisco = Enlace(padre, 11, 12);
            }
            catch { }
        }

        // DEVPKEY_PciDevice_*LinkSpeed / *LinkWidth: la velocidad es la generación (1 a 5) y el ancho, las líneas.
        private static string Enlace(uint nodo, uint pidVelocidad, uint pidAncho)
        {
            uint gen = PropiedadPci(nodo, pidVelocidad), ancho = PropiedadPci(nodo, pidAncho);
            // Generation 4 with width 4 gives "PCIe 4.0 x4"; a zero in either gives null.
            return gen > 0 && ancho > 0 ? "PCIe " + gen + ".0 x" + ancho : null;
        }

        private static uint PropiedadPci(uint nodo, uint pid)
        {
            var clave = new Cfg.DEVPROPKEY { fmtid = new Guid("3ab22e31-8264-4b4e-9af5-a8d2d8e33e62"), pid = pid };
            var buf = new byte[4];
            uint tipo, tam = 4;
            // Returns 0 unless the call succeeds and writes exactly four bytes, which are read as
            // a UInt32.
            return Cfg.CM_Get_DevNode_PropertyW(nodo, ref clave, out tipo, buf, ref tam, 0) == 0 && tam == 4 ? BitConverter.ToUInt32(buf, 0) : 0;
        }

        /// <summary>Número del disco que contiene C:, o -1 si no se sabe.</summary>
        public static int DiscoSistema()
        {
            // Uses the first partition with drive letter C. Returns -1 when there is none or it
            // lacks DiskNumber.
            var p = Wmi.Q("MSFT_Partition", NsAlmacenamiento).FirstOrDefault(x => Wmi.S(x, "DriveLetter").Equals("C", StringComparison.OrdinalIgnoreCase));
            return p != null && Wmi.Existe(p, "DiskNumber") ? (int)Wmi.L(p, "DiskNumber") : -1;
        }

        /// <summary>Porcentaje libre de C:, o -1 si no se sabe.</summary>
        public static int LibreC()
        {
            var c = Wmi.Uno("Win32_LogicalDisk", null, "DeviceID = 'C:'");
            double tam = Wmi.D(c, "Size");
            // For example, 120 GB free of 480 GB gives 25. A missing or zero Size gives -1.
            return tam > 0 ? (int)Math.Round(Wmi.D(c, "FreeSpace") * 100 / tam) : -1;
        }
    }
}
