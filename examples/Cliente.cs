// Example client: does the browser's part of native messaging and no more. It starts the host
// (the dll given, by default the Debug build), sends each line of standard input as one request
// framed with its 4-byte length, and prints each answer as one line.
//   dotnet run examples/Cliente.cs [ruta/DigitalSignatureWrapper.dll] < peticiones.jsonl
using System.Diagnostics;
using System.Text;

string dll = args.Length > 0 ? args[0] : "src/bin/Debug/net10.0/DigitalSignatureWrapper.dll";
var anfitrion = Process.Start(new ProcessStartInfo("dotnet", new[] { dll })
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true
})!;
Stream entrada = anfitrion.StandardInput.BaseStream, salida = anfitrion.StandardOutput.BaseStream;

var lector = new Thread(() =>
{
    byte[] cabecera = new byte[4];
    while (salida.ReadAtLeast(cabecera, 4, false) == 4)
    {
        byte[] mensaje = new byte[BitConverter.ToInt32(cabecera)];
        salida.ReadExactly(mensaje);
        Console.WriteLine(Encoding.UTF8.GetString(mensaje));
    }
});
lector.Start();

string? linea;
while ((linea = Console.ReadLine()) != null)
{
    if (linea.Trim().Length == 0) continue;
    byte[] peticion = Encoding.UTF8.GetBytes(linea);
    entrada.Write(BitConverter.GetBytes(peticion.Length).Concat(peticion).ToArray());
    entrada.Flush();
}
entrada.Close();
lector.Join();
anfitrion.WaitForExit();
return anfitrion.ExitCode;
