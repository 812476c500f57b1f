// Test helper: a fresh SoftHSM2 token store made by stubs/softhsm/crear-almacen.sh, and the built
// host run as a process in it, spoken to in 4-byte length-prefixed frames as a browser does.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public sealed class Anfitrion : IDisposable
    {
        public const string Modulo = "/usr/lib/softhsm/libsofthsm2.so";
        /// <summary>
        /// The folder is made while the field is initialised, before the constructor runs. It holds
        /// the token store, the host's working directory and the optional dialog file, and Dispose
        /// deletes all of it.
        /// </summary>
        private readonly string carpeta = Directory.CreateTempSubdirectory("almacen").FullName;
        private readonly Process proceso;
        private readonly StringBuilder errores = new StringBuilder();
        /// <summary>
        /// Pedir increments this before each send, so the first request gets id 1. Frames sent with
        /// EnviarBytes do not advance it.
        /// </summary>
        private int id;

        public Anfitrion(string dialogo = null)
        {
            string raiz = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "DigitalSignatureWrapper.sln"))) raiz = Path.GetDirectoryName(raiz);
            // The constructor waits for the script to finish so the store exists before the host
            // starts.
            Process.Start("bash", new[] { Path.Combine(raiz, "stubs/softhsm/crear-almacen.sh"), carpeta }).WaitForExit();

            ProcessStartInfo inicio = new ProcessStartInfo("dotnet", new[] { typeof(Wrapper).Assembly.Location })
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = carpeta
            };
            // This points the library at this instance's own store, so tests never share tokens or
            // PINs.
            inicio.Environment["SOFTHSM2_CONF"] = Path.Combine(carpeta, "softhsm2.conf");
            if (dialogo != null)
            {
                // The dialog answers are written verbatim, one per line, and the host is told
                // their path through the variable below.
                File.WriteAllText(Path.Combine(carpeta, "dialogo.txt"), dialogo);
                inicio.Environment["INDRATOKEN_DIALOGO"] = Path.Combine(carpeta, "dialogo.txt");
            }
            proceso = Process.Start(inicio);
            // Stderr is gathered on another thread, hence the lock, which Errores shares. Stdout
            // is left unread here because Leer reads its raw stream frame by frame.
            proceso.ErrorDataReceived += (s, e) => { lock (errores) errores.AppendLine(e.Data); };
            proceso.BeginErrorReadLine();
        }

        public string Carpeta => carpeta;

        public string Errores
        {
            get { lock (errores) return errores.ToString(); }
        }

        public void EnviarBytes(byte[] datos)
        {
            // Raw bytes go straight to the base stream, so tests can send partial or malformed
            // frames. Flush makes each piece reach the host at once.
            proceso.StandardInput.BaseStream.Write(datos);
            proceso.StandardInput.BaseStream.Flush();
        }

        public static byte[] Trama(string json)
        {
            byte[] datos = Encoding.UTF8.GetBytes(json);
            // The length is the UTF-8 byte count, in machine byte order. For example, {"id":"ñ"}
            // is 9 characters but 10 bytes, so the header on a little-endian machine is 0A 00 00
            // 00.
            return BitConverter.GetBytes(datos.Length).Concat(datos).ToArray();
        }

        public JObject Leer()
        {
            Task<JObject> lectura = Task.Run(() =>
            {
                byte[] cabecera = new byte[4];
                // ReadExactly blocks until the whole 4-byte header, and then the whole body, has
                // arrived.
                proceso.StandardOutput.BaseStream.ReadExactly(cabecera);
                byte[] mensaje = new byte[BitConverter.ToInt32(cabecera)];
                proceso.StandardOutput.BaseStream.ReadExactly(mensaje);
                // DateParseHandling.None keeps date strings as text, so tests can compare values
                // such as validodesde exactly.
                return JObject.Load(new JsonTextReader(new StringReader(Encoding.UTF8.GetString(mensaje))) { DateParseHandling = DateParseHandling.None });
            });
            // If no frame arrives within 60 seconds the test fails. The read task stays blocked
            // until Dispose kills the process.
            Assert.True(lectura.Wait(TimeSpan.FromSeconds(60)), "el anfitrión no contesta");
            return lectura.Result;
        }

        /// <summary>Envía una petición y devuelve su respuesta, que debe llevar el mismo id.</summary>
        public JObject Pedir(string op, object parametros = null)
        {
            JObject peticion = new JObject { ["id"] = ++id, ["op"] = op, ["params"] = JObject.FromObject(parametros ?? new { }) };
            EnviarBytes(Trama(peticion.ToString(Formatting.None)));
            JObject respuesta = Leer();
            // A reply whose id differs, or has none, fails the test.
            Assert.Equal(id, (int)respuesta["id"]);
            return respuesta;
        }

        public JToken Resultado(string op, object parametros = null) => Pedir(op, parametros)["result"];

        /// <summary>Carga SoftHSM, selecciona el token y entra con su PIN.</summary>
        public void Preparar(string etiqueta = "Token A", string pin = "1111")
        {
            // The order matters: the library, then the token, then the PIN, because Login fails
            // without the first two.
            Assert.True((bool)Resultado("CargarLibreria", new { nombredll = Modulo }));
            Assert.Equal(etiqueta, (string)Resultado("SeleccionarToken", new { etiqueta })["etiqueta"]);
            Assert.True((bool)Resultado("Login", new { pin }));
        }

        public int Terminar()
        {
            // Closing stdin is the only end signal; callers read Errores after this so that the
            // exiting process has written everything.
            proceso.StandardInput.Close();
            Assert.True(proceso.WaitForExit(30000));
            return proceso.ExitCode;
        }

        public void Dispose()
        {
            // The process is killed first, so its working folder can be deleted.
            if (!proceso.HasExited) proceso.Kill();
            Directory.Delete(carpeta, true);
        }
    }
}
