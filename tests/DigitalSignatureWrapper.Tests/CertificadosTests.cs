/*
 * These tests build two self-signed RSA certificates in memory and send them, with or without
 * their private keys, to a host process with a fresh token. Through it they check key pair and
 * PKCS#10 generation, storing certificates and keys, PKCS#12 import levels, and the certificate
 * cursor with its filters. They also check deletion, the display ops that log to stderr, and the
 * errors for a missing login, a wrong password or an unknown certificate. All tests but the last
 * start with Preparar, so the token is selected and logged in. Recorrer walks PrimerCertificado
 * and SiguienteCertificado and returns the subjects the cursor yields.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    /// <summary>Keys, certificates, filters and the host's certificate windows, through the host process.</summary>
    public class CertificadosTests
    {
        /// <summary>
        /// The keys are static, so they are generated once for the class and shared by every test.
        /// </summary>
        private static readonly RSA claveA = RSA.Create(2048), claveB = RSA.Create(2048);

        /// <summary>Self-signed, with their keys. A: firma, clientAuth, política 1.2.3.4, 2025-2030. B: cifrado, 2026-06 a 2027-06.</summary>
        private static readonly X509Certificate2 certA = Crear("CN=Ana Prueba, O=Pruebas", claveA, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true, 2025, 2030),
            certB = Crear("CN=Luis Cifrado, O=Otra", claveB, X509KeyUsageFlags.KeyEncipherment, false, 2026, 2027);

        private static X509Certificate2 Crear(string asunto, RSA clave, X509KeyUsageFlags usos, bool firma, int desde, int hasta)
        {
            CertificateRequest peticion = new CertificateRequest(asunto, clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            peticion.CertificateExtensions.Add(new X509KeyUsageExtension(usos, false));
            if (firma)
            {
                peticion.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
                // The outer sequence is the certificatePolicies list and the inner one a single
                // PolicyInformation holding only the OID, with no qualifiers. It is added below
                // under extension OID 2.5.29.32.
                AsnWriter politicas = new AsnWriter(AsnEncodingRules.DER);
                using (politicas.PushSequence())
                using (politicas.PushSequence())
                    politicas.WriteObjectIdentifier("1.2.3.4");
                peticion.CertificateExtensions.Add(new X509Extension("2.5.29.32", politicas.Encode(), false));
            }
            return peticion.CreateSelfSigned(new DateTimeOffset(desde, firma ? 1 : 6, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(hasta, firma ? 1 : 6, 1, 0, 0, 0, TimeSpan.Zero));
        }

        private static string B64(byte[] datos) => Convert.ToBase64String(datos);

        /// <summary>
        /// Every private-key component is sent as base64. e1, e2 and coef carry DP, DQ and
        /// InverseQ, and pkid stays null unless given.
        /// </summary>
        private static object ConClave(X509Certificate2 cert, RSA clave, string etiquetapk, string pkid = null)
        {
            RSAParameters k = clave.ExportParameters(true);
            return new { certificado = B64(cert.RawData), etiquetapk, n = B64(k.Modulus), e = B64(k.Exponent), d = B64(k.D), p = B64(k.P), q = B64(k.Q), e1 = B64(k.DP), e2 = B64(k.DQ), coef = B64(k.InverseQ), exportable = false, pkid };
        }

        /// <summary>Asuntos de los certificados que recorre el cursor.</summary>
        private static List<string> Recorrer(Anfitrion host)
        {
            List<string> asuntos = new List<string>();
            // The loop stops at the first reply whose result is false, so an empty cursor yields
            // an empty list.
            for (JObject r = host.Pedir("PrimerCertificado"); (bool)r["result"]; r = host.Pedir("SiguienteCertificado"))
                asuntos.Add((string)r["outParams"]["certificado"]["asunto"]);
            return asuntos;
        }

        [Fact]
        public void LosParesDeClavesSeGeneranYFirmanEnElToken()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            JObject par = host.Pedir("GenerarParClavesRSA", new { nbits = 2048, etiqueta = "par", exportable = false });
            Assert.True((bool)par["result"]);
            // The returned public key must be 2048 bits, and pkcs1firmado must verify as a SHA-256
            // PKCS#1 v1.5 signature over those same key bytes. That shows the private half was
            // made and can be used.
            byte[] pkcs1 = Convert.FromBase64String((string)par["outParams"]["pkcs1"]["valor"]);
            RSA publica = RSA.Create();
            publica.ImportRSAPublicKey(pkcs1, out _);
            Assert.Equal(2048, publica.KeySize);
            Assert.True(publica.VerifyData(pkcs1, Convert.FromBase64String((string)par["outParams"]["pkcs1firmado"]["valor"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            JObject pkcs10 = host.Pedir("GenerarParClavesRSAPkcs10", new { nbits = 2048, etiqueta = "peticion", asunto = "CN=Ana Prueba, O=Pruebas", exportable = true });
            Assert.True((bool)pkcs10["result"]);
            // LoadSigningRequest checks the request's own signature by default, so a malformed or
            // unsigned request would throw here.
            CertificateRequest peticion = CertificateRequest.LoadSigningRequest(Convert.FromBase64String((string)pkcs10["outParams"]["pkcs10"]["valor"]), HashAlgorithmName.SHA256);
            Assert.Equal("CN=Ana Prueba, O=Pruebas", peticion.SubjectName.Name);
        }

        [Fact]
        public void LosCertificadosSeAlmacenanConSuClave()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            Assert.True((bool)host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA", "A1B2")));
            JObject primero = host.Pedir("PrimerCertificado");
            // A pkid passed in with the key is returned as is.
            Assert.Equal("A1B2", (string)primero["outParams"]["certificado"]["pkid"]);

            JObject par = host.Pedir("GenerarParClavesRSA", new { nbits = 1024, etiqueta = "par", exportable = false });
            RSA publica = RSA.Create();
            publica.ImportRSAPublicKey(Convert.FromBase64String((string)par["outParams"]["pkcs1"]["valor"]), out _);
            // This certificate is for the generated key, issued in certA's name and signed with
            // claveA, with serial 7 and one day of validity. Once it is stored, the key named par
            // counts as having a certificate, so the deletion below returns false.
            X509Certificate2 delPar = new CertificateRequest("CN=Del Par", publica, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(certA.SubjectName, X509SignatureGenerator.CreateForRSA(claveA, RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), new byte[] { 7 });
            Assert.True((bool)host.Resultado("AlmacenarCert", new { certificado = B64(delPar.RawData) }));
            Assert.False((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "par" }));

            // certB carries its private key, while the certA copy is loaded from raw bytes without
            // one. Level 0 adds just certB, taking the count from 2 to 3, and level 1 then adds
            // both, giving 5.
            X509Certificate2Collection coleccion = new X509Certificate2Collection { certB, X509CertificateLoader.LoadCertificate(certA.RawData) };
            string pkcs12 = B64(coleccion.Export(X509ContentType.Pkcs12, "secreto"));
            Assert.True((bool)host.Resultado("ImportarPKCS12", new { pkcs12, password = "secreto", level = 0 }));
            Assert.Equal(new[] { "CN=Ana Prueba, O=Pruebas", "CN=Del Par", "CN=Luis Cifrado, O=Otra" }, Recorrer(host).Order());
            Assert.True((bool)host.Resultado("ImportarPKCS12", new { pkcs12, password = "secreto", level = 1 }));
            Assert.Equal(5, Recorrer(host).Count);

            string sinClave = B64(new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(certB.RawData) }.Export(X509ContentType.Pkcs12, "secreto"));
            // A file whose certificate has no key is refused unless importHasPkCertsOnly is true,
            // and then it adds one more, giving 6.
            Assert.False((bool)host.Resultado("ImportarPKCS12", new { pkcs12 = sinClave, password = "secreto" }));
            Assert.True((bool)host.Resultado("ImportarPKCS12", new { pkcs12 = sinClave, password = "secreto", importHasPkCertsOnly = true }));
            Assert.Equal(6, Recorrer(host).Count);
        }

        [Fact]
        public void ElCursorRecorreLosCertificadosQuePasanLosFiltros()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA"));
            host.Resultado("AlmacenarCert", new { certificado = B64(certB.RawData) });
            Assert.Equal(2, Recorrer(host).Count);

            // The lower-case match shows asunto is compared without regard to case.
            Assert.True((bool)host.Resultado("AgregarFiltro", new { Filtro = new { asunto = "ANA" } }));
            JObject c = (JObject)host.Pedir("PrimerCertificado")["outParams"]["certificado"];
            Assert.Equal(certA.Thumbprint, (string)c["hash"]);
            Assert.Equal(certA.SerialNumber, (string)c["numeroserie"]);
            Assert.Equal(certA.Issuer, (string)c["emisor"]);
            Assert.Equal(B64(certA.GetPublicKey()), (string)c["clavepublica"]);
            // With no pkid given, the host uses the uppercase hex SHA-1 of the key's modulus.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(claveA.ExportParameters(false).Modulus)), (string)c["pkid"]);
            Assert.Equal("1.2.3.4", (string)c["politica"]);
            // 0xC0 is DigitalSignature 0x80 plus NonRepudiation 0x40.
            Assert.Equal(0xC0, (int)c["usodeclave"]);
            Assert.Equal("1.3.6.1.5.5.7.3.2", (string)c["usoextendidoclave"]);
            // The dates come back as UTC ISO strings, kept as text because Leer turns off date
            // parsing.
            Assert.Equal("2025-01-01T00:00:00Z", (string)c["validodesde"]);
            Assert.Equal("2030-01-01T00:00:00Z", (string)c["validohasta"]);
            Assert.Equal(B64(certA.RawData), (string)c["valorbinario"]);
            Assert.False((bool)host.Resultado("SiguienteCertificado"));

            Assert.True((bool)host.Resultado("BorrarFiltros"));
            Assert.Equal(2, Recorrer(host).Count);
        }

        [Fact]
        public void CadaCampoDelFiltroYSuNegacionSeCumplen()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            host.Resultado("AlmacenarCert", new { certificado = B64(certA.RawData) });
            host.Resultado("AlmacenarCert", new { certificado = B64(certB.RawData) });
            // Each value matches only the certificate in pasa. The validodesde threshold lies
            // between the two start dates and the validohasta threshold between the two end dates,
            // given as a bare date and a full UTC time respectively.
            var casos = new (string campo, string negacion, object valor, X509Certificate2 pasa)[]
            {
                ("asunto", "notasunto", "ana prueba", certA),
                ("emisor", "notemisor", "o=otra", certB),
                ("numeroserie", "notnumerodeserie", certA.SerialNumber, certA),
                ("politica", "notpolitica", "1.2.3.4", certA),
                ("usodeclave", "notusodeclave", 0xC0, certA),
                ("usoextendidoclave", "notusoextendidoclave", "1.3.6.1.5.5.7.3.2", certA),
                ("validodesde", "notvalidodesde", "2025-06-01", certB),
                ("validohasta", "notvalidohasta", "2028-01-01T00:00:00Z", certB),
            };
            foreach (var (campo, negacion, valor, pasa) in casos)
                foreach (bool no in new[] { false, true })
                {
                    host.Resultado("BorrarFiltros");
                    host.Resultado("AgregarFiltro", new { Filtro = new JObject { [campo] = JToken.FromObject(valor), [negacion] = no } });
                    // Negation flips which certificate passes. For asunto with no set to true,
                    // (certA == certA) != true is false, so only certB's subject is expected.
                    Assert.Equal(new[] { (pasa == certA) != no ? certA.Subject : certB.Subject }, Recorrer(host));
                }

            host.Resultado("BorrarFiltros");
            // 0xA0 is DigitalSignature plus KeyEncipherment. certA has only the first and certB
            // only the second, so an empty result means every requested bit must be present.
            host.Resultado("AgregarFiltro", new { Filtro = new { usodeclave = 0xA0 } });
            Assert.Empty(Recorrer(host));
            host.Resultado("BorrarFiltros");
            // Filters added one after another must all hold. The subject matches only certA and
            // the issuer only certB, so nothing passes.
            host.Resultado("AgregarFiltro", new { Filtro = new { asunto = "Ana" } });
            host.Resultado("AgregarFiltro", new { Filtro = new { emisor = "Otra" } });
            Assert.Empty(Recorrer(host));
        }

        [Fact]
        public void LosCertificadosYLasClavesSeEliminan()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA"));
            host.Resultado("AlmacenarCert", new { certificado = B64(certB.RawData) });
            host.Pedir("GenerarParClavesRSA", new { nbits = 1024, etiqueta = "suelta", exportable = false });
            // A key with no certificate is removed once, then is gone. A key stored with its
            // certificate cannot be removed this way.
            Assert.True((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "suelta" }));
            Assert.False((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "suelta" }));
            Assert.False((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "claveA" }));

            // With borrarclaves false, both certificates go and the count is 2, but claveA stays
            // behind as a key without a certificate.
            JObject eliminados = host.Pedir("EliminarCertificados", new { borrarclaves = false });
            Assert.Equal(2, (int)eliminados["outParams"]["numero"]["valor"]);
            Assert.True((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "claveA" }));

            host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA"));
            // With borrarclaves true, the key goes with its certificate.
            Assert.Equal(1, (int)host.Pedir("EliminarCertificados", new { borrarclaves = true })["outParams"]["numero"]["valor"]);
            Assert.False((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "claveA" }));

            host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA"));
            host.Pedir("GenerarParClavesRSA", new { nbits = 1024, etiqueta = "suelta", exportable = false });
            // EliminarTodo removes the certificates, and the loose key as well.
            Assert.True((bool)host.Resultado("EliminarTodo"));
            Assert.Empty(Recorrer(host));
            Assert.False((bool)host.Resultado("EliminarClaveSinCertificado", new { etiqueta = "suelta" }));
        }

        [Fact]
        public void LasVentanasDelAnfitrionMuestranElCertificado()
        {
            using Anfitrion host = new Anfitrion();
            host.Preparar();
            host.Resultado("AlmacenarCert", new { certificado = B64(certA.RawData) });
            Assert.True((bool)host.Resultado("MostrarCertificado", new { certificado = certA.Thumbprint }));
            Assert.True((bool)host.Resultado("CertFirmaOutlook", new { certificado = certA.Thumbprint }));
            Assert.True((bool)host.Resultado("CertCifradoOutlook", new { certificado = certA.Thumbprint }));
            // This op only has to return true here, as nothing is logged for it.
            Assert.True((bool)host.Resultado("BloquearExtraerSmartCard", new { bloquear = true }));
            host.Pedir("ActivarBarra");
            host.Pedir("DesactivarBarra");
            // The process is ended before the log is read, so every stderr line the ops wrote is
            // in Errores.
            host.Terminar();
            Assert.Contains("[certificado] Asunto: " + certA.Subject, host.Errores);
            Assert.Contains("[outlook] Certificado de firma: " + certA.Subject, host.Errores);
            Assert.Contains("[outlook] Certificado de cifrado: " + certA.Subject, host.Errores);
            Assert.Contains("[barra] visible", host.Errores);
            Assert.Contains("[barra] oculta", host.Errores);
        }

        [Fact]
        public void ElTokenRehusaSinLoginConClaveErroneaOCertificadoDesconocido()
        {
            using Anfitrion host = new Anfitrion();
            host.Resultado("CargarLibreria", new { nombredll = Anfitrion.Modulo });
            host.Resultado("SeleccionarToken", new { etiqueta = "Token A" });
            // There is no login in this test. 0x101 is the PKCS#11 code CKR_USER_NOT_LOGGED_IN.
            Assert.False((bool)host.Resultado("GenerarParClavesRSA", new { nbits = 1024, etiqueta = "x", exportable = false }));
            Assert.Equal("CKR_USER_NOT_LOGGED_IN", (string)host.Resultado("DescripcionError"));
            Assert.False((bool)host.Resultado("AlmacenarCertClaveRSA", ConClave(certA, claveA, "claveA")));
            Assert.Equal(0x101, (int)host.Resultado("NumeroError"));

            host.Resultado("Login", new { pin = "1111" });
            string pkcs12 = B64(new X509Certificate2Collection { certA }.Export(X509ContentType.Pkcs12, "secreto"));
            // A wrong PKCS#12 password gives 1005.
            Assert.False((bool)host.Resultado("ImportarPKCS12", new { pkcs12, password = "otra" }));
            Assert.Equal(1005, (int)host.Resultado("NumeroError"));
            // certA was never stored in this test's token, so its thumbprint is unknown, and the
            // ops return false with 1004.
            Assert.False((bool)host.Resultado("MostrarCertificado", new { certificado = certA.Thumbprint }));
            Assert.False((bool)host.Resultado("CertFirmaOutlook", new { certificado = certA.Thumbprint }));
            Assert.Equal(1004, (int)host.Resultado("NumeroError"));
        }
    }
}
