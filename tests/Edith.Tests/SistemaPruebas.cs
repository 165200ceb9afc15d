/*
 * System tests vary the notebook's Windows, security, battery and update data through WMI sections
 * and registry keys. They check the so and bat tabs, the Windows, Seguridad and Batería cards and
 * the recommendations. Registry keys made with Maquina.Registro are removed when their using block
 * ends.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Edith.Tests
{
    public class SistemaPruebas
    {
        /// <summary>
        /// Shared licence header; each activation case appends LicenseStatus and Description to it.
        /// </summary>
        const string Licencia = "[root\\cimv2 SoftwareLicensingProduct]\nApplicationID = 55c92734-d682-4d71-983e-d6ec3f16059f\nPartialProductKey = X\n";

        [Fact]
        public void UnWindows10CompatibleRecomiendaActualizarAWindows11()
        {
            // Secure Boot must read as enabled for the Windows 11 check to pass, and the key is
            // deleted when the block ends.
            using (Maquina.Registro(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", k => k.SetValue("UEFISecureBootEnabled", 1, RegistryValueKind.DWord)))
            {
                var m = Maquina.Escanear("notebook");
                // 44 Wh current over the 50 Wh design gives 88 %. The Wh values are formatted with
                // N1, so the expected text follows the culture.
                Assert.Equal("88 %", m.Val("bat", "Vida útil restante"));
                Assert.Equal("ok", m.Nivel("bat", "Diagnóstico del cargador"));
                Assert.Equal(50.ToString("N1") + " Wh de diseño → " + 44.ToString("N1") + " Wh actuales", m.Tarjeta("Batería").Detalle);
                Assert.Equal("Windows Defender (activo, actualizado)", m.Val("so", "Antivirus"));
                Assert.StartsWith("Compatible", m.Val("so", "Actualizar a Windows 11"));
                Assert.Contains("Actualizar a Windows 11", m.Recomendaciones());
                var w = m.Tarjeta("Windows");
                Assert.Equal("Sin soporte", w.Chip);
                Assert.Equal("Microsoft Windows 10 Pro · Activado", w.Principal);
                Assert.Equal("Antivirus Windows Defender activo · Firewall activo", w.Detalle);
                var s = m.Tarjeta("Seguridad");
                Assert.Equal("Protegido", s.Chip);
                Assert.Equal("Secure Boot activo · TPM 2.0", s.Principal);
            }
        }

        [Fact]
        public void SinSecureBootNiTpm2NoEsCompatible()
        {
            // SpecVersion lists 1.2 first, which the test expects to count as no TPM 2.0. With no
            // Secure Boot key created, both reasons appear.
            var m = Maquina.Escanear("notebook", "[root\\cimv2\\Security\\MicrosoftTpm Win32_Tpm]\nSpecVersion = 1.2, 2, 3\nIsEnabled_InitialValue = True\nIsActivated_InitialValue = True");
            Assert.Equal("No compatible: sin TPM 2.0, sin UEFI con Secure Boot", m.Val("so", "Actualizar a Windows 11"));
            Assert.Equal("warn", m.Nivel("so", "TPM"));
        }

        [Theory]
        [InlineData("0", "OEM_DM", "True", "bad", "Activar Windows con una licencia válida")]
        [InlineData("1", "VOLUME_KMSCLIENT", "False", "warn", "Verificar la licencia de Windows")]
        [InlineData("1", "VOLUME_KMSCLIENT", "True", "ok", null)]
        public void ActivacionSegunLicenciaYDominio(string estado, string canal, string dominio, string nivel, string recomendacion)
        {
            // Status 0 is bad whatever the channel. A KMS client licence with status 1 is only
            // warn outside a domain, and ok when PartOfDomain is True.
            var m = Maquina.Escanear("notebook", Licencia + "LicenseStatus = " + estado + "\nDescription = Windows, " + canal +
                " channel\n[root\\cimv2 Win32_ComputerSystem]\nPartOfDomain = " + dominio);
            Assert.Equal(nivel, m.Nivel("so", "Activación"));
            if (recomendacion != null) Assert.Contains(recomendacion, m.Recomendaciones());
        }

        [Fact]
        public void DosAntivirusActivosDanConflicto()
        {
            // 266256 = 0x41010: activo con firmas desactualizadas; 393472 = 0x60100: inactivo
            var m = Maquina.Escanear("notebook", "[root\\SecurityCenter2 AntiVirusProduct]\ndisplayName = Windows Defender\nproductState = 393472\n" +
                "[root\\SecurityCenter2 AntiVirusProduct]\ndisplayName = Avast\nproductState = 266256\n[root\\SecurityCenter2 AntiVirusProduct]\ndisplayName = ESET\nproductState = 397568");
            // Products are listed in section order. The two active ones give the conflict row and
            // the single-antivirus recommendation, while the outdated one gives the update
            // recommendation.
            Assert.Equal("Windows Defender (inactivo) · Avast (activo, desactualizado) · ESET (activo, actualizado)", m.Val("so", "Antivirus"));
            Assert.Equal("warn", m.Nivel("so", "Antivirus"));
            Assert.Equal("warn", m.Nivel("so", "Conflicto de antivirus"));
            Assert.Contains("Dejar un solo antivirus", m.Recomendaciones());
            Assert.Contains("Actualizar el antivirus", m.Recomendaciones());
        }

        [Fact]
        public void UnEscritorioNoTieneBateria()
        {
            var m = Maquina.Escanear("escritorio");
            Assert.Equal("Sin batería", m.Tarjeta("Batería").Principal);
        }

        [Fact]
        public void UnaBateriaAl45PorCientoConCargadorDebil()
        {
            // A full charge of 22500 against the 50 Wh design, read in mWh, is 45 % and rated bad.
            // Charging at a ChargeRate of 7000 is expected to flag the charger as bad.
            var m = Maquina.Escanear("notebook", "[root\\wmi BatteryFullChargedCapacity]\nFullChargedCapacity = 22500\n" +
                "[root\\wmi BatteryStatus]\nPowerOnline = True\nCharging = True\nChargeRate = 7000\nRemainingCapacity = 10000");
            Assert.Equal("bad", m.Nivel("bat", "Vida útil restante"));
            Assert.Equal("bad", m.Nivel("bat", "Diagnóstico del cargador"));
            Assert.Contains("Reemplazar la batería", m.Recomendaciones());
            Assert.Contains("Revisar el cargador", m.Recomendaciones());
        }

        [Theory]
        [InlineData(10, "ok")]
        [InlineData(60, "warn")]
        [InlineData(120, "bad")]
        public void AntiguedadDeLaUltimaActualizacion(int dias, string nivel)
        {
            var f = DateTime.Now.AddDays(-dias);
            // The 2020 hotfix comes first so the test shows the newest date is reported. Dates are
            // written as month/day/year and shown as dd-MM-yyyy with the day count.
            var m = Maquina.Escanear("notebook", "[root\\cimv2 Win32_QuickFixEngineering]\nInstalledOn = 1/2/2020\n[root\\cimv2 Win32_QuickFixEngineering]\nInstalledOn = " +
                f.Month + "/" + f.Day + "/" + f.Year);
            Assert.Equal(f.ToString("dd-MM-yyyy") + " (hace " + dias + " días)", m.Val("so", "Última actualización instalada"));
            Assert.Equal(nivel, m.Nivel("so", "Última actualización instalada"));
        }
    }
}
