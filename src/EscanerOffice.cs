using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Edith
{
    public partial class Escaner
    {
        // ===================== Microsoft Office =====================

        private const string ClaveClickToRun = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";

        private static readonly Dictionary<string, string> EdicionesOffice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ProPlus", "Profesional Plus" }, { "Pro", "Profesional" }, { "Professional", "Profesional" }, { "Std", "Estándar" },
            { "Standard", "Estándar" }, { "HomeBusiness", "Hogar y Empresas" }, { "HomeStudent", "Hogar y Estudiantes" },
            { "O365ProPlus", "Apps para empresas" }, { "O365Business", "Apps para negocios" }, { "O365HomePrem", "Personal o Familia" }
        };

        private static readonly string[] EstadosLicencia =
        {
            "Sin licencia", "Activado", "Período de gracia", "Período de gracia adicional", "Licencia no original", "Notificación", "Período de gracia extendido"
        };

        /// <summary>
        /// Productos de Click-to-Run con su licencia de Office en WMI, emparejados por familia y
        /// año; las licencias sin producto instalado van al grupo "Licencia sobrante".
        /// </summary>
        private void EscanearOffice()
        {
            const string g = "Microsoft Office";
            var ids = (ValorClickToRun("ProductReleaseIds") ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
            var licencias = Wmi.Q("SoftwareLicensingProduct", null,
                "ApplicationId = '0ff1ce15-a989-479d-af46-f275c6370663' AND PartialProductKey IS NOT NULL");
            var usadas = new HashSet<ManagementBaseObject>();
            for (int i = 0; i < ids.Count; i++)
            {
                string familia;
                Agregar("office", g, ids.Count == 1 ? "Producto" : "Producto " + (i + 1), NombreOffice(ids[i], ValorClickToRun("VersionToReport"), out familia));
                var suyas = licencias.Where(l => string.Equals(FamiliaLicencia(Wmi.S(l, "Name")), familia, StringComparison.OrdinalIgnoreCase)).ToList();
                usadas.UnionWith(suyas);
                var lic = suyas.OrderBy(l => Wmi.L(l, "LicenseStatus") == 1 ? 0 : 1).FirstOrDefault();
                if (lic == null) Agregar("office", g, "Activación", "No se encontró su licencia", "warn");
                else Agregar("office", g, "Activación", Activacion(lic), Wmi.L(lic, "LicenseStatus") == 1 ? "ok" : "bad");
            }
            if (ids.Count > 0)
            {
                var act = ValorClickToRun("UpdatesEnabled");
                bool? si = act == null ? (bool?)null : act.Equals("True", StringComparison.OrdinalIgnoreCase);
                Agregar("office", g, "Actualizaciones automáticas", si == null ? null : si.Value ? "Activadas" : "Desactivadas",
                    si == null ? "info" : si.Value ? "ok" : "warn");
            }
            // En "warn" aunque esté activada: Tarjetas toma la primera activación "ok" de la pestaña.
            foreach (var l in licencias.Where(x => !usadas.Contains(x)))
                Agregar("office", "Licencia sobrante", "Activación", Activacion(l), "warn");
        }

        /// <summary>"Activado · nombre (canal)", o "No activado (estado) · nombre (canal)".</summary>
        private static string Activacion(ManagementBaseObject l)
        {
            long st = Wmi.L(l, "LicenseStatus");
            var canal = Rx.Rep(Wmi.S(l, "Description"), @"^[^,]*,\s*|\s*channel$", "");
            return (st == 1 ? "Activado" : "No activado (" + (st >= 0 && st < EstadosLicencia.Length ? EstadosLicencia[st] : "estado " + st) + ")")
                + " · " + Wmi.S(l, "Name") + (canal.Length > 0 ? " (" + canal + ")" : "");
        }

        /// <summary>
        /// Nombre legible de un id de Click-to-Run (ProPlus2021Volume: "Office LTSC Profesional
        /// Plus 2021") y su familia para emparejar licencias: "O365", o familia y año en dos
        /// cifras ("21", "Visio21"). Sin año en el id es la versión 2016.
        /// </summary>
        private static string NombreOffice(string id, string version, out string familia)
        {
            Match m;
            if (!Rx.M(id, @"^(O365|Visio|Project)?(\D+?)(\d{4})?(Retail|Volume)$", out m)) { familia = id; return id; }
            string fam = m.Groups[1].Value, ed = m.Groups[2].Value, anio = m.Groups[3].Success ? m.Groups[3].Value : "2016";
            bool m365 = fam.Equals("O365", StringComparison.OrdinalIgnoreCase);
            familia = m365 ? "O365" : fam + anio.Substring(2);
            string edicion;
            if (!EdicionesOffice.TryGetValue((m365 ? "O365" : "") + ed, out edicion)) edicion = ed;
            if (m365) return "Microsoft 365 " + edicion + (string.IsNullOrEmpty(version) ? "" : " (versión " + version + ")");
            bool ltsc = m.Groups[4].Value.Equals("Volume", StringComparison.OrdinalIgnoreCase) && int.Parse(anio) >= 2021;
            return (fam.Length > 0 ? fam : "Office") + (ltsc ? " LTSC " : " ") + edicion + " " + anio;
        }

        /// <summary>Familia de una licencia por su nombre ("Office 21, Office21VisioPro2021VL..." da "Visio21").</summary>
        private static string FamiliaLicencia(string nombre)
        {
            Match m;
            if (Rx.Es(nombre, "O365")) return "O365";
            var fam = Rx.M(nombre, @"Visio|Project", out m) ? m.Value : "";
            return Rx.M(nombre, @"^Office\s*(\d\d)", out m) ? fam + m.Groups[1].Value : null;
        }

        /// <summary>Valor de la configuración de Click-to-Run; null si no hay dato.</summary>
        private static string ValorClickToRun(string nombre)
        {
            var v = Registro(ClaveClickToRun, nombre);
            return v == null ? null : v.ToString();
        }
    }
}
