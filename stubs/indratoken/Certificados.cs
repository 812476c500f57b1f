// Stand-in for indratoken.Gestp11 (see Gestp11.cs): keys, certificates and certificate filters on
// the selected token, through Pkcs11Interop; the X.509 and PKCS#10/#12 work is .NET's own.
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace indratoken
{
    public partial class Gestp11
    {
        private readonly List<Filtro> filtros = new List<Filtro>();
        private List<(X509Certificate2 cert, byte[] id)> listado;
        private int posicion;
        private bool bloquearExtraer;

        #region Objetos del token
        private IObjectAttribute A(CKA tipo, dynamic valor) => fabricas.ObjectAttributeFactory.Create(tipo, valor);
        private List<IObjectHandle> Buscar(params IObjectAttribute[] plantilla) => Sesion().FindAllObjects(plantilla.ToList());
        private List<IObjectHandle> Buscar(CKO clase, params IObjectAttribute[] plantilla) => Buscar(plantilla.Append(A(CKA.CKA_CLASS, clase)).ToArray());
        private byte[] Leer(IObjectHandle objeto, CKA tipo) => Sesion().GetAttributeValue(objeto, new List<CKA> { tipo })[0].GetValueAsByteArray();

        private List<(X509Certificate2 cert, byte[] id)> Certificados() =>
            Buscar(CKO.CKO_CERTIFICATE).Select(o => (X509CertificateLoader.LoadCertificate(Leer(o, CKA.CKA_VALUE)), Leer(o, CKA.CKA_ID) ?? new byte[0])).ToList();

        /// <summary>CKA_ID de la clave del token con ese módulo; si no la hay, el SHA-1 del módulo.</summary>
        private byte[] IdPorModulo(byte[] modulo)
        {
            IObjectHandle clave = Buscar(CKO.CKO_PRIVATE_KEY, A(CKA.CKA_MODULUS, modulo))
                .Concat(Buscar(CKO.CKO_PUBLIC_KEY, A(CKA.CKA_MODULUS, modulo))).FirstOrDefault();
            return clave != null ? Leer(clave, CKA.CKA_ID) : SHA1.HashData(modulo);
        }

        private void GuardarCert(X509Certificate2 cert, byte[] id) => Sesion().CreateObject(new List<IObjectAttribute>
        {
            A(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), A(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), A(CKA.CKA_TOKEN, true),
            A(CKA.CKA_LABEL, cert.GetNameInfo(X509NameType.SimpleName, false)),
            A(CKA.CKA_ID, id ?? IdPorModulo(cert.GetRSAPublicKey().ExportParameters(false).Modulus)),
            A(CKA.CKA_SUBJECT, cert.SubjectName.RawData), A(CKA.CKA_ISSUER, cert.IssuerName.RawData), A(CKA.CKA_VALUE, cert.RawData)
        });

        /// <summary>Guarda la clave privada y su certificado con el CKA_ID pkid (hex) o, sin él, el del módulo.</summary>
        private void GuardarCertClave(X509Certificate2 cert, RSAParameters k, string etiqueta, bool exportable, string pkid)
        {
            byte[] id = string.IsNullOrEmpty(pkid) ? IdPorModulo(k.Modulus) : Convert.FromHexString(pkid);
            Sesion().CreateObject(new List<IObjectAttribute>
            {
                A(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), A(CKA.CKA_KEY_TYPE, CKK.CKK_RSA), A(CKA.CKA_TOKEN, true),
                A(CKA.CKA_PRIVATE, true), A(CKA.CKA_LABEL, etiqueta), A(CKA.CKA_ID, id), A(CKA.CKA_SIGN, true),
                A(CKA.CKA_DECRYPT, true), A(CKA.CKA_SENSITIVE, !exportable), A(CKA.CKA_EXTRACTABLE, exportable),
                A(CKA.CKA_MODULUS, k.Modulus), A(CKA.CKA_PUBLIC_EXPONENT, k.Exponent), A(CKA.CKA_PRIVATE_EXPONENT, k.D),
                A(CKA.CKA_PRIME_1, k.P), A(CKA.CKA_PRIME_2, k.Q), A(CKA.CKA_EXPONENT_1, k.DP),
                A(CKA.CKA_EXPONENT_2, k.DQ), A(CKA.CKA_COEFFICIENT, k.InverseQ)
            });
            GuardarCert(cert, id);
        }

        private static X509Certificate2 Cargar(string base64) => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));

        private X509Certificate2 PorHash(string hash) =>
            Certificados().Select(c => c.cert).FirstOrDefault(c => c.Thumbprint.Equals(hash, StringComparison.OrdinalIgnoreCase))
            ?? throw new ErrorGestp11(ERROR_NO_ENCONTRADO, "El certificado no está en el token");
        #endregion

        #region Claves
        private (IObjectHandle privada, RSA publica) GenerarPar(int nbits, string etiqueta, bool exportable)
        {
            byte[] id = RandomNumberGenerator.GetBytes(20);
            Sesion().GenerateKeyPair(fabricas.MechanismFactory.Create(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                new List<IObjectAttribute>
                {
                    A(CKA.CKA_TOKEN, true), A(CKA.CKA_LABEL, etiqueta), A(CKA.CKA_ID, id), A(CKA.CKA_MODULUS_BITS, (ulong)nbits),
                    A(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }), A(CKA.CKA_VERIFY, true), A(CKA.CKA_ENCRYPT, true)
                },
                new List<IObjectAttribute>
                {
                    A(CKA.CKA_TOKEN, true), A(CKA.CKA_PRIVATE, true), A(CKA.CKA_LABEL, etiqueta), A(CKA.CKA_ID, id),
                    A(CKA.CKA_SIGN, true), A(CKA.CKA_DECRYPT, true), A(CKA.CKA_SENSITIVE, !exportable), A(CKA.CKA_EXTRACTABLE, exportable)
                },
                out IObjectHandle publica, out IObjectHandle privada);
            RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = Leer(publica, CKA.CKA_MODULUS), Exponent = Leer(publica, CKA.CKA_PUBLIC_EXPONENT) });
            return (privada, rsa);
        }

        private byte[] Firmar(IObjectHandle clave, byte[] datos) =>
            Sesion().Sign(fabricas.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), clave, datos);

        /// <summary>Firma con la clave privada del token lo que .NET construye (la petición PKCS#10).</summary>
        private class FirmaToken : X509SignatureGenerator
        {
            private readonly Gestp11 gestp11;
            private readonly IObjectHandle clave;
            private readonly X509SignatureGenerator rsa;

            public FirmaToken(Gestp11 gestp11, IObjectHandle clave, RSA publica)
            {
                this.gestp11 = gestp11;
                this.clave = clave;
                rsa = CreateForRSA(publica, RSASignaturePadding.Pkcs1);
            }

            public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hash) => rsa.GetSignatureAlgorithmIdentifier(hash);
            public override byte[] SignData(byte[] datos, HashAlgorithmName hash) => gestp11.Firmar(clave, datos);
            protected override PublicKey BuildPublicKey() => rsa.PublicKey;
        }

        public bool GenerarParClavesRSA(int nbits, string etiqueta, valor pkcs1, valor pkcs1firmado, bool exportable) => Ejecutar(false, () =>
        {
            var (privada, publica) = GenerarPar(nbits, etiqueta, exportable);
            byte[] der = publica.ExportRSAPublicKey();
            pkcs1.valor = Convert.ToBase64String(der);
            pkcs1firmado.valor = Convert.ToBase64String(Firmar(privada, der));
            return true;
        });

        public bool GenerarParClavesRSAPkcs10(int nbits, string etiqueta, string asunto, valor pkcs10, bool exportable) => Ejecutar(false, () =>
        {
            var (privada, publica) = GenerarPar(nbits, etiqueta, exportable);
            CertificateRequest peticion = new CertificateRequest(new X500DistinguishedName(asunto), publica, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            pkcs10.valor = Convert.ToBase64String(peticion.CreateSigningRequest(new FirmaToken(this, privada, publica)));
            return true;
        });
        #endregion

        #region Almacenar
        public bool AlmacenarCert(string certificado) => Ejecutar(false, () =>
        {
            GuardarCert(Cargar(certificado), null);
            return true;
        });

        public bool AlmacenarCertClaveRSA(string certificado, string etiquetapk, string n, string e, string d, string p, string q,
            string e1, string e2, string coef, bool exportable, string pkid) => Ejecutar(false, () =>
        {
            RSAParameters clave = new RSAParameters
            {
                Modulus = Convert.FromBase64String(n), Exponent = Convert.FromBase64String(e), D = Convert.FromBase64String(d),
                P = Convert.FromBase64String(p), Q = Convert.FromBase64String(q), DP = Convert.FromBase64String(e1),
                DQ = Convert.FromBase64String(e2), InverseQ = Convert.FromBase64String(coef)
            };
            GuardarCertClave(Cargar(certificado), clave, etiquetapk, exportable, pkid);
            return true;
        });

        /// <summary>Con level 1 o más guarda también los demás certificados del fichero.</summary>
        public bool ImportarPKCS12(string pkcs12, string password, int level, bool exportable, bool importHasPkCertsOnly, string pkid) => Ejecutar(false, () =>
        {
            X509Certificate2Collection certs = X509CertificateLoader.LoadPkcs12Collection(Convert.FromBase64String(pkcs12), password, X509KeyStorageFlags.Exportable);
            X509Certificate2 conClave = certs.FirstOrDefault(c => c.HasPrivateKey);
            if (conClave == null && !importHasPkCertsOnly) throw new ErrorGestp11(ERROR_DATOS, "El PKCS#12 no tiene clave privada");
            if (conClave != null)
                GuardarCertClave(conClave, conClave.GetRSAPrivateKey().ExportParameters(true), conClave.GetNameInfo(X509NameType.SimpleName, false), exportable, pkid);
            foreach (X509Certificate2 c in certs.Where(c => c != conClave && (level >= 1 || conClave == null)))
                GuardarCert(c, null);
            return true;
        });
        #endregion

        #region Listado con filtros
        private static List<string> Politicas(X509Certificate2 c)
        {
            List<string> oids = new List<string>();
            X509Extension extension = c.Extensions["2.5.29.32"];
            if (extension == null) return oids;
            AsnReader secuencia = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (secuencia.HasData) oids.Add(secuencia.ReadSequence().ReadObjectIdentifier());
            return oids;
        }

        private static List<string> UsosExtendidos(X509Certificate2 c) =>
            c.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).Select(o => o.Value).ToList();

        private static int UsoClave(X509Certificate2 c) => (int)(c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? 0);

        private static DateTime Fecha(string texto) => DateTime.Parse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        private static string Iso(DateTime fecha) => fecha.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>Un campo vacío no filtra; si no, debe cumplirse, o no cumplirse cuando su not... es true.</summary>
        private static bool Cumple(Campo campo, bool no, Func<string, bool> condicion)
        {
            string texto = campo.valor?.ToString();
            return string.IsNullOrEmpty(texto) || condicion(texto) != no;
        }

        private static bool Pasa(Filtro f, X509Certificate2 c)
        {
            int bits = (int)f.usodeclave.valor;
            return Cumple(f.asunto, f.notasunto, v => c.Subject.Contains(v, StringComparison.OrdinalIgnoreCase))
                && Cumple(f.emisor, f.notemisor, v => c.Issuer.Contains(v, StringComparison.OrdinalIgnoreCase))
                && Cumple(f.numeroserie, f.notnumerodeserie, v => v.Equals(c.SerialNumber, StringComparison.OrdinalIgnoreCase))
                && Cumple(f.politica, f.notpolitica, v => Politicas(c).Contains(v))
                && (bits == 0 || ((UsoClave(c) & bits) == bits) != f.notusodeclave)
                && Cumple(f.usoextendidoclave, f.notusoextendidoclave, v => UsosExtendidos(c).Contains(v))
                && Cumple(f.validodesde, f.notvalidodesde, v => Fecha(v) <= c.NotBefore.ToUniversalTime())
                && Cumple(f.validohasta, f.notvalidohasta, v => Fecha(v) >= c.NotAfter.ToUniversalTime());
        }

        private bool Rellenar(certificado cert)
        {
            if (listado == null || posicion >= listado.Count) throw new ErrorGestp11(ERROR_NO_ENCONTRADO, "No hay más certificados");
            var (c, id) = listado[posicion];
            cert.set_asunto(c.Subject);
            cert.set_emisor(c.Issuer);
            cert.set_numeroserie(c.SerialNumber);
            cert.set_hash(c.Thumbprint);
            cert.set_clavepublica(Convert.ToBase64String(c.GetPublicKey()));
            cert.set_pkid(Convert.ToHexString(id));
            cert.set_politica(string.Join(", ", Politicas(c)));
            cert.set_usodeclave(UsoClave(c));
            cert.set_usoextendidoclave(string.Join(", ", UsosExtendidos(c)));
            cert.set_validodesde(Iso(c.NotBefore));
            cert.set_validohasta(Iso(c.NotAfter));
            cert.set_valorbinario(Convert.ToBase64String(c.RawData));
            return true;
        }

        public bool AgregarFiltro(Filtro filtro) => Ejecutar(false, () =>
        {
            filtros.Add(filtro ?? throw new ErrorGestp11(ERROR_DATOS, "Filtro no válido"));
            return true;
        });

        public bool BorrarFiltros() => Ejecutar(false, () =>
        {
            filtros.Clear();
            return true;
        });

        public bool PrimerCertificado(certificado cert) => Ejecutar(false, () =>
        {
            listado = Certificados().Where(c => filtros.All(f => Pasa(f, c.cert))).ToList();
            posicion = 0;
            return Rellenar(cert);
        });

        public bool SiguienteCertificado(certificado cert) => Ejecutar(false, () =>
        {
            posicion++;
            return Rellenar(cert);
        });
        #endregion

        #region Eliminar
        public bool EliminarCertificados(bool borrarclaves, valor numero) => Ejecutar(false, () =>
        {
            numero.valor = 0;
            List<IObjectHandle> certs = Buscar(CKO.CKO_CERTIFICATE);
            IEnumerable<IObjectHandle> objetos = borrarclaves ? certs.Concat(Buscar(CKO.CKO_PRIVATE_KEY)).Concat(Buscar(CKO.CKO_PUBLIC_KEY)) : certs;
            foreach (IObjectHandle objeto in objetos.ToList()) Sesion().DestroyObject(objeto);
            numero.valor = certs.Count;
            return true;
        });

        public bool EliminarTodo() => Ejecutar(false, () =>
        {
            foreach (IObjectHandle objeto in Buscar()) Sesion().DestroyObject(objeto);
            return true;
        });

        public bool EliminarClaveSinCertificado(string etiqueta) => Ejecutar(false, () =>
        {
            HashSet<string> conCertificado = Certificados().Select(c => Convert.ToHexString(c.id)).ToHashSet();
            List<IObjectHandle> claves = Buscar(CKO.CKO_PRIVATE_KEY, A(CKA.CKA_LABEL, etiqueta)).Concat(Buscar(CKO.CKO_PUBLIC_KEY, A(CKA.CKA_LABEL, etiqueta)))
                .Where(o => !conCertificado.Contains(Convert.ToHexString(Leer(o, CKA.CKA_ID) ?? new byte[0]))).ToList();
            if (claves.Count == 0) throw new ErrorGestp11(ERROR_NO_ENCONTRADO, "No hay ninguna clave sin certificado con esa etiqueta");
            foreach (IObjectHandle clave in claves) Sesion().DestroyObject(clave);
            return true;
        });
        #endregion

        #region Ventanas del anfitrión
        public bool MostrarCertificado(string idCert) => Ejecutar(false, () =>
        {
            Ventanas.Certificado(PorHash(idCert));
            return true;
        });

        public bool CertFirmaOutlook(string certificado) => Ejecutar(false, () =>
        {
            Ventanas.Outlook(true, PorHash(certificado));
            return true;
        });

        public bool CertCifradoOutlook(string certificado) => Ejecutar(false, () =>
        {
            Ventanas.Outlook(false, PorHash(certificado));
            return true;
        });

        public bool BloquearExtraerSmartCard(bool bloquear) => Ejecutar(false, () =>
        {
            bloquearExtraer = bloquear;
            return true;
        });

        public void ActivarBarra() => Ventanas.Barra(true);
        public void DesactivarBarra() => Ventanas.Barra(false);
        #endregion
    }
}
