/*
 * Scans the sample machines "notebook" and "escritorio" through Maquina.Escanear, which can take
 * extra text in the bracketed "[namespace class]" plus "Prop = value" format. The tests then check
 * the disk type, bus, brand and level, the motherboard card and its estimated age, and the
 * recommendations drawn from them. One test swaps the static disk catalogs on Escaner and must
 * restore them afterwards.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Edith.Tests
{
    public class DiscosPruebas
    {
        /// <summary>
        /// This FriendlyName is fed to the level theory, and the tests expect it back in the
        /// storage card detail and in the disk recommendations.
        /// </summary>
        const string Samsung = "SAMSUNG MZVLB512HAJQ-000L2";

        [Fact]
        public void NotebookConSsdNvmeYPocoEspacioEnC()
        {
            // The extra logical disk C: has 50 GB free out of 500 GB, which is 10 %. With that,
            // the test expects the disk evaluation to be warn and the "Liberar espacio"
            // recommendation to appear.
            var m = Maquina.Escanear("notebook", "[root\\cimv2 Win32_LogicalDisk]\nDeviceID = C:\nSize = 500000000000\nFreeSpace = 50000000000");
            Assert.Equal("X510UAR", m.Val("placa", "Modelo del equipo"));
            Assert.Equal("X510UAR.309 (15-06-2021)", m.Val("placa", "Versión de BIOS"));
            // el año del procesador (2017) manda sobre la fecha de la BIOS
            Assert.Equal("≈ " + (DateTime.Now.Year - 2017) + " años", m.Val("placa", "Antigüedad estimada"));
            Assert.Equal("ASUS X510UAR", m.Tarjeta("Placa madre").Principal);

            var d = m.Esc.Discos[0];
            Assert.Equal("SSD NVMe 512 GB Samsung ok", string.Join(" ", d.Tipo, d.Bus, d.Cap, d.Marca, d.Nivel));
            Assert.Null(d.Enlace); // sin cfgmgr32 no hay enlace, y el escaneo sigue
            Assert.True(m.Esc.Discos[1].Externo);
            Assert.Equal("Western Digital", m.Esc.Discos[1].Marca);
            Assert.Equal("warn", m.Inf.Evaluar()["disco"].Nivel);
            Assert.Contains("Liberar espacio en el disco", m.Recomendaciones());
            var t = m.Tarjeta("Almacenamiento");
            Assert.Equal("SSD NVMe 512 GB|" + Samsung + " · vida útil 98 %", t.Principal + "|" + t.Detalle);
        }

        [Fact]
        public void EscritorioConElSistemaEnUnDiscoMecanicoYMarcasPorCatalogo()
        {
            var m = Maquina.Escanear("escritorio");
            Assert.Equal("Gigabyte B450M DS3H", m.Tarjeta("Placa madre").Principal);
            Assert.Equal("Disco mecánico 1 TB (+1)", m.Tarjeta("Almacenamiento").Principal);
            Assert.Equal("bad", m.Inf.Evaluar()["disco"].Nivel);
            Assert.Contains("Cambiar el disco por un SSD", m.Recomendaciones());
            Assert.Equal("|Kingston", m.Esc.Discos[0].Marca + "|" + m.Esc.Discos[1].Marca);

            // DiscosEnLinea and ReglasDisco are static fields shared by every scan. The originals
            // are kept here so the finally block can put them back; otherwise later tests would
            // run against this test's catalogs.
            var enLinea = Escaner.DiscosEnLinea;
            var reglas = Escaner.ReglasDisco;
            try
            {
                // The key comes from Escaner.ClaveDisco and not from the raw model text. The
                // second disk's brand is then expected to change from "Kingston" to this online
                // name.
                Escaner.DiscosEnLinea = new Dictionary<string, string> { { Escaner.ClaveDisco("Kingston SA400S37240G"), "Kingston Technology" } };
                // The first rule "(" is not a valid regular expression. The test still expects
                // "Seagate" from the second rule, so a bad pattern must not stop the rules after
                // it.
                Escaner.ReglasDisco = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("(", "Patrón inválido"), new KeyValuePair<string, string>(@"^ST\d", "Seagate")
                };
                m = Maquina.Escanear("escritorio");
                Assert.Equal("Seagate|Kingston Technology", m.Esc.Discos[0].Marca + "|" + m.Esc.Discos[1].Marca);
            }
            finally
            {
                Escaner.DiscosEnLinea = enLinea;
                Escaner.ReglasDisco = reglas;
            }
        }

        /// <summary>
        /// The cases are: wear 95 gives bad, wear 75 gives warn, temperature 75 with low wear gives
        /// warn, and HealthStatus 2 gives bad even with low wear and temperature.
        /// </summary>
        [Theory]
        [InlineData(95, 40, 0, "bad")]
        [InlineData(75, 40, 0, "warn")]
        [InlineData(10, 75, 0, "warn")]
        [InlineData(10, 40, 2, "bad")]
        public void NivelDelDiscoPorDesgasteTemperaturaYSalud(int desgaste, int temp, int salud, string nivel)
        {
            const string ns = "[root\\Microsoft\\Windows\\Storage ";
            // Both instances use DeviceId 0 under root\Microsoft\Windows\Storage, so the
            // reliability counters and the physical disk describe the same drive.
            var m = Maquina.Escanear("notebook", ns + "MSFT_StorageReliabilityCounter]\nDeviceId = 0\nWear = " + desgaste + "\nTemperature = " + temp +
                "\n" + ns + "MSFT_PhysicalDisk]\nDeviceId = 0\nFriendlyName = " + Samsung + "\nSize = 512110190592\nMediaType = 4\nBusType = 17\nHealthStatus = " + salud);
            Assert.Equal(nivel, m.Esc.Discos[0].Nivel);
            // The recommendation depends on the level: bad asks to back up and replace the disk,
            // any other level asks to review it.
            Assert.Contains((nivel == "bad" ? "Respaldar la información y reemplazar el disco " : "Revisar el disco ") + Samsung, m.Recomendaciones());
        }

        [Theory]
        [InlineData(4, "ok")]
        [InlineData(7, "warn")]
        [InlineData(8, "bad")]
        public void AntiguedadDeLaPlacaPorLaBiosSinProcesadorConocido(int anios, string nivel)
        {
            // The empty Win32_Processor header leaves the processor year unknown, so the BIOS date
            // decides the age. ReleaseDate is mid-June of the current year minus anios, in CIM
            // format. By the cases, 4 years gives ok, 7 gives warn and 8 gives bad.
            var m = Maquina.Escanear("escritorio", "[root\\cimv2 Win32_Processor]\n[root\\cimv2 Win32_BIOS]\nReleaseDate = " + (DateTime.Now.Year - anios) + "0615000000.000000+000");
            Assert.Equal("≈ " + anios + " años", m.Val("placa", "Antigüedad estimada"));
            Assert.Equal(nivel, m.Nivel("placa", "Antigüedad estimada"));
        }

        [Fact]
        public void ElFabricanteNoSeRepiteSiElModeloYaLoNombra()
        {
            // The Model already contains "HP", so the card is expected to show the model alone,
            // not "HP HP ProBook 440 G5".
            var m = Maquina.Escanear("notebook", "[root\\cimv2 Win32_ComputerSystem]\nManufacturer = HP\nModel = HP ProBook 440 G5");
            Assert.Equal("HP ProBook 440 G5", m.Tarjeta("Placa madre").Principal);
        }

        [Fact]
        public void ElModeloDescartaLaPalabraCortaQueEsPrefijoDeOtra()
        {
            // "K57" is a prefix of "K57CA", so only the longer word is expected to remain in the
            // model.
            var m = Maquina.Escanear("notebook", "[root\\cimv2 Win32_ComputerSystem]\nManufacturer = ASUSTeK COMPUTER INC.\nModel = K57 K57CA");
            Assert.Equal("K57CA", m.Val("placa", "Modelo del equipo"));
        }
    }
}
