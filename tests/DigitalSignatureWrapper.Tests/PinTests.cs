/*
 * These tests change, unlock and reinitialise the PIN and PUK through the host, then check each
 * new value by logging in or using it in the next call. The User and Mixed variants take their
 * missing values from the answers file given to Anfitrion, which they read in order, so each
 * test's file must list the answers in the sequence the ops ask for them. The last test checks
 * that wrong values or an empty answer give false without changing the PIN.
 */
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    /// <summary>PIN and PUK ops and the PIN dialog's stand-in, through the host process.</summary>
    public class PinTests
    {
        [Fact]
        public void ElPinYElPukSeCambianDesbloqueanEInicializan()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            Assert.True((bool)host.Resultado("CambiarPIN", new { antiguopin = "1111", nuevopin = "4444" }));
            // After the change, only the new PIN logs in.
            Assert.False((bool)host.Resultado("Login", new { pin = "1111" }));
            Assert.True((bool)host.Resultado("Login", new { pin = "4444" }));
            Assert.True((bool)host.Resultado("CambiarPUK", new { antiguopuk = "11111111", nuevopuk = "87654321" }));
            // The unlock uses the PUK just set, and it replaces the PIN with 5555.
            Assert.True((bool)host.Resultado("DesbloquearPIN", new { puk = "87654321", nuevopin = "5555" }));
            Assert.True((bool)host.Resultado("Login", new { pin = "5555" }));

            // An empty serial is passed here. The initialisation that follows takes old PUK
            // 12345678 and sets the label to Nuevo.
            host.Resultado("CargarLibreriasSeleccionarToken", new { librerias = Anfitrion.Modulo, numeroserie = "" });
            Assert.True((bool)host.Resultado("InicializarToken", new { antiguopuk = "12345678", nuevopuk = "99999999", nuevopin = "7777", etiqueta = "Nuevo" }));
            // 1024 is 0x400, CKF_TOKEN_INITIALIZED in PKCS#11.
            Assert.Equal(1024, (int)host.Resultado("SeleccionarToken", new { etiqueta = "Nuevo" })["flags"] & 1024);
            Assert.True((bool)host.Resultado("Login", new { pin = "7777" }));
            Assert.True((bool)host.Resultado("CambiarPUK", new { antiguopuk = "99999999", nuevopuk = "12121212" }));

            // Without etiqueta the label stays Nuevo.
            Assert.True((bool)host.Resultado("InicializarToken", new { antiguopuk = "12121212", nuevopuk = "13131313", nuevopin = "8888" }));
            Assert.Equal("Nuevo", (string)host.Resultado("EtiquetaTokenSeleccionado"));
            Assert.True((bool)host.Resultado("Login", new { pin = "8888" }));
        }

        [Fact]
        public void LosDialogosTomanLosValoresDelUsuario()
        {
            using Anfitrion host = new Anfitrion("1111\n2222\n11111111\n22222222\n22222222\n3333\n4444\n22223333\n5555\n");
            host.Preparar();
            Assert.True((bool)host.Resultado("UsuarioCambiarPIN"));
            Assert.True((bool)host.Resultado("UsuarioCambiarPUK"));
            Assert.True((bool)host.Resultado("UsuarioDesbloquearPIN"));
            Assert.True((bool)host.Resultado("MixtoCambiarPIN", new { pin = "3333" }));
            Assert.True((bool)host.Resultado("MixtoCambiarPUK", new { puk = "22222222" }));
            Assert.True((bool)host.Resultado("MixtoDesbloquearPIN", new { puk = "22223333" }));
            Assert.True((bool)host.Resultado("Login", new { pin = "5555" }));
        }

        [Fact]
        public void UnPinOPukErroneoOUnaCancelacionDanFalse()
        {
            using Anfitrion host = new Anfitrion("1111\n\n");
            host.Preparar();
            Assert.False((bool)host.Resultado("CambiarPIN", new { antiguopin = "0000", nuevopin = "4444" }));
            Assert.Equal(160, (int)host.Resultado("NumeroError"));
            Assert.False((bool)host.Resultado("CambiarPUK", new { antiguopuk = "00000000", nuevopuk = "4444" }));
            Assert.False((bool)host.Resultado("DesbloquearPIN", new { puk = "00000000", nuevopin = "4444" }));
            // A wrong PUK in DesbloquearPIN also gives 160, the PIN-incorrect code.
            Assert.Equal(160, (int)host.Resultado("NumeroError"));
            Assert.False((bool)host.Resultado("InicializarToken", new { antiguopuk = "00000000", nuevopuk = "1", nuevopin = "4444" }));

            // UsuarioCambiarPIN reads 1111 and then the empty line, and the test expects false
            // with 1003. No answers are left for MixtoCambiarPUK, which also returns false.
            Assert.False((bool)host.Resultado("UsuarioCambiarPIN"));
            Assert.Equal(1003, (int)host.Resultado("NumeroError"));
            Assert.False((bool)host.Resultado("MixtoCambiarPUK", new { puk = "11111111" }));
            // None of the failures changed the PIN, so 1111 still logs in.
            Assert.True((bool)host.Resultado("Login", new { pin = "1111" }));
        }
    }
}
