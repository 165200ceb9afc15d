using System.Collections.Generic;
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
            Assert.Equal(Fmt.GHz(1800), m.Val("cpu", "Velocidad base"));
            Assert.Equal(Fmt.GHz(3330) + " al 100 % de carga", m.Val("cpu", "Velocidad turbo (medida)"));
            Assert.Equal("ok", m.Nivel("cpu", "Velocidad turbo (medida)"));
            var c = m.Esc.CpuInfo;
            Assert.True(c.Portatil);
            Assert.Equal(2017, c.Anio);
            Assert.Equal("notebook", c.Vigencia.Accion);
            Assert.Equal("bad", m.Inf.Evaluar()["cpu"].N);
            Assert.Equal("Correcto", m.Tarjeta("Procesador").C);
            Assert.Equal("8.ª generación", m.Tarjeta("Procesador").D.Split(' ')[0] + " " + m.Tarjeta("Procesador").D.Split(' ')[1]);
        }

        [Fact]
        public void UnRyzenAnteriorALaSerie5000EnAM4RecomiendaCambiarElProcesador()
        {
            var m = Maquina.Escanear("escritorio");
            Assert.Equal("procesador", m.Esc.CpuInfo.Vigencia.Accion);
            Assert.Contains("Cambiar el procesador", m.Recomendaciones());
        }
    }
}
