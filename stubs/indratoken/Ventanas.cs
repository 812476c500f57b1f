// Plain stand-ins for the host's windows that the component shows (message window, PIN dialog,
// certificate window, Outlook's certificate choice, security bar): these are host UI, not rebuilt.
// Each writes what it would show to standard error; the PIN dialog asks each value as one line on
// the terminal, or takes the lines of the file that INDRATOKEN_DIALOGO names, in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace indratoken
{
    internal static class Ventanas
    {
        private static Queue<string> respuestas;
        private static string certificadoFirma, certificadoCifrado;

        internal static void Mensaje(string texto) => Console.Error.WriteLine("[mensaje] " + texto);

        /// <summary>Pide un valor al usuario; una respuesta vacía o ninguna cancela.</summary>
        internal static string Pedir(string pregunta)
        {
            string respuesta = null;
            string fichero = Environment.GetEnvironmentVariable("INDRATOKEN_DIALOGO");
            if (!string.IsNullOrEmpty(fichero))
            {
                respuestas ??= new Queue<string>(File.ReadAllLines(fichero));
                respuestas.TryDequeue(out respuesta);
            }
            else
            {
                try
                {
                    using FileStream terminal = new FileStream("/dev/tty", FileMode.Open, FileAccess.ReadWrite);
                    StreamWriter escritor = new StreamWriter(terminal);
                    escritor.Write(pregunta + ": ");
                    escritor.Flush();
                    respuesta = new StreamReader(terminal).ReadLine();
                }
                catch (IOException) { }
            }
            if (string.IsNullOrEmpty(respuesta)) throw new Gestp11.ErrorGestp11(Gestp11.ERROR_CANCELADO, "Cancelado por el usuario");
            return respuesta;
        }

        internal static void Certificado(X509Certificate2 c) =>
            Console.Error.WriteLine($"[certificado] Asunto: {c.Subject}; Emisor: {c.Issuer}; Válido desde {c.NotBefore:u} hasta {c.NotAfter:u}");

        internal static void Outlook(bool firma, X509Certificate2 c)
        {
            if (firma) certificadoFirma = c.Thumbprint; else certificadoCifrado = c.Thumbprint;
            Console.Error.WriteLine($"[outlook] Certificado de {(firma ? "firma" : "cifrado")}: {c.Subject} ({c.Thumbprint})");
        }

        internal static void Barra(bool visible) => Console.Error.WriteLine("[barra] " + (visible ? "visible" : "oculta"));
    }
}
