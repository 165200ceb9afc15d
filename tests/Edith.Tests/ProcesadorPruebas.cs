/*
 * Processor tests scan the machine files, sometimes with a replaced performance counter or
 * processor section. They check the cpu tab rows, CpuInfo, the Procesador card and the
 * recommendations. Generacion is also checked alone against model names. Tests that override
 * CpusEnLinea restore it in finally, and the cancel test drives Escaner directly with a Receptor
 * that cancels on a chosen status text.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

namespace Edith.Tests
{
    public class ProcesadorPruebas
    {
        [Fact]
        public void EscaneaUnNotebookConCoreI5DeOctavaGeneracion()
        {
            var m = Maquina.Escanear("notebook");
            Assert.Equal("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz", m.Val("cpu", "Modelo"));
            Assert.Equal("Intel Core de 8.ª generación", m.Val("cpu", "Generación"));
            Assert.Equal("4 / 8", m.Val("cpu", "Núcleos / Hilos"));
            // The expected text goes through Fmt.GHz, so the check follows the culture's decimal
            // separator.
            Assert.Equal(Fmt.GHz(1800), m.Val("cpu", "Velocidad base"));
            var c = m.Esc.CpuInfo;
            Assert.True(c.Portatil);
            Assert.Equal(2017, c.Anio);
            Assert.Equal("notebook", c.Vigencia.Accion);
            Assert.Equal("bad", m.Inf.Evaluar()["cpu"].Nivel);
            Assert.Equal("Intel Core i5-8250U", m.Tarjeta("Procesador").Principal);
            Assert.StartsWith("8.ª generación · 4 / 8", m.Tarjeta("Procesador").Detalle);
        }

        [Theory]
        [InlineData("185", "100", Fmt33 + " al 100 % de carga", "ok", "Correcto", false)]
        [InlineData("90", "100", Fmt16 + " al 100 % de carga", "warn", "Turbo limitado", true)]
        [InlineData("90", "10", Fmt16 + " sin carga", "warn", "Turbo limitado", false)]
        public void VelocidadTurboMedida(string rendimiento, string carga, string valor, string nivel, string tarjeta, bool revisar)
        {
            // The measured turbo is the 1800 MHz base scaled by PercentProcessorPerformance: 185 %
            // gives 3330 and 90 % gives 1620. At 100 % load a low value asks to review the power
            // plan; at 10 % it is labelled sin carga and no such recommendation is expected.
            var m = Maquina.Escanear("notebook", "[root\\cimv2 Win32_PerfFormattedData_Counters_ProcessorInformation]\nName = _Total\nPercentProcessorPerformance = "
                + rendimiento + "\nPercentProcessorUtility = " + carga + "\n");
            // Fmt33 and Fmt16 are markers inside attribute strings, which must be constants,
            // replaced here with culture-formatted GHz text.
            Assert.Equal(valor.Replace(Fmt33, Fmt.GHz(3330)).Replace(Fmt16, Fmt.GHz(1620)), m.Val("cpu", "Velocidad turbo (medida)"));
            Assert.Equal(nivel, m.Nivel("cpu", "Velocidad turbo (medida)"));
            Assert.Equal(tarjeta, m.Tarjeta("Procesador").Chip);
            Assert.Equal(revisar, m.Recomendaciones().Contains("Revisar el plan de energía y la temperatura"));
        }

        const string Fmt33 = "{3.33}", Fmt16 = "{1.62}";

        [Fact]
        public void CancelarDetieneLaMedicionEnSeguida()
        {
            // Only Describir is called because Escanear would create its own Receptor.
            Maquina.Describir("notebook");
            // Estado flags cancellation once a status starts with "Midiendo". The scan must then
            // stop within a second, leave the row's placeholder value and end on the cancelled
            // status.
            var r = new Receptor { CancelarEn = "Midiendo" };
            var reloj = Stopwatch.StartNew();
            new Escaner().Escanear(r);
            Assert.True(reloj.ElapsedMilliseconds < 1000);
            Assert.Equal("Midiendo...", r.Datos["cpu"].Find(x => x.Clave != null).Val);
            Assert.Equal("Escaneo cancelado.", r.Estados[r.Estados.Count - 1]);
        }

        [Theory]
        [InlineData("Intel(R) Core(TM) i7-10750H CPU @ 2.60GHz", "Intel Core de 10.ª generación", 2020, true)]
        [InlineData("11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz", "Intel Core de 11.ª generación", 2021, true)]
        [InlineData("Intel(R) Core(TM) i7-4770 CPU @ 3.40GHz", "Intel Core de 4.ª generación", 2013, false)]
        [InlineData("Intel(R) Core(TM) i5 CPU       M 520  @ 2.40GHz", null, 0, null)]
        [InlineData("Intel(R) Core(TM) i5-520M CPU @ 2.40GHz", "Intel Core de 1.ª generación", 2010, false)]
        [InlineData("Intel(R) Core(TM) Ultra 7 155H", "Intel Core de serie Ultra 1", 2023, true)]
        [InlineData("AMD Ryzen 7 1700 Eight-Core Processor", "AMD Ryzen serie 1000", 2017, false)]
        [InlineData("AMD Ryzen 5 PRO 4650U with Radeon Graphics", "AMD Ryzen serie 4000", 2020, true)]
        [InlineData("Intel(R) Celeron(R) N4020 CPU @ 1.10GHz", null, 0, null)]
        public void GeneracionPorElNombre(string nombre, string texto, int anio, bool? w11)
        {
            // Names without a recognised model number, such as the spaced "M 520" form or a
            // Celeron, give null, so the expected values are null, 0 and null.
            var g = Escaner.Generacion(nombre);
            Assert.Equal(texto, g != null ? g.Texto : null);
            Assert.Equal(anio, g != null ? g.Anio : 0);
            Assert.Equal(w11, g != null ? g.W11 : null);
        }

        [Fact]
        public void LaCorreccionEnLineaMandaSobreLaGeneracion()
        {
            var antes = Escaner.CpusEnLinea;
            // The key is the cleaned model name in upper case, so it matches the desktop's
            // processor. Its year and generation then replace the ones derived from the name,
            // which also clears the processor-change recommendation.
            Escaner.CpusEnLinea = new Dictionary<string, CpuCorregido>
            {
                { Escaner.ModeloCpuLimpio("AMD Ryzen 5 2600 Six-Core Processor").ToUpperInvariant(), new CpuCorregido { Generacion = "AMD Zen+", Nivel = "actual", Anio = 2024 } }
            };
            try
            {
                var m = Maquina.Escanear("escritorio");
                Assert.Equal("AMD Zen+", m.Val("cpu", "Generación"));
                Assert.Equal(2024, m.Esc.CpuInfo.Anio);
                Assert.Equal("ok", m.Inf.Evaluar()["cpu"].Nivel);
                Assert.DoesNotContain("Cambiar el procesador", m.Recomendaciones());
            }
            finally { Escaner.CpusEnLinea = antes; }
        }

        [Fact]
        public void UnRyzenAnteriorALaSerie5000EnAM4RecomiendaCambiarElProcesador()
        {
            var m = Maquina.Escanear("escritorio");
            Assert.Equal("procesador", m.Esc.CpuInfo.Vigencia.Accion);
            Assert.Contains("Cambiar el procesador", m.Recomendaciones());
        }

        [Fact]
        public void SinDatosDelProcesadorNoLoCalifica()
        {
            // A header with no properties removes every Win32_Processor section, so the cpu rating
            // stays info and no recommendation mentions the processor.
            var m = Maquina.Escanear("escritorio", "[root\\cimv2 Win32_Processor]\n");
            Assert.Equal("info", m.Inf.Evaluar()["cpu"].Nivel);
            Assert.Equal("Sin datos", m.Tarjeta("Procesador").Chip);
            Assert.DoesNotContain(m.Inf.Recomendar(m.Inf.Evaluar()), x => x.Detalle.Contains("procesador"));
        }
    }
}
