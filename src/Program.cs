/*
 * Runs a loop that reads length-prefixed JSON requests from standard input, dispatches each by its
 * "op" field to a matching Wrapper method, and writes the JSON result back to standard output with
 * the same framing. A frame is a 4-byte length, read and written with BitConverter in machine byte
 * order, followed by that many bytes of UTF-8 JSON. For each message, GetMessage stores the
 * request in the shared inMessage, then CallMethod reads it, and then SendMessage writes the
 * reply, so these calls must run in that order. Defining DEBUG keeps the Debug.WriteLine call
 * compiled in.
 */
#define DEBUG

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace DigitalSignatureWrapper
{
    internal static class Program
    {
        /// <summary>
        /// Holds the most recently parsed request. GetMessage writes it, and CallMethod and Main
        /// read it. A failed read leaves the previous request in place, but Main skips dispatch in
        /// that case.
        /// </summary>
        private static JObject inMessage;

        /// <summary>
        /// Both streams are opened once and reused for every message. Standard output carries only
        /// protocol frames.
        /// </summary>
        private static Stream stdin = Console.OpenStandardInput();
        private static Stream stdout = Console.OpenStandardOutput();

        private static void Main(string[] args)
        {
            bool terminate = false;
            // Only GetMessage sets terminate, and only on a clean end of stream at a header
            // boundary.
            while (!terminate)
            {
                // A false result without terminate set means a bad frame. No reply is sent, and
                // the next pass reads the following 4 bytes as a new header.
                if (GetMessage(ref terminate))
                {
                    JObject response = CallMethod();
                    // CallMethod returns null for unknown ops and for the two message toggles, so
                    // the caller still gets an object carrying only the id.
                    if (response == null)
                        response = new JObject();
                    // Echoing the request's id lets the caller match each reply to its request.
                    response["id"] = inMessage["id"];
                    SendMessage(response);
                }
            }
        }

        private static bool GetMessage(ref bool terminate)
        {
            try
            {
                // The fixed 10240-byte buffer sets the largest body accepted. The same buffer
                // first holds the header and is then overwritten by the body.
                byte[] buffer = new byte[10240];
                // With throwOnEndOfStream false, a stream that closes early returns a short count
                // instead of throwing. A count of 0 means the peer closed between messages. A
                // count of 1 to 3 means a truncated header and is reported as an error.
                int read = stdin.ReadAtLeast(buffer.AsSpan(0, 4), 4, false);
                if (read != 4)
                {
                    if (read == 0)
                    {
                        terminate = true;
                        return false;
                    }
                    throw new Exception("Error al recibir el header");
                }

                // For example, header bytes 1A 00 00 00 decode to 26 on a little-endian machine. A
                // length of 0, a negative length, a length over 10240, or a body shorter than
                // declared throws instead of parsing.
                int length = BitConverter.ToInt32(buffer, 0);
                if (length > 0 && length <= buffer.Length && stdin.ReadAtLeast(buffer.AsSpan(0, length), length, false) == length)
                    inMessage = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length));
                else
                    throw new Exception("La longitud recibida no coincide con la indicada");

                return true;
            }
            catch (Exception ex)
            {
                // Errors go to standard error because anything extra written to standard output
                // would break the reply framing.
                Console.Error.WriteLine("Control the exception!!!! {0}", ex);
                return false;
            }
        }

        private static JObject CallMethod()
        {
            try
            {
                // Ops are matched by exact, case-sensitive string. A missing "op" throws, and the
                // catch below turns that into an error reply.
                switch (inMessage["op"].ToString())
                {
                    case "Tokens":
                        return Wrapper.Tokens();
                    case "TokenSeleccionado":
                        return Wrapper.TokenSeleccionado();
                    case "CargarLibreria":
                        // A "params" value that is not a JSON object makes this cast throw. An
                        // absent "params" passes null to the Wrapper method.
                        return Wrapper.CargarLibreria((JObject)inMessage["params"]);
                    case "CargarLibreriasSeleccionarToken":
                        return Wrapper.CargarLibreriasSeleccionarToken((JObject)inMessage["params"]);
                    case "SeleccionTokenPorFiltro":
                        return Wrapper.SeleccionTokenPorFiltro((JObject)inMessage["params"]);
                    case "SeleccionarToken":
                        return Wrapper.SeleccionarToken((JObject)inMessage["params"]);
                    case "ObtenerInfoToken":
                        return Wrapper.ObtenerInfoToken((JObject)inMessage["params"]);
                    case "AgregarFiltro":
                        Debug.WriteLine("Llamada a la funcion AgregarFiltro");
                        return Wrapper.AgregarFiltro((JObject)inMessage["params"]);
                    case "BorrarFiltros":
                        return Wrapper.BorrarFiltros();
                    case "InicializarToken":
                        return Wrapper.InicializarToken((JObject)inMessage["params"]);
                    case "EliminarCertificados":
                        return Wrapper.EliminarCertificados((JObject)inMessage["params"]);
                    case "EliminarTodo":
                        return Wrapper.EliminarTodo((JObject)inMessage["params"]);
                    case "GenerarParClavesRSA":
                        return Wrapper.GenerarParClavesRSA((JObject)inMessage["params"]);
                    case "AlmacenarCert":
                        return Wrapper.AlmacenarCert((JObject)inMessage["params"]);
                    case "AlmacenarCertClaveRSA":
                        return Wrapper.AlmacenarCertClaveRSA((JObject)inMessage["params"]);
                    case "PrimerCertificado":
                        return Wrapper.PrimerCertificado((JObject)inMessage["params"]);
                    case "SiguienteCertificado":
                        return Wrapper.SiguienteCertificado((JObject)inMessage["params"]);
                    case "CambiarPIN":
                        return Wrapper.CambiarPIN((JObject)inMessage["params"]);
                    case "CambiarPUK":
                        return Wrapper.CambiarPUK((JObject)inMessage["params"]);
                    case "DesbloquearPIN":
                        return Wrapper.DesbloquearPIN((JObject)inMessage["params"]);
                    case "UsuarioCambiarPIN":
                        return Wrapper.UsuarioCambiarPIN();
                    case "UsuarioCambiarPUK":
                        return Wrapper.UsuarioCambiarPUK();
                    case "UsuarioDesbloquearPIN":
                        return Wrapper.UsuarioDesbloquearPIN();
                    case "MixtoCambiarPIN":
                        return Wrapper.MixtoCambiarPIN((JObject)inMessage["params"]);
                    case "MixtoCambiarPUK":
                        return Wrapper.MixtoCambiarPUK((JObject)inMessage["params"]);
                    case "MixtoDesbloquearPIN":
                        return Wrapper.MixtoDesbloquearPIN((JObject)inMessage["params"]);
                    case "ObjetoValor":
                        return Wrapper.ObjetoValor();
                    case "ObjetoFiltro":
                        // The reflected name is this dispatch method's own, so the log label reads
                        // as Program.CallMethod().
                        string cur_method = "DigitalSignatureWrapper.Program." + MethodBase.GetCurrentMethod().Name + "()";
                        // When the log can't be opened, ObjetoFiltro is still answered.
                        try
                        {
                            // The log file is opened in append mode and reopened on each
                            // ObjetoFiltro call.
                            using (StreamWriter outputFile = new StreamWriter(@"D:\Logs\IxroraToken_log.txt", true))
                            {
                                outputFile.WriteLine("[" + DateTime.Now.ToString() + "][" + cur_method + "] - Llamada a la funcion ObjetoFiltro");
                                outputFile.Flush();
                                outputFile.Close();
                            }
                        }
                        catch (Exception) { }
                        return Wrapper.ObjetoFiltro();
                    case "ObjetoCertificado":
                        return Wrapper.ObjetoCertificado();
                    case "ObjetoInfoToken":
                        return Wrapper.ObjetoInfoToken();
                    case "ObjetoInfoTokens":
                        return Wrapper.ObjetoInfoTokens();
                    case "ImportarPKCS12":
                        return Wrapper.ImportarPKCS12((JObject)inMessage["params"]);
                    case "EliminarClaveSinCertificado":
                        return Wrapper.EliminarClaveSinCertificado((JObject)inMessage["params"]);
                    case "DescargarLibreria":
                        return Wrapper.DescargarLibreria();
                    case "VersionLibreria":
                        return Wrapper.VersionLibreria();
                    case "VersionProducto":
                        return Wrapper.VersionProducto();
                    case "TotalLectores":
                        return Wrapper.TotalLectores();
                    case "TotalToken":
                        return Wrapper.TotalToken((JObject)inMessage["params"]);
                    case "HabilitarMensajes":
                        // These two Wrapper calls return nothing, so null is returned and Main
                        // replies with just the id.
                        Wrapper.HabilitarMensajes();
                        return null;
                    case "DeshabilitarMensajes":
                        Wrapper.DeshabilitarMensajes();
                        return null;
                    case "EtiquetaTokenSeleccionado":
                        return Wrapper.EtiquetaTokenSeleccionado();
                    case "CertFirmaOutlook":
                        return Wrapper.CertFirmaOutlook((JObject)inMessage["params"]);
                    case "CertCifradoOutlook":
                        return Wrapper.CertCifradoOutlook((JObject)inMessage["params"]);
                    case "BloquearExtraerSmartCard":
                        return Wrapper.BloquearExtraerSmartCard((JObject)inMessage["params"]);
                    case "ActivarBarra":
                        return Wrapper.ActivarBarra();
                    case "DesactivarBarra":
                        return Wrapper.DesactivarBarra();
                    case "NumeroError":
                        return Wrapper.NumeroError();
                    case "DescripcionError":
                        return Wrapper.DescripcionError();
                    case "GenerarParClavesRSAPkcs10":
                        return Wrapper.GenerarParClavesRSAPkcs10((JObject)inMessage["params"]);
                    case "MostrarCertificado":
                        return Wrapper.MostrarCertificado((JObject)inMessage["params"]);
                    case "Login":
                        return Wrapper.Login((JObject)inMessage["params"]);
                    default:
                        // Unknown ops fall out of the switch to the final null return.
                        break;
                }
            }
            catch (Exception ex)
            {
                // Wrapper exceptions become a reply with an "err" field holding the exception
                // message. This keeps the main loop running.
                Console.Error.WriteLine("Fallo llamando al método de la API", ex);
                JObject error = new JObject();
                error.Add("err", ex.Message);
                return error;
            }

            return null;
        }

        private static void SendMessage(JObject returnMessage)
        {
            try
            {
                // The length prefix counts UTF-8 bytes, not characters. For example, {"id":1}
                // serializes to 8 bytes, giving the header 08 00 00 00 on a little-endian machine.
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(returnMessage));
                int length = bytes.Length;
                // The header is written before the body because the reader expects exactly 4
                // length bytes and then the JSON.
                stdout.Write(BitConverter.GetBytes(length), 0, 4);
                stdout.Write(bytes, 0, length);
            }
            catch (Exception ex)
            {
                // A failed send is only logged. Main then carries on and waits for the next
                // request.
                Console.Error.WriteLine("Fallo en el envio", ex);
            }
        }
    }
}
