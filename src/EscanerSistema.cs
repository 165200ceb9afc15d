/*
 * Reads battery wear and charging rate, then the state of Windows, from WMI queries and the
 * registry. The Windows checks cover activation, antivirus, firewall, updates, reboot, Secure
 * Boot, TPM and BitLocker, plus the Windows 11 requirements on Windows 10. Each finding goes to
 * Agregar as a row with a tab key, a group, a property, a value and, where graded, a level of
 * "ok", "warn", "bad" or "info". EscanearSistema also reads CpuInfo, RamInfo and Discos from the
 * shared Escaner state and treats them as possibly null or empty. FechaParche and Registro turn
 * raw patch dates and registry lookups into nullable values, so a missing datum becomes
 * NoInformado or an "info" row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Edith
{
    public partial class Escaner
    {
        // ===================== Batería =====================

        private void EscanearBateria()
        {
            // With no Win32_Battery instance the method adds one row and stops. Design and
            // full-charge capacities are summed over all instances, so a machine with two packs is
            // judged as one battery.
            const string g = "Batería";
            if (Wmi.Q("Win32_Battery").Count == 0) { Agregar("bat", g, "Batería", "No se detectó batería"); return; }
            double diseno = Wmi.Q("BatteryStaticData", "root\\wmi").Sum(x => Wmi.D(x, "DesignedCapacity"));
            double completa = Wmi.Q("BatteryFullChargedCapacity", "root\\wmi").Sum(x => Wmi.D(x, "FullChargedCapacity"));
            Agregar("bat", g, "Capacidad de diseño (nueva)", Wh(diseno));
            Agregar("bat", g, "Capacidad actual (carga completa)", Wh(completa));
            // Remaining life is full-charge capacity over design capacity, capped at 100 %. For
            // example, 42000 over 50000 mWh gives 0.84, so 84 % and "ok", while 30000 gives 60 %
            // and "warn". If either total is zero, vida is -1, the value is null and the level is
            // "info".
            int vida = diseno > 0 && completa > 0 ? (int)Math.Round(Math.Min(completa / diseno, 1) * 100) : -1;
            Agregar("bat", g, "Vida útil restante", vida >= 0 ? vida + " %" : null, vida >= 80 ? "ok" : vida >= 50 ? "warn" : vida >= 0 ? "bad" : "info");

            var st = Wmi.Q("BatteryStatus", "root\\wmi");
            // The charger check needs live status rows and a design capacity, because the expected
            // rate is derived from that capacity.
            if (st.Count == 0 || diseno <= 0) return;
            // Charge rate and remaining capacity are summed across all status instances, the same
            // way the capacities were summed above.
            double tasa = st.Sum(x => Wmi.D(x, "ChargeRate")), resto = st.Sum(x => Wmi.D(x, "RemainingCapacity"));
            // Por encima del 80 % la carga se hace lenta a propósito: no dice nada del cargador.
            string motivo = !st.Any(x => Wmi.B(x, "PowerOnline")) ? "el cargador no está conectado"
                : !st.Any(x => Wmi.B(x, "Charging")) ? "la batería no se está cargando"
                : tasa <= 0 ? "el equipo no informa la velocidad de carga"
                : resto >= 0.8 * (completa > 0 ? completa : diseno) ? "la batería está casi llena" : null;
            // Un cargador adecuado carga una batería por debajo del 80 % a 0,3 C o más (en mW,
            // 0,3 veces la capacidad de diseño en mWh): menos indica que entrega poca potencia.
            double esperada = 0.3 * diseno;
            // The first matching reason wins: no AC power, then not charging, then no reported
            // rate, then at least 80 % of full charge (or of design capacity when the full-charge
            // total is zero). Only when no reason applies is the rate graded. With a 50000 mWh
            // design, 15.0 W is expected, 9.0 W is at least half so it is "warn", and anything
            // under 7.5 W is "bad".
            if (motivo != null) Agregar("bat", g, "Diagnóstico del cargador", "Sin evaluar: " + motivo);
            else Agregar("bat", g, "Diagnóstico del cargador", "Carga a " + Watts(tasa) + " (se esperan " + Watts(esperada) + " o más)",
                tasa >= esperada ? "ok" : tasa >= esperada / 2 ? "warn" : "bad");
        }

        /// <summary>
        /// Divides mWh by 1000 and formats one decimal in the current culture. Zero or negative
        /// capacity returns null rather than "0.0 Wh".
        /// </summary>
        private static string Wh(double mwh) { return mwh > 0 ? (mwh / 1000).ToString("N1") + " Wh" : null; }

        /// <summary>
        /// Has no zero check, unlike Wh, so 0 mW formats as zero watts. It is only called after the
        /// rate was found positive or for the expected rate.
        /// </summary>
        private static string Watts(double mw) { return (mw / 1000).ToString("N1") + " W"; }

        // ===================== Sistema operativo =====================

        private void EscanearSistema()
        {
            const string g = "Windows";
            // The single operating-system instance supplies both the edition caption here and the
            // last boot time further down.
            var os = Wmi.Uno("Win32_OperatingSystem");
            string edicion = Wmi.S(os, "Caption");
            Agregar("so", g, "Edición", edicion);

            // --- activación ---
            var lic = Wmi.Q("SoftwareLicensingProduct", null, "ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL");
            // Prefers a licensed product (LicenseStatus 1) and otherwise takes the first one. With
            // no product the row is NoInformado; with one that is not licensed, "No activado".
            var prod = lic.FirstOrDefault(x => Wmi.L(x, "LicenseStatus") == 1) ?? lic.FirstOrDefault();
            if (prod == null) Agregar("so", g, "Activación", NoInformado);
            else if (Wmi.L(prod, "LicenseStatus") != 1) Agregar("so", g, "Activación", "No activado", "bad");
            else if (Rx.Es(Wmi.S(prod, "Description"), "VOLUME_KMSCLIENT") && !Wmi.B(Wmi.Uno("Win32_ComputerSystem"), "PartOfDomain"))
                Agregar("so", g, "Activación", "Activado por KMS en un equipo fuera de dominio", "warn");
            else Agregar("so", g, "Activación", "Activado", "ok");

            // --- antivirus: bit 0x1000 del estado = activo, bit 0x10 = firmas desactualizadas ---
            var avs = Wmi.Q("AntiVirusProduct", "root\\SecurityCenter2");
            // Only products with the active bit set count as active. The outdated bit is checked
            // only among these, both for the level and for each product's label.
            var activos = avs.Where(x => (Wmi.L(x, "productState") & 0x1000) != 0).ToList();
            string avTxt = string.Join(" · ", avs.Select(x =>
            {
                long e = Wmi.L(x, "productState");
                return Wmi.S(x, "displayName") + ((e & 0x1000) == 0 ? " (inactivo)" : (e & 0x10) != 0 ? " (activo, desactualizado)" : " (activo, actualizado)");
            }));
            // The level is "info" with no product listed, "bad" when none is active, "warn" when
            // any active one is outdated, and "ok" otherwise. The text still lists every product,
            // inactive ones included.
            Agregar("so", g, "Antivirus", avTxt, avs.Count == 0 ? "info" : activos.Count == 0 ? "bad"
                : activos.Any(x => (Wmi.L(x, "productState") & 0x10) != 0) ? "warn" : "ok");
            // Two or more products with the active bit set add a separate warning row.
            if (activos.Count > 1) Agregar("so", g, "Conflicto de antivirus", activos.Count + " antivirus activos a la vez", "warn");

            // --- firewall ---
            var perfiles = Wmi.Q("MSFT_NetFirewallProfile", "root\\StandardCimv2");
            // Collects the names of profiles whose Enabled value is 0. Profiles with any other
            // value count as enabled.
            var apagados = perfiles.Where(x => Wmi.L(x, "Enabled") == 0).Select(x => Wmi.S(x, "Name")).ToList();
            if (perfiles.Count == 0) Agregar("so", g, "Firewall", NoInformado);
            else if (apagados.Count > 0) Agregar("so", g, "Firewall", "Desactivado en: " + string.Join(", ", apagados), "warn");
            else Agregar("so", g, "Firewall", "Activado en todos los perfiles", "ok");

            // --- actualizaciones y reinicio ---
            var hoy = DateTime.Now;
            // Unparsed dates are null, and a lifted comparison with null is false, so they drop
            // out along with future dates. Max over nullable values then yields null when nothing
            // is left.
            var ultima = Wmi.Q("Win32_QuickFixEngineering").Select(x => FechaParche(Wmi.S(x, "InstalledOn"))).Where(x => x <= hoy).Max();
            int dias = ultima.HasValue ? (int)(hoy - ultima.Value).TotalDays : -1;
            // Days are whole days since the newest patch. 30 days is "ok", 60 is "warn" and 120 is
            // "bad"; with no usable date, dias is -1, the value is null and the level is "info".
            Agregar("so", g, "Última actualización instalada", ultima.HasValue ? ultima.Value.ToString("dd-MM-yyyy") + " (hace " + dias + " días)" : null,
                dias > 90 ? "bad" : dias > 45 ? "warn" : dias >= 0 ? "ok" : "info");

            var arranque = Wmi.Fecha(os, "LastBootUpTime");
            // Registro without a value name returns true when the key exists. The existence of
            // either key therefore marks a pending reboot.
            bool pendiente = Registro(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") != null
                || Registro(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") != null;
            // The age in days is truncated, so a boot 30 hours ago shows 1 day.
            string arrTxt = arranque.HasValue ? arranque.Value.ToString("dd-MM-yyyy HH:mm") + " (hace " + (int)(hoy - arranque.Value).TotalDays + " días)" : NoInformado;
            Agregar("so", g, "Último reinicio completo", pendiente ? arrTxt + " · actualizaciones esperando un reinicio" : arrTxt, pendiente ? "warn" : "info");

            // --- arranque seguro, TPM y BitLocker ---
            int firmware = 0; // 1 = BIOS heredada, 2 = UEFI
            // Any failure or false return leaves firmware at 0, meaning unknown. Only the value 1
            // is treated specially below.
            try { if (!Cfg.GetFirmwareType(out firmware)) firmware = 0; } catch { firmware = 0; }
            // The registry value must be a DWORD for the as-cast to succeed; any other type, a
            // missing value or a read error leaves sb null.
            var sb = Registro(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") as int?;
            // Unknown firmware (0) with the flag set to 1 still counts as active. Only legacy BIOS
            // (1) overrides the registry.
            bool sbActivo = sb == 1 && firmware != 1;
            if (firmware == 1) Agregar("so", g, "Secure Boot", "Desactivado (BIOS heredada, sin UEFI)", "warn");
            else if (sb == null) Agregar("so", g, "Secure Boot", NoInformado);
            else Agregar("so", g, "Secure Boot", sbActivo ? "Activado" : "Desactivado", sbActivo ? "ok" : "warn");

            var tpm = Wmi.Uno("Win32_Tpm", "root\\cimv2\\Security\\MicrosoftTpm");
            // Keeps the text before the first comma of the specification list. For example, "2.0,
            // 0, 1.59" gives "2.0".
            string tpmVer = Wmi.S(tpm, "SpecVersion").Split(',')[0].Trim();
            bool tpmOn = Wmi.B(tpm, "IsEnabled_InitialValue") && Wmi.B(tpm, "IsActivated_InitialValue");
            // TPM 2.0 counts only when the chip is both enabled and activated and its first listed
            // version starts with "2.".
            bool tpm2 = tpmOn && tpmVer.StartsWith("2.");
            if (tpm == null) Agregar("so", g, "TPM", "Sin TPM o desactivado en la BIOS", "warn");
            else Agregar("so", g, "TPM", "Versión " + (tpmVer.Length > 0 ? tpmVer : "desconocida") + (tpmOn ? "" : " (desactivado)"), tpm2 ? "ok" : "warn");

            var vol = Wmi.Uno("Win32_EncryptableVolume", "root\\cimv2\\Security\\MicrosoftVolumeEncryption", "DriveLetter = 'C:'");
            // Only ProtectionStatus 1 counts as protected. A missing C: volume gives NoInformado
            // with level "info", the same level used for "Desactivado".
            bool bl = Wmi.L(vol, "ProtectionStatus") == 1;
            Agregar("so", g, "BitLocker (C:)", vol == null ? NoInformado : bl ? "Activado" : "Desactivado", bl ? "ok" : "info");

            // --- Windows 10: fin del soporte y requisitos de Windows 11 ---
            if (!Rx.Es(edicion, @"Windows 10\b")) return;
            // Reached only when the caption contains "Windows 10" as a whole word; every other
            // edition returned above.
            Agregar("so", g, "Soporte de Windows 10", "Finalizó el 14-10-2025: ya no recibe actualizaciones de seguridad", "warn");
            var fallas = new List<string>();
            var gen = CpuInfo != null ? Generacion(CpuInfo.Nombre) : null;
            // The processor fails when its generation is unknown or when W11 is anything but true,
            // with a different label for each case.
            if (gen == null || gen.W11 != true) fallas.Add(gen == null ? "procesador no reconocido" : "procesador no admitido");
            if (!tpm2) fallas.Add("sin TPM 2.0");
            if (!sbActivo) fallas.Add("sin UEFI con Secure Boot");
            // Each requirement adds one label, and a null input is reported as not informed rather
            // than as failing the threshold.
            if (RamInfo == null || RamInfo.TotalGB < 4) fallas.Add(RamInfo == null ? "RAM no informada" : "menos de 4 GB de RAM");
            // Discos pone primero los internos y entre ellos el del sistema
            var disco = Discos.FirstOrDefault(x => !x.Externo);
            // Only the first internal disk is measured, so a larger second internal disk does not
            // change the result.
            if (disco == null || disco.GB < 64) fallas.Add(disco == null ? "disco no informado" : "disco de menos de 64 GB");
            // With no labels the row is "ok"; otherwise it lists every unmet requirement joined by
            // commas and is "warn".
            Agregar("so", g, "Actualizar a Windows 11", fallas.Count == 0 ? "Compatible: cumple los requisitos de Windows 11" : "No compatible: " + string.Join(", ", fallas),
                fallas.Count == 0 ? "ok" : "warn");
        }

        /// <summary>
        /// Fecha de instalación de un parche: WMI la da como "M/d/yyyy", según el equipo también
        /// "d/M/yyyy", "yyyyMMdd" o un FILETIME en hexadecimal. Null si no se entiende.
        /// </summary>
        private static DateTime? FechaParche(string s)
        {
            DateTime f;
            // The formats are tried in order, so an ambiguous "3/4/2023" parses as month first. A
            // null string also fails this parse.
            if (DateTime.TryParseExact(s, new[] { "M/d/yyyy", "d/M/yyyy", "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out f)) return f;
            // A 16-character string is read as a hexadecimal FILETIME and converted to local time.
            // Other lengths, bad hex and a null string (whose Length throws) all end in null.
            try { if (s.Length == 16) return DateTime.FromFileTime(Convert.ToInt64(s, 16)); } catch { }
            return null;
        }

        /// <summary>
        /// Valor de HKLM en la vista de 64 bits, o true si existe la clave cuando no se pide un
        /// valor. Null si no está o no se puede leer.
        /// </summary>
        private static object Registro(string ruta, string nombre = null)
        {
            try
            {
                // Opening the 64-bit view lets a 32-bit process read the same keys as a 64-bit
                // one. A missing value name returns null from GetValue, and any exception also
                // yields null.
                using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = b.OpenSubKey(ruta))
                    return k == null ? null : nombre == null ? true : k.GetValue(nombre);
            }
            catch { return null; }
        }
    }
}
