// Stand-in for the data types of the token maker's COM component indratoken, which can't be had
// here: only the members that src/Wrapper.cs uses, in the shapes a COM client sees them (VARIANT
// fields read as dynamic, properties set through set_... methods).
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace indratoken
{
    /// <summary>Bits de uso de clave, numerados como X509KeyUsageFlags.</summary>
    public enum tipoUsoClave { }

    /// <summary>Valor de entrada/salida (VARIANT). Como en COM, es una interfaz que <c>new</c> crea
    /// por su coclase, pues una clase no puede tener un miembro de su mismo nombre.</summary>
    [ComImport, Guid("6C1E0D7A-3B52-4E8F-9A41-2D7B5C0E9F13"), CoClass(typeof(valorClass))]
    public interface valor
    {
        dynamic valor { get; set; }
    }

    public class valorClass : valor
    {
        public dynamic valor { get; set; }
    }

    public class InfoToken
    {
        public string etiqueta, fabricante, modelo, numeroserie;
        public uint flags;
    }

    public class InfoTokens : List<InfoToken> { }

    public class certificado
    {
        public dynamic asunto, clavepublica, emisor, hash, numeroserie, pkid, politica, usodeclave = 0,
            usoextendidoclave, validodesde, validohasta, valorbinario;

        public void set_asunto(string v) { asunto = v; }
        public void set_clavepublica(string v) { clavepublica = v; }
        public void set_emisor(string v) { emisor = v; }
        public void set_hash(string v) { hash = v; }
        public void set_numeroserie(string v) { numeroserie = v; }
        public void set_pkid(string v) { pkid = v; }
        public void set_politica(string v) { politica = v; }
        public void set_usodeclave(int v) { usodeclave = v; }
        public void set_usoextendidoclave(string v) { usoextendidoclave = v; }
        public void set_validodesde(string v) { validodesde = v; }
        public void set_validohasta(string v) { validohasta = v; }
        public void set_valorbinario(string v) { valorbinario = v; }
    }

    /// <summary>Propiedad con índice de COM: <c>filtro.asunto[false]</c> devuelve el valor fijado.</summary>
    public class Campo
    {
        internal dynamic valor;
        public dynamic this[bool no] => valor;
    }

    /// <summary>Filtro de certificados; cada campo fijado debe cumplirse, o no cumplirse si su not... es true.</summary>
    public class Filtro
    {
        public bool notasunto, notemisor, notnumerodeserie, notpolitica, notusodeclave, notusoextendidoclave,
            notvalidodesde, notvalidohasta;
        public Campo asunto = new Campo(), emisor = new Campo(), numeroserie = new Campo(), politica = new Campo(),
            usodeclave = new Campo { valor = (tipoUsoClave)0 }, usoextendidoclave = new Campo(),
            validodesde = new Campo(), validohasta = new Campo();

        public void set_asunto(bool no, string v) { notasunto = no; asunto.valor = v; }
        public void set_emisor(bool no, string v) { notemisor = no; emisor.valor = v; }
        public void set_numeroserie(bool no, string v) { notnumerodeserie = no; numeroserie.valor = v; }
        public void set_politica(bool no, string v) { notpolitica = no; politica.valor = v; }
        public void set_usodeclave(bool no, tipoUsoClave v) { notusodeclave = no; usodeclave.valor = v; }
        public void set_usoextendidoclave(bool no, string v) { notusoextendidoclave = no; usoextendidoclave.valor = v; }
        public void set_validodesde(bool no, string v) { notvalidodesde = no; validodesde.valor = v; }
        public void set_validohasta(bool no, string v) { notvalidohasta = no; validohasta.valor = v; }
    }
}
