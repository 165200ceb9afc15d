/*
 * Office tests create the Click-to-Run configuration key only when a product list is given, and
 * describe licences as SoftwareLicensingProduct sections. They then check the Microsoft Office
 * card, the office tab and how many recommendations mention Office.
 */
using System.Linq;
using Xunit;

namespace Edith.Tests
{
    public class OfficePruebas
    {
        [Theory]
        [InlineData("ProPlus2021Volume", "Office 21, Office21ProPlus2021VL_KMS_Client_AE edition=1", "Activado", "Office LTSC Profesional Plus 2021", null)]
        [InlineData("O365ProPlusRetail", "Office 16, Office16O365ProPlusR_Subscription1 edition=5", "Sin activar", "Microsoft 365 Apps para empresas (versión 16.0.17328.20184)", "Activar Microsoft Office")]
        [InlineData("HomeBusiness2019Retail,VisioPro2021Volume", "Office 19, Office19HomeBusiness2019R_Retail edition=1;Office 15, OfficeProPlusVL_KMS_Client edition=1",
            "Activado", "Office Hogar y Empresas 2019", "Eliminar la licencia sobrante de Office")]
        [InlineData(null, "", "No instalado", null, null)]
        public void LaTarjetaYLasRecomendacionesDeOfficeSiguenASusLicencias(string ids, string licencias, string chip, string producto, string rec)
        {
            // A null resource is allowed in using, so the null row gets no registry key at all.
            // UpdatesEnabled is True only for activated rows, which drives the ok or warn level
            // checked below.
            using (ids == null ? null : Maquina.Registro(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", k =>
            {
                k.SetValue("ProductReleaseIds", ids);
                k.SetValue("VersionToReport", "16.0.17328.20184");
                k.SetValue("UpdatesEnabled", chip == "Activado" ? "True" : "False");
            }))
            {
                // The leading header with no properties removes the base file's licences even when
                // the list is empty. Each ";"-separated "Name=Status" entry becomes its own
                // section, with the text before "=" as Name and the text after it as
                // LicenseStatus.
                var m = Maquina.Escanear("notebook", "[root\\cimv2 SoftwareLicensingProduct]\n" + string.Concat(licencias.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => "[root\\cimv2 SoftwareLicensingProduct]\nApplicationId = 0ff1ce15-a989-479d-af46-f275c6370663\nPartialProductKey = ABCDE\nName = "
                        + l.Split('=')[0] + "\nLicenseStatus = " + l.Split('=')[1] + "\n")));
                var t = m.Tarjeta("Microsoft Office");
                Assert.Equal(chip, t.Chip);
                Assert.Equal(producto ?? "No instalado", t.Principal);
                var recs = m.Recomendaciones().Where(x => x.Contains("Office")).ToList();
                Assert.Equal(rec == null ? 0 : 1, recs.Count);
                if (rec != null) Assert.Equal(rec, recs[0]);
                if (chip == "Activado") Assert.Equal(licencias.Split('=')[0] + " · actualizaciones automáticas", t.Detalle);
                if (ids == null) Assert.False(m.R.Datos.ContainsKey("office"));
                else Assert.Equal(chip == "Activado" ? "ok" : "warn", m.Nivel("office", "Actualizaciones automáticas"));
                if (ids != null && ids.Contains(","))
                {
                    Assert.Equal("Visio LTSC Profesional 2021", m.Val("office", "Producto 2"));
                    // Two products give two Activación rows, and the second of them is expected at
                    // warn.
                    Assert.Equal("warn", m.R.Datos["office"].Where(f => f.Prop == "Activación").ElementAt(1).Nivel);
                }
            }
        }
    }
}
