using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace Edith.Tests
{
    /// <summary>Servidor contra el sustituto de stubs/servidor, elegido por EDITH_SERVIDOR.</summary>
    public class ServidorPruebas : IDisposable
    {
        private static readonly FieldInfo[] Estaticos = typeof(Escaner).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Concat(typeof(Servidor).GetFields(BindingFlags.Public | BindingFlags.Static)).Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
        private readonly object[] antes = Estaticos.Select(f => f.GetValue(null)).ToArray();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "edith_srv_" + Guid.NewGuid().ToString("N"));
        private readonly ServidorEdith.Sustituto srv;

        public ServidorPruebas()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.json"), Path.Combine(dir, "datos.json"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            srv = new ServidorEdith.Sustituto(puerto, Path.Combine(dir, "datos.json"));
            Environment.SetEnvironmentVariable("EDITH_SERVIDOR", "http://127.0.0.1:" + puerto + "/edith/api/");
        }

        public void Dispose()
        {
            srv.Dispose();
            Environment.SetEnvironmentVariable("EDITH_SERVIDOR", null);
            for (int i = 0; i < Estaticos.Length; i++) Estaticos[i].SetValue(null, antes[i]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ElEscaneoUsaElCatalogoEnLineaYSuInventarioQuedaEnElServidor()
        {
            Maquina.Describir("notebook");
            Servidor.CargarChips();
            Assert.Equal(4, Servidor.ChipsCargados);
            var m = Maquina.Escanear("notebook");
            Assert.Equal("Intel Core de 8.ª generación (Kaby Lake R)", m.Val("cpu", "Generación"));
            Assert.Equal("2017", m.Val("cpu", "Lanzamiento"));
            Assert.True(Servidor.EnviarMemorias(m.Esc));
            Assert.Contains("\"modelo\":\"Intel Core i5-8250U\"", File.ReadAllText(Path.Combine(dir, "estado.json")));
        }

        [Fact]
        public void UnaCorreccionConClaveDeTecnicoValidaSeSirveEnElSiguienteCatalogo()
        {
            var e = Assert.Throws<InvalidOperationException>(() => Servidor.Reportar("memoria", "Notebook", "HMA81GS6CJR8N-VK", 8,
                false, "SK hynix", "80AD", "Kingston", "", "TEC-0000-0000"));
            Assert.Equal("Clave de técnico no válida.", e.Message);
            Servidor.Reportar("memoria", "Notebook", "HMA81GS6CJR8N-VK", 8, false, "SK hynix", "80AD", "Kingston", "", "TEC-7Q4M-2025");
            Servidor.Reportar("disco", "Notebook", "WDC PC SN530 SDBPNPZ-512G", 512, false, "", "", "Western Digital", "", "TEC-7Q4M-2025");
            Servidor.CargarChips("");
            Assert.Equal("Kingston", Escaner.ChipsEnLinea.Single(x => x.Key == "HMA81GS6CJR8N-VK").Value);
            Assert.Equal("Western Digital", Escaner.DiscosEnLinea[Escaner.ClaveDisco("WDC PC SN530 SDBPNPZ-512G")]);
        }
    }
}
