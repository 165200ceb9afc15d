/*
 * Checks that the report built from a scanned desktop shows each tab's groups. In HTML a group is
 * a "g" row with an encoded title, in plain text a bracketed heading, and the text also carries
 * the credit line.
 */
using Xunit;

namespace Edith.Tests
{
    public class InformePruebas
    {
        [Fact]
        public void ElReporteLlevaElDetalleDeCadaPestanaConSusGrupos()
        {
            var m = Maquina.Escanear("escritorio");
            string html = m.Inf.Html(Info.Version, Info.Empresa), texto = m.Inf.Texto(Info.Version, Info.Empresa);
            Assert.Contains("<tr class=\"g\"><td colspan=\"2\">" + System.Net.WebUtility.HtmlEncode("Módulo 2") + "</td></tr>", html);
            Assert.DoesNotContain("<td colspan=\"2\">Memoria</td>", html);
            Assert.Contains("[Módulo 2]", texto);
            Assert.Contains("Desarrollado por " + Info.Empresa, texto);
        }
    }
}
