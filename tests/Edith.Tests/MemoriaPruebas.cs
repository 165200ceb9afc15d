/*
 * Memory tests describe RAM modules through the Modulo template, then check the ram tab's rows,
 * the Memoria RAM card and the recommendations. Modules passed as changes replace every
 * Win32_PhysicalMemory section of the base machine file, so each case sees only the modules it
 * lists. The catalog test swaps Escaner's static lookup lists and puts them back in finally.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Edith.Tests
{
    public class MemoriaPruebas
    {
        /// <summary>
        /// Placeholders are filled in order: memory type, speed, part number, manufacturer and
        /// channel letter. Capacity is 4294967296 bytes, 4 GiB per module, so two modules make the
        /// 8 GB that the soldered-memory test expects.
        /// </summary>
        const string Modulo = "[root\\cimv2 Win32_PhysicalMemory]\nCapacity = 4294967296\nSMBIOSMemoryType = {0}\nFormFactor = 12\nSpeed = {1}\nPartNumber = {2}\nManufacturer = {3}\nDeviceLocator = Channel{4}-DIMM0\n";

        static string Modulos(params string[] m)
        {
            // Each argument is a pipe-separated row, so "26|2400|A|0|A" fills the five
            // placeholders and ends in Channel A-DIMM0. Sections are concatenated, so several
            // modules share one header and all are kept.
            return string.Join("", m.Select(x => string.Format(Modulo, x.Split('|'))));
        }

        [Fact]
        public void DosModulosDeUnaVelocidadEnDosCanales()
        {
            var m = Maquina.Escanear("escritorio");
            Assert.Equal("16 GB  (2 × 8 GB)", m.Val("ram", "Capacidad total"));
            Assert.Equal("ok", m.Nivel("ram", "Dual Channel"));
            Assert.Equal("info", m.Nivel("ram", "Frecuencia"));
            Assert.Equal("ok", m.Inf.Evaluar()["ram"].Nivel);
            Assert.Equal("16 GB DDR4 · Dual Channel", m.Tarjeta("Memoria RAM").Principal);
            // en un escritorio, por debajo de su velocidad nominal
            Assert.Equal("warn", m.Nivel("ram", "Perfil XMP / DOCP"));
            Assert.Contains("Activar el perfil XMP de la memoria en la BIOS", m.Recomendaciones());
        }

        [Theory]
        [InlineData("26|2400|A|0|A", "26|2400|B|0|A", "bad", "info", "Mal configurada")]
        [InlineData("26|2400|A|0|A", "26|3200|B|0|B", "ok", "warn", "Módulos distintos")]
        public void CanalesYVelocidadesDeLosModulos(string a, string b, string dual, string frecuencia, string tarjeta)
        {
            // The first row puts both modules in channel A, so dual channel is bad. The second
            // splits them across A and B at 2400 and 3200, so dual channel is ok but the speed
            // mismatch gives warn.
            var m = Maquina.Escanear("notebook", Modulos(a, b));
            Assert.Equal(dual, m.Nivel("ram", "Dual Channel"));
            Assert.Equal(frecuencia, m.Nivel("ram", "Frecuencia"));
            Assert.Equal(tarjeta, m.Tarjeta("Memoria RAM").Chip);
        }

        [Fact]
        public void UnModuloDe8GBConUnaRanuraLibre()
        {
            var m = Maquina.Escanear("notebook");
            Assert.Equal("warn", m.Nivel("ram", "Dual Channel"));
            Assert.Equal(1, m.Esc.RamInfo.Libres);
            Assert.Contains("Ampliar la memoria RAM a 16 GB", m.Recomendaciones());
            Assert.Equal("SODIMM · 2400 MT/s", m.Tarjeta("Memoria RAM").Detalle);
        }

        [Fact]
        public void MemoriaSoldadaNoSeAmplia()
        {
            var m = Maquina.Escanear("notebook", Modulos("30|4266|A|0|A", "30|4266|B|0|B"));
            Assert.True(m.Esc.ModulosRam.All(x => x.Soldado));
            Assert.Equal("no", m.Esc.RamInfo.Ampliacion);
            var rec = m.Inf.Recomendar(m.Inf.Evaluar());
            Assert.DoesNotContain(rec, x => x.Titulo.StartsWith("Ampliar"));
            Assert.Contains(rec, x => x.Detalle.StartsWith("La memoria (8 GB) está soldada"));
        }

        [Fact]
        public void MarcaPorCadaCatalogo()
        {
            // Saved before the swap and restored in finally, so a failing assertion does not leave
            // the single-entry catalogs to later tests.
            var antes = new[] { Escaner.ChipsEnLinea, Escaner.ReglasMemMarca, Escaner.CodigosBios, Escaner.ReglasMemTipo };
            Escaner.ChipsEnLinea = Par("M471A5244CB0-CRC", "Samsung");
            Escaner.ReglasMemMarca = Par("^CMK", "Corsair");
            Escaner.CodigosBios = Par("80CE", "Samsung Electronics");
            Escaner.ReglasMemTipo = Par("^CMK", "DDR4");
            try
            {
                // The first part number matches ChipsEnLinea exactly and its code matches
                // CodigosBios. The second only matches the ^CMK rules and its code 0000 matches no
                // entry, so its BIOS brand stays empty and DDR4 comes from ReglasMemTipo.
                var m = Maquina.Escanear("notebook", Modulos("26|2400|M471A5244CB0-CRC|80CE|A", "0|2400|CMK4GX4M1A2400C16|0000|B"));
                var mod = m.Esc.ModulosRam;
                Assert.Equal(new[] { "Samsung", "Corsair" }, mod.Select(x => x.Marca));
                Assert.Equal(new[] { "Samsung Electronics", "" }, mod.Select(x => x.MarcaBios));
                Assert.Equal("DDR4", mod[1].Tipo);
            }
            finally
            {
                Escaner.ChipsEnLinea = antes[0]; Escaner.ReglasMemMarca = antes[1]; Escaner.CodigosBios = antes[2]; Escaner.ReglasMemTipo = antes[3];
            }
        }

        static List<KeyValuePair<string, string>> Par(string k, string v)
        {
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(k, v) };
        }
    }
}
