// Stand-in for indratoken.Gestp11, the token maker's COM component for PKCS#11 smart cards and
// tokens, which can't be had here. It hands the PKCS#11 work to the NuGet package Pkcs11Interop;
// the token itself is whatever module is loaded (SoftHSM2 in the README and the tests). Only the
// members that src/Wrapper.cs calls are here; keys and certificates are in Certificados.cs, the
// host's windows and dialogs in Ventanas.cs.
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace indratoken
{
    public partial class Gestp11
    {
        /// <summary>Números de error propios; los demás son el CKR con que el módulo rehúsa.</summary>
        public const int ERROR_SIN_LIBRERIA = 1001, ERROR_SIN_TOKEN = 1002, ERROR_CANCELADO = 1003,
            ERROR_NO_ENCONTRADO = 1004, ERROR_DATOS = 1005;

        internal class ErrorGestp11 : Exception
        {
            public readonly int numero;
            public ErrorGestp11(int numero, string descripcion) : base(descripcion) { this.numero = numero; }
        }

        static Gestp11()
        {
            // Pkcs11Interop abre "libdl", que en Debian se llama libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly, (nombre, ensamblado, ruta) =>
                nombre == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }

        private readonly Pkcs11InteropFactories fabricas = new Pkcs11InteropFactories();
        private IPkcs11Library libreria;
        private ISlot slot;
        private ISession sesion;
        private int numeroError;
        private string descripcionError = "";
        private bool mensajes;

        /// <summary>Ejecuta una operación: el error queda a 0 si acaba bien, o con el motivo del fallo.</summary>
        private T Ejecutar<T>(T fallo, Func<T> operacion)
        {
            numeroError = 0;
            descripcionError = "";
            try
            {
                return operacion();
            }
            catch (Pkcs11Exception e) { Fallo((int)e.RV, e.RV.ToString()); }
            catch (ErrorGestp11 e) { Fallo(e.numero, e.Message); }
            catch (Exception e) { Fallo(ERROR_DATOS, e.Message); }
            return fallo;
        }

        private void Fallo(int numero, string descripcion)
        {
            numeroError = numero;
            descripcionError = descripcion;
            if (mensajes) Ventanas.Mensaje(descripcion);
        }

        private IPkcs11Library Libreria() => libreria ?? throw new ErrorGestp11(ERROR_SIN_LIBRERIA, "No hay ninguna librería cargada");
        private ISlot Slot() => Libreria() != null && slot != null ? slot : throw new ErrorGestp11(ERROR_SIN_TOKEN, "No hay ningún token seleccionado");
        private ISession Sesion() => sesion ??= Slot().OpenSession(SessionType.ReadWrite);

        private void Deseleccionar()
        {
            slot?.CloseAllSessions();
            slot = null;
            sesion = null;
        }

        #region Librería
        public bool CargarLibreria(string nombredll) => Ejecutar(false, () =>
        {
            Deseleccionar();
            libreria?.Dispose();
            libreria = null;
            libreria = fabricas.Pkcs11LibraryFactory.LoadPkcs11Library(fabricas, nombredll, AppType.MultiThreaded);
            return true;
        });

        public bool DescargarLibreria() => Ejecutar(false, () =>
        {
            Libreria();
            Deseleccionar();
            libreria.Dispose();
            libreria = null;
            return true;
        });

        public string VersionLibreria() => Ejecutar("", () => Libreria().GetInfo().LibraryVersion);
        public string VersionProducto() => Ejecutar("", () => Slot().GetTokenInfo().FirmwareVersion);
        public int TotalLectores() => Ejecutar(0, () => Libreria().GetSlotList(SlotsType.WithOrWithoutTokenPresent).Count);
        #endregion

        #region Tokens
        private static InfoToken Info(ITokenInfo t) => new InfoToken
        {
            etiqueta = t.Label.Trim(), fabricante = t.ManufacturerId.Trim(), modelo = t.Model.Trim(),
            numeroserie = t.SerialNumber.Trim(), flags = (uint)t.TokenFlags.Flags
        };

        private List<(ISlot slot, InfoToken info)> Presentes() =>
            Libreria().GetSlotList(SlotsType.WithTokenPresent).Select(s => (s, Info(s.GetTokenInfo()))).ToList();

        /// <summary>Un texto vacío o nulo del filtro admite cualquier valor.</summary>
        private static bool Coincide(string filtro, string valor) => string.IsNullOrEmpty(filtro) || filtro == valor;

        private static bool Coincide(InfoToken filtro, InfoToken token) =>
            Coincide(filtro.fabricante, token.fabricante) && Coincide(filtro.modelo, token.modelo) &&
            Coincide(filtro.etiqueta, token.etiqueta) && Coincide(filtro.numeroserie, token.numeroserie) &&
            (token.flags & filtro.flags) == filtro.flags;

        private InfoToken Seleccionar(Func<InfoToken, bool> condicion) => Ejecutar(new InfoToken(), () =>
        {
            Deseleccionar();
            var (elegido, info) = Presentes().FirstOrDefault(p => condicion(p.info));
            slot = elegido ?? throw new ErrorGestp11(ERROR_SIN_TOKEN, "Ningún token coincide con la selección");
            return info;
        });

        public InfoTokens Tokens => Ejecutar(new InfoTokens(), () =>
        {
            InfoTokens tokens = new InfoTokens();
            tokens.AddRange(Presentes().Select(p => p.info));
            return tokens;
        });

        public InfoToken TokenSeleccionado => Ejecutar(new InfoToken(), () => Info(Slot().GetTokenInfo()));
        public string EtiquetaTokenSeleccionado() => Ejecutar("", () => Slot().GetTokenInfo().Label.Trim());

        public int TotalToken(string fabricante, string modelo, string etiqueta) => Ejecutar(0, () =>
            Presentes().Count(p => Coincide(new InfoToken { fabricante = fabricante, modelo = modelo, etiqueta = etiqueta }, p.info)));

        public InfoToken SeleccionarToken(string fabricante, string modelo, string etiqueta, bool soloInicializados) =>
            Seleccionar(i => Coincide(new InfoToken { fabricante = fabricante, modelo = modelo, etiqueta = etiqueta,
                flags = soloInicializados ? CKF.CKF_TOKEN_INITIALIZED : 0 }, i));

        public InfoToken SeleccionTokenPorFiltro(InfoTokens filtros) => Seleccionar(i => filtros.Any(f => Coincide(f, i)));

        public bool CargarLibreriasSeleccionarToken(string dll, string numeroserie) =>
            CargarLibreria(dll) && Seleccionar(i => i.numeroserie == numeroserie).numeroserie != null;

        public bool ObtenerInfoToken(valor cadena) => Ejecutar(false, () =>
        {
            ITokenInfo t = Slot().GetTokenInfo();
            cadena.valor = $"Etiqueta: {t.Label.Trim()}; Fabricante: {t.ManufacturerId.Trim()}; Modelo: {t.Model.Trim()}; " +
                $"Número de serie: {t.SerialNumber.Trim()}; Versión hardware: {t.HardwareVersion}; Versión firmware: {t.FirmwareVersion}";
            return true;
        });
        #endregion

        #region PIN y PUK
        private void Salir()
        {
            try { Sesion().Logout(); } catch (Pkcs11Exception) { }
        }

        /// <summary>Entra como responsable de seguridad (PUK) y sale al acabar.</summary>
        private void ComoSO(string puk, Action<ISession> operacion)
        {
            Salir();
            Sesion().Login(CKU.CKU_SO, puk);
            try { operacion(sesion); } finally { Salir(); }
        }

        public bool Login(string pin) => Ejecutar(false, () =>
        {
            Salir();
            Sesion().Login(CKU.CKU_USER, pin);
            return true;
        });

        public bool CambiarPIN(string antiguopin, string nuevopin) => Ejecutar(false, () =>
        {
            Sesion().SetPin(antiguopin, nuevopin);
            return true;
        });

        public bool CambiarPUK(string antiguopuk, string nuevopuk) => Ejecutar(false, () =>
        {
            ComoSO(antiguopuk, s => s.SetPin(antiguopuk, nuevopuk));
            return true;
        });

        public bool DesbloquearPIN(string puk, string nuevopin) => Ejecutar(false, () =>
        {
            ComoSO(puk, s => s.InitPin(nuevopin));
            return true;
        });

        /// <summary>Sin etiqueta (Type.Missing) el token conserva la que tiene.</summary>
        public bool InicializarToken(string antiguopuk, string nuevopuk, string nuevopin, object etiqueta) => Ejecutar(false, () =>
        {
            ISlot elegido = Slot();
            elegido.CloseAllSessions();
            sesion = null;
            elegido.InitToken(antiguopuk, etiqueta as string ?? elegido.GetTokenInfo().Label.Trim());
            ComoSO(antiguopuk, s =>
            {
                s.InitPin(nuevopin);
                s.SetPin(antiguopuk, nuevopuk);
            });
            return true;
        });

        public bool UsuarioCambiarPIN() => Ejecutar(false, () => CambiarPIN(Ventanas.Pedir("PIN actual"), Ventanas.Pedir("Nuevo PIN")));
        public bool UsuarioCambiarPUK() => Ejecutar(false, () => CambiarPUK(Ventanas.Pedir("PUK actual"), Ventanas.Pedir("Nuevo PUK")));
        public bool UsuarioDesbloquearPIN() => Ejecutar(false, () => DesbloquearPIN(Ventanas.Pedir("PUK"), Ventanas.Pedir("Nuevo PIN")));
        public bool MixtoCambiarPIN(string pin) => Ejecutar(false, () => CambiarPIN(pin, Ventanas.Pedir("Nuevo PIN")));
        public bool MixtoCambiarPUK(string puk) => Ejecutar(false, () => CambiarPUK(puk, Ventanas.Pedir("Nuevo PUK")));
        public bool MixtoDesbloquearPIN(string puk) => Ejecutar(false, () => DesbloquearPIN(puk, Ventanas.Pedir("Nuevo PIN")));
        #endregion

        #region Errores y objetos
        public int NumeroError() => numeroError;
        public string DescripcionError() => descripcionError;
        public void HabilitarMensajes() { mensajes = true; }
        public void DeshabilitarMensajes() { mensajes = false; }
        public valor ObjetoValor() => new valor();
        public Filtro ObjetoFiltro() => new Filtro();
        #endregion
    }
}
