/*
 * These tests run the host as a child process and check its framed JSON protocol: replies carry
 * the request id, unknown ops and bad frames do not stop the loop, and the library can be loaded,
 * queried and unloaded. They also cover listing, counting and selecting tokens by label, filter or
 * serial, the empty template objects, and the error numbers and texts. Each test owns one
 * Anfitrion, so no token state leaks between tests. Most ops depend on earlier calls in the same
 * process: a loaded library, then a selected token, then a login.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    /// <summary>Protocol loop, library, tokens, template objects and errors, through the host process.</summary>
    public class AnfitrionTests
    {
        [Fact]
        public void ElBucleContestaConElIdYSigueTrasLasTramasMalas()
        {
            using Anfitrion host = new Anfitrion();
            // An unknown op is answered with only the id, with neither result nor err.
            Assert.Equal(new JObject { ["id"] = 1 }, host.Pedir("NoExiste"));
            // Without params the op fails, and the exception message comes back in err instead of
            // ending the process.
            Assert.StartsWith("Object reference", (string)host.Pedir("SeleccionTokenPorFiltro")["err"]);

            // An empty frame and a lone length header of 20000 are sent first. The test expects
            // the next well-formed frame still to be answered. Leer is used because its id is a
            // non-ASCII string, which Pedir's numeric id check would reject.
            host.EnviarBytes(BitConverter.GetBytes(0));
            host.EnviarBytes(BitConverter.GetBytes(20000));
            host.EnviarBytes(Anfitrion.Trama("{\"id\":\"ñ\",\"op\":\"ObjetoValor\"}"));
            Assert.Equal("ñ", (string)host.Leer()["id"]);

            // A request that arrives in several pieces is read whole.
            byte[] trama = Anfitrion.Trama("{\"id\":\"trozos\",\"op\":\"ObjetoValor\"}");
            // The cuts fall inside the 4-byte header and then inside the JSON, and the pauses make
            // each piece arrive separately.
            host.EnviarBytes(trama[..2]);
            Thread.Sleep(300);
            host.EnviarBytes(trama[2..12]);
            Thread.Sleep(300);
            host.EnviarBytes(trama[12..]);
            Assert.Equal("trozos", (string)host.Leer()["id"]);
            // Closing stdin ends the loop with exit code 0.
            Assert.Equal(0, host.Terminar());
        }

        [Fact]
        public void LaLibreriaSeCargaYSeDescarga()
        {
            using Anfitrion host = new Anfitrion();
            // A failed load returns false, and unloading with nothing loaded also returns false.
            Assert.False((bool)host.Resultado("CargarLibreria", new { nombredll = "/no/existe.so" }));
            Assert.False((bool)host.Resultado("DescargarLibreria"));
            Assert.True((bool)host.Resultado("CargarLibreria", new { nombredll = Anfitrion.Modulo }));
            Assert.Matches(@"^\d+\.\d+$", (string)host.Resultado("VersionLibreria"));
            // Three readers, matching the three entries Tokens lists in the next test, one of
            // which has an empty label.
            Assert.Equal(3, (int)host.Resultado("TotalLectores"));
            host.Resultado("SeleccionarToken", new { etiqueta = "Token A" });
            Assert.Matches(@"^\d+\.\d+$", (string)host.Resultado("VersionProducto"));
            Assert.True((bool)host.Resultado("DescargarLibreria"));
            // After unloading, the reader count drops to 0, and 1001 is the same number Login
            // gives when no library is loaded.
            Assert.Equal(0, (int)host.Resultado("TotalLectores"));
            Assert.Equal(1001, (int)host.Resultado("NumeroError"));
        }

        [Fact]
        public void LosTokensSeListanCuentanYSeleccionan()
        {
            using Anfitrion host = new Anfitrion();
            host.Resultado("CargarLibreria", new { nombredll = Anfitrion.Modulo });
            JArray tokens = (JArray)host.Resultado("Tokens");
            // The empty label is the one token the store leaves uninitialised.
            Assert.Equal(new[] { "", "Token A", "Token B" }, tokens.Select(t => (string)t["etiqueta"]).OrderBy(e => e));
            Assert.All(tokens, t => Assert.Equal("SoftHSM project", (string)t["fabricante"]));
            // Filter fields combine: the manufacturer alone matches all three tokens, while model
            // plus label matches one.
            Assert.Equal(3, (int)host.Resultado("TotalToken", new { fabricante = "SoftHSM project" }));
            Assert.Equal(1, (int)host.Resultado("TotalToken", new { modelo = "SoftHSM v2", etiqueta = "Token B" }));

            Assert.Equal("Token B", (string)host.Resultado("SeleccionarToken", new { etiqueta = "Token B" })["etiqueta"]);
            Assert.Equal("Token B", (string)host.Resultado("EtiquetaTokenSeleccionado"));
            JToken libre = host.Resultado("SeleccionarToken", new { soloInicializdos = false, etiqueta = "" });
            Assert.NotEqual("", (string)libre["etiqueta"]);
            // An unknown label selects nothing, gives a null etiqueta and sets 1002, the number
            // Login reports with a library but no token.
            Assert.Null((string)host.Resultado("SeleccionarToken", new { etiqueta = "Otro" })["etiqueta"]);
            Assert.Equal(1002, (int)host.Resultado("NumeroError"));
            Assert.False((bool)host.Resultado("ObtenerInfoToken", new { cadena = new { valor = "" } }));

            // The filters are keyed by arbitrary names. Filter a names Token B but asks for flag
            // bit 0x80000000, filter b names Token A with 0x400 (CKF_TOKEN_INITIALIZED in
            // PKCS#11), and the test expects Token A.
            JObject filtros = new JObject
            {
                ["a"] = new JObject { ["etiqueta"] = "Token B", ["flags"] = 0x80000000u },
                ["b"] = new JObject { ["etiqueta"] = "Token A", ["flags"] = 0x400 }
            };
            Assert.Equal("Token A", (string)host.Resultado("SeleccionTokenPorFiltro", new { ifiltros = filtros })["etiqueta"]);
            Assert.Equal("Token A", (string)host.Resultado("TokenSeleccionado")["etiqueta"]);

            // The serial comes from the earlier listing, and the combined op reloads the library
            // and selects by that serial.
            string serie = (string)tokens.First(t => (string)t["etiqueta"] == "Token B")["numeroserie"];
            Assert.True((bool)host.Resultado("CargarLibreriasSeleccionarToken", new { librerias = Anfitrion.Modulo, numeroserie = serie }));
            JObject info = host.Pedir("ObtenerInfoToken", new { cadena = new { valor = "" } });
            Assert.True((bool)info["result"]);
            // ObtenerInfoToken returns its text through outParams, and that text includes both the
            // label and the serial.
            Assert.Contains("Token B", (string)info["outParams"]["valor"]);
            Assert.Contains(serie, (string)info["outParams"]["valor"]);
        }

        [Fact]
        public void LosObjetosPlantillaTienenSuFormaVacia()
        {
            using Anfitrion host = new Anfitrion();
            Assert.Equal(JValue.CreateNull(), host.Resultado("ObjetoValor")["valor"]);
            // The ObjetoFiltro log can't be opened (its name is a folder), and the op still answers.
            Directory.CreateDirectory(Path.Combine(host.Carpeta, @"D:\Logs\IxroraToken_log.txt"));
            // The templates come back with zero, false, null or empty defaults.
            Assert.Equal(0, (int)host.Resultado("ObjetoFiltro")["usodeclave"]);
            Assert.False((bool)host.Resultado("ObjetoFiltro")["notasunto"]);
            Assert.Equal(0, (int)host.Resultado("ObjetoCertificado")["usodeclave"]);
            Assert.Equal(0, (int)host.Resultado("ObjetoInfoToken")["flags"]);
            Assert.Empty(host.Resultado("ObjetoInfoTokens"));
        }

        [Fact]
        public void LosErroresSeNumeranYSeMuestran()
        {
            using Anfitrion host = new Anfitrion();
            // The codes follow the setup stage: 1001 with no library and 1002 with a library but
            // no token.
            Assert.False((bool)host.Resultado("Login", new { pin = "1111" }));
            Assert.Equal(1001, (int)host.Resultado("NumeroError"));
            host.Resultado("CargarLibreria", new { nombredll = Anfitrion.Modulo });
            Assert.False((bool)host.Resultado("Login", new { pin = "1111" }));
            Assert.Equal(1002, (int)host.Resultado("NumeroError"));

            host.Resultado("SeleccionarToken", new { etiqueta = "Token A" });
            // While messages are on, the host writes lines tagged [mensaje] to stderr. They are
            // turned off before the failed load, so only the PIN error should produce one.
            host.Pedir("HabilitarMensajes");
            Assert.False((bool)host.Resultado("Login", new { pin = "9999" }));
            // 160 is 0xA0, the PKCS#11 code CKR_PIN_INCORRECT, and DescripcionError gives its
            // name.
            Assert.Equal(160, (int)host.Resultado("NumeroError"));
            Assert.Equal("CKR_PIN_INCORRECT", (string)host.Resultado("DescripcionError"));
            host.Pedir("DeshabilitarMensajes");
            Assert.False((bool)host.Resultado("CargarLibreria", new { nombredll = "/no/existe.so" }));
            Assert.True((bool)host.Resultado("CargarLibreria", new { nombredll = Anfitrion.Modulo }));
            // A successful load resets the error number to 0.
            Assert.Equal(0, (int)host.Resultado("NumeroError"));
            host.Terminar();
            Assert.Single(host.Errores.Split('\n'), l => l.Contains("[mensaje]"));
            Assert.Contains("CKR_PIN_INCORRECT", host.Errores);
        }
    }
}
