using indratoken;
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace DigitalSignatureWrapper
{
    /// <summary>
    /// Esta clase actúa como un wrapper convirtiendo las funciones de la api que no soportan 
    /// .net en funciones que si pueden ser interpretadas en c#.
    /// </summary>
    public static class Wrapper
    {
        public static string RESULT_PARAM = "result";
        public static string OUT_PARAMS = "outParams";
        /// <summary>
        /// One shared component instance serves every call, so the selected token, loaded library
        /// and filters persist between requests.
        /// </summary>
        public static Gestp11 gestp11 = new Gestp11();

        #region Serializacion

        #region SerializaResponse(JSon Output)
        /// <summary>
        /// Produces {"result":[...]} with one object per token, each carrying the five fields read
        /// below.
        /// </summary>
        public static JObject SerializeResponse(InfoTokens tokens)
        {
            JArray jtokens = new JArray();
            JObject jtoken;

            foreach (InfoToken token in tokens)
            {
                jtoken = new JObject();
                jtoken.Add("etiqueta", token.etiqueta);
                jtoken.Add("fabricante", token.fabricante);
                jtoken.Add("flags", token.flags);
                jtoken.Add("modelo", token.modelo);
                jtoken.Add("numeroserie", token.numeroserie);
                jtokens.Add(jtoken);
            }

            JObject jresult = new JObject();
            jresult.Add(Wrapper.RESULT_PARAM, jtokens);
            return jresult;
        }

        public static JObject SerializeResponse(InfoToken token)
        {
            JObject jresult = new JObject();
            JObject jtoken = new JObject();

            jtoken.Add("etiqueta", token.etiqueta);
            jtoken.Add("fabricante", token.fabricante);
            jtoken.Add("flags", token.flags);
            jtoken.Add("modelo", token.modelo);
            jtoken.Add("numeroserie", token.numeroserie);
            jresult.Add(Wrapper.RESULT_PARAM, jtoken);
            return jresult;
        }

        public static JObject SerializeResponse(bool res)
        {
            JObject jresult = new JObject();
            jresult.Add(Wrapper.RESULT_PARAM, res);
            return jresult;
        }

        /// <summary>
        /// Produces {"outParams":{"pkcs10":{"valor":...}},"result":...}; the valor must hold a
        /// string or null.
        /// </summary>
        public static JObject SerializeResponsePkcs10(bool res, valor outParam1)
        {
            JObject jresult = new JObject();
            JObject joutParams = new JObject();
            JObject jpkcs10 = new JObject();

            jpkcs10.Add("valor", (string)outParam1.valor);
            joutParams.Add("pkcs10", jpkcs10);
            jresult.Add(Wrapper.OUT_PARAMS, joutParams);
            jresult.Add(Wrapper.RESULT_PARAM, res);

            return jresult;
        }

        /// <summary>
        /// Produces {"outParams":{"numero":{"valor":n}},"result":...}; for example three deleted
        /// certificates give "valor": 3.
        /// </summary>
        public static JObject SerializeResponseEliminarCertificados(bool res, valor outParam1)
        {
            JObject jresult = new JObject();
            JObject joutParams = new JObject();
            JObject jnumero = new JObject();

            jnumero.Add("valor", (int)outParam1.valor);
            joutParams.Add("numero", jnumero);
            jresult.Add(Wrapper.OUT_PARAMS, joutParams);
            jresult.Add(Wrapper.RESULT_PARAM, res);

            return jresult;
        }

        public static JObject SerializeResponse(int res)
        {
            JObject jresult = new JObject();
            jresult.Add(Wrapper.RESULT_PARAM, res);
            return jresult;
        }

        public static JObject SerializeResponse(string res)
        {
            JObject jresult = new JObject();
            jresult.Add(Wrapper.RESULT_PARAM, res);
            return jresult;
        }

        public static JObject SerializeResponse(Filtro filtro)
        {
            JObject jresult = new JObject();
            JObject jfiltro = new JObject();
            jfiltro.Add("notasunto", filtro.notasunto);
            jfiltro.Add("notemisor", filtro.notemisor);
            jfiltro.Add("notnumerodeserie", filtro.notnumerodeserie);
            jfiltro.Add("notpolitica", filtro.notpolitica);
            jfiltro.Add("notusodeclave", filtro.notusodeclave);
            jfiltro.Add("notusoextendidoclave", filtro.notusoextendidoclave);
            jfiltro.Add("notvalidodesde", filtro.notvalidodesde);
            jfiltro.Add("notvalidohasta", filtro.notvalidohasta);
            // The indexer is read with false; the value is cast to the type shown, so a stored
            // value of another type throws here.
            jfiltro.Add("asunto", (string)filtro.asunto[false]);
            jfiltro.Add("emisor", (string)filtro.emisor[false]);
            jfiltro.Add("numeroserie", (string)filtro.numeroserie[false]);
            jfiltro.Add("politica", (string)filtro.politica[false]);
            jfiltro.Add("usodeclave", (int)filtro.usodeclave[false]);
            jfiltro.Add("usoextendidoclave", (string)filtro.usoextendidoclave[false]);
            jfiltro.Add("validodesde", (string)filtro.validodesde[false]);
            jfiltro.Add("validohasta", (string)filtro.validohasta[false]);

            jresult.Add(Wrapper.RESULT_PARAM, jfiltro);
            return jresult;
        }

        public static JObject SerializeResponse(bool res, string paramName, certificado cert)
        {
            JObject jresult = new JObject();
            JObject joutParams = new JObject();
            // Takes only the inner "result" object, so the certificate appears directly under the
            // given name and not wrapped a second time.
            joutParams.Add(paramName, SerializeResponse(cert)[RESULT_PARAM]);

            jresult.Add(Wrapper.RESULT_PARAM, res);
            jresult.Add(Wrapper.OUT_PARAMS, joutParams);

            return jresult;
        }

        private static JObject SerializeResponse(certificado certificado)
        {
            JObject jresult = new JObject();
            JObject jCertificado = new JObject();

            jCertificado.Add("asunto", (string)certificado.asunto);
            jCertificado.Add("clavepublica", (string)certificado.clavepublica);
            jCertificado.Add("emisor", (string)certificado.emisor);
            jCertificado.Add("hash", (string)certificado.hash);
            jCertificado.Add("numeroserie", (string)certificado.numeroserie);
            jCertificado.Add("pkid", (string)certificado.pkid);
            jCertificado.Add("politica", (string)certificado.politica);
            jCertificado.Add("usodeclave", (int)certificado.usodeclave);
            jCertificado.Add("usoextendidoclave", (string)certificado.usoextendidoclave);
            jCertificado.Add("validodesde", (string)certificado.validodesde);
            jCertificado.Add("validohasta", (string)certificado.validohasta);
            jCertificado.Add("valorbinario", (string)certificado.valorbinario);
            jresult.Add(Wrapper.RESULT_PARAM, jCertificado);

            return jresult;
        }

        public static JObject SerializeResponse(bool resFunction, valor outParams, string type = "null")
        {
            JObject jresult = new JObject();
            JObject joutParams = new JObject();

            // Any type text other than "int" or "string", including the default, writes an
            // explicit JSON null for "valor".
            switch (type)
            {
                case "int":
                    // The cast throws when the valor holds null or something not convertible to
                    // int.
                    joutParams.Add("valor", (int)outParams.valor);
                    break;

                case "string":
                    joutParams.Add("valor", (string)outParams.valor);
                    break;

                case "null":
                default:
                    joutParams.Add("valor", null);
                    break;
            }

            jresult.Add(Wrapper.OUT_PARAMS, joutParams);
            jresult.Add(Wrapper.RESULT_PARAM, resFunction);

            return jresult;
        }

        public static JObject SerializeResponse(valor valor, string type = "null")
        {
            JObject jresult = new JObject();
            JObject jvalor = new JObject();

            switch (type)
            {
                case "int":
                    jvalor.Add("valor", (int)valor.valor);
                    break;

                case "string":
                    jvalor.Add("valor", (string)valor.valor);
                    break;

                case "null":
                default:
                    jvalor.Add("valor", null);
                    break;
            }

            jresult.Add(Wrapper.RESULT_PARAM, jvalor);

            return jresult;
        }

        /// <summary>
        /// Each out value is nested as {"valor":...} under its own key, for example
        /// "outParams":{"pkcs1":{"valor":"..."},"pkcs1firmado":{"valor":"..."}}.
        /// </summary>
        public static JObject SerializeResponse(bool resFunction, valor outParam1, valor outParam2)
        {
            JObject jresult = new JObject();
            JObject joutParams = new JObject();
            JObject jpkcs1 = new JObject();
            JObject jpkcs1Firmado = new JObject();

            jpkcs1.Add("valor", (string)outParam1.valor);
            jpkcs1Firmado.Add("valor", (string)outParam2.valor);
            joutParams.Add("pkcs1", jpkcs1);
            joutParams.Add("pkcs1firmado", jpkcs1Firmado);

            jresult.Add(Wrapper.OUT_PARAMS, joutParams);
            jresult.Add(Wrapper.RESULT_PARAM, resFunction);

            return jresult;
        }
        #endregion

        #region DeserializeResponse(JSon Input)
        public static Filtro DeserializeFiltro(JToken jFiltro)
        {
            Filtro filtro = new Filtro();

            try
            {
                // Each "not..." flag defaults to false when absent or JSON null; the paired value
                // is cast straight from the token, so an absent value becomes a null string.
                filtro.set_asunto(CheckValue(jFiltro["notasunto"]) ? (bool)jFiltro["notasunto"] : false, (string)jFiltro["asunto"]);
                filtro.set_emisor(CheckValue(jFiltro["notemisor"]) ? (bool)jFiltro["notemisor"] : false, (string)jFiltro["emisor"]);
                filtro.set_numeroserie(CheckValue(jFiltro["notnumerodeserie"]) ? (bool)jFiltro["notnumerodeserie"] : false, (string)jFiltro["numeroserie"]);
                filtro.set_politica(CheckValue(jFiltro["notpolitica"]) ? (bool)jFiltro["notpolitica"] : false, (string)jFiltro["politica"]);
                // An absent or null "usodeclave" becomes 0 before the cast to tipoUsoClave.
                filtro.set_usodeclave(CheckValue(jFiltro["notusodeclave"]) ? (bool)jFiltro["notusodeclave"] : false, (tipoUsoClave)(CheckValue(jFiltro["usodeclave"]) ? (int)jFiltro["usodeclave"] : 0));
                filtro.set_usoextendidoclave(CheckValue(jFiltro["notusoextendidoclave"]) ? (bool)jFiltro["notusoextendidoclave"] : false, (string)jFiltro["usoextendidoclave"]);
                filtro.set_validodesde(CheckValue(jFiltro["notvalidodesde"]) ? (bool)jFiltro["notvalidodesde"] : false, (string)jFiltro["validodesde"]);
                filtro.set_validohasta(CheckValue(jFiltro["notvalidohasta"]) ? (bool)jFiltro["notvalidohasta"] : false, (string)jFiltro["validohasta"]);
            }
            catch (Exception e)
            {
                // Any missing key whose value cannot be cast, or a null jFiltro, ends here, so
                // callers receive a null Filtro rather than a partly filled one.
                return null;
            }

            return filtro;
        }

        public static valor DeserializeValor(JToken jToken)
        {
            valor outParam1 = new valor();
            try {
                // Tests the first child of the token, not the "valor" property itself, so an
                // object whose first member is something other than "valor" still reads "valor"
                // here. A null jToken throws inside the try and the method returns null instead of
                // a valor.
                outParam1.valor = CheckValue(jToken.First) ? (dynamic)jToken["valor"] : null;
            }
            catch (Exception e)
            {
                return null;
            }
            return outParam1;
        }

        public static InfoTokens DeserializeInfoTokens(JObject jInfotokens)
        {
            InfoTokens infotokens = new InfoTokens();
            // Each member of the object is one InfoToken; the cast throws when a member is not a
            // JObject.
            foreach (JProperty jmiembro in jInfotokens.Properties())
            {
                JObject jInfotoken = (JObject)jmiembro.Value;
                infotokens.Add(DeserializeInfoToken(jInfotoken));
            }
            return infotokens;
        }

        public static InfoToken DeserializeInfoToken(JObject jInfotoken)
        {
            InfoToken infotoken = new InfoToken();
            infotoken.etiqueta = (string)jInfotoken["etiqueta"];
            infotoken.fabricante = (string)jInfotoken["fabricante"];
            // The uint cast throws when "flags" is absent, null or negative.
            infotoken.flags = (uint)jInfotoken["flags"];
            infotoken.modelo = (string)jInfotoken["modelo"];
            infotoken.numeroserie = (string)jInfotoken["numeroserie"];
            
            return infotoken;
        }
        public static certificado DeserializeCertificado(JToken jCertificado)
        {
            certificado cert = new certificado();

            cert.set_asunto(((dynamic)jCertificado["asunto"]).ToString());
            cert.set_clavepublica(((dynamic)jCertificado["clavepublica"]).ToString());
            cert.set_emisor(((dynamic)jCertificado["emisor"]).ToString());
            cert.set_hash(((dynamic)jCertificado["hash"]).ToString());
            cert.set_numeroserie(((dynamic)jCertificado["numeroserie"]).ToString());
            cert.set_pkid(((dynamic)jCertificado["pkid"]).ToString());
            cert.set_politica(((dynamic)jCertificado["politica"]).ToString());
            // The explicit int cast throws when "usodeclave" is absent or not numeric, unlike the
            // string fields, which fail only through the null dynamic call.
            cert.set_usodeclave((int)jCertificado["usodeclave"]);
            cert.set_usoextendidoclave(((dynamic)jCertificado["usoextendidoclave"]).ToString());
            cert.set_validodesde(((dynamic)jCertificado["validodesde"]).ToString());
            cert.set_validohasta(((dynamic)jCertificado["validohasta"]).ToString());
            cert.set_valorbinario(((dynamic)jCertificado["valorbinario"]).ToString());

            return cert;
        }
        #endregion
        #endregion

        #region Funciones genericas
        /// <summary>
        /// Comprueba si el token JSON tiene valor. Si el token no es nulo y su texto es distinto de "null" devuelve true.
        /// </summary>
        /// <param name="jToken"></param>
        /// <returns></returns>
        public static bool CheckValue(JToken jToken)
        {
            // A JSON string whose text is exactly "null" also counts as having no value, because
            // the check compares the token text, not its type.
            return jToken != null && !jToken.ToString().Equals("null");
        }
        #endregion

        #region Funciones AhuatXAxiKitSmart
        /// <summary>
        /// Devuelve una lista con todos los tokens accesibles.
        /// </summary>
        /// <returns></returns>
        public static JObject Tokens()
        {
            return SerializeResponse(gestp11.Tokens);
        }

        /// <summary>
        /// Devuelve el token seleccionado actualmente.
        /// </summary>
        /// <returns></returns>
        public static JObject TokenSeleccionado()
        {
            return SerializeResponse(gestp11.TokenSeleccionado);
        }

        /// <summary>
        /// Carga una libreria PKCS#11 en la instancia actual de IGestp11. Para que esta funcion pueda usarse anteriormente debe de haberse
        /// invocado la función "IniciarInstancia". 
        /// Si la libreria se carga correctamente devuelve true, en caso contrario false.
        /// </summary>
        /// <param name="args">Nombre de la librería que se va a cargar.</param>
        /// <returns>True si la librería cargo correctamente, en caso contrario false.</returns>
        public static JObject CargarLibreria(JObject args)
        {
            // An absent or null name reaches CargarLibreria as null rather than as an empty
            // string.
            String nombredll = (CheckValue(args.SelectToken("nombredll"))) ? args.SelectToken("nombredll").ToString() : null;
            return SerializeResponse(gestp11.CargarLibreria(nombredll));
        }

        /// <summary>
        /// Carga un PKCS#11 permitiendo fijar el token que se desea utilizar.
        /// La forma de utilizar el token seleccionado mediante esta funcí de manera conjunta con SeleccionTokenPorFiltro o SeleccionarToken es utilizar,
        /// cuando se devuelta true, Token
        /// </summary>
        /// <param name="dll">Nombre de la libreria que se va a utilizar</param>
        /// <param name="numeroserie">Numero de serie del dispositivo</param>
        /// <returns></returns>
        public static JObject CargarLibreriasSeleccionarToken(JObject args)
        {
            // The value is read from "librerias" but passed as the dll argument.
            String dll = (CheckValue(args.SelectToken("librerias"))) ? args.SelectToken("librerias").ToString() : null;
            String numeroserie = (CheckValue(args.SelectToken("numeroserie"))) ? args.SelectToken("numeroserie").ToString() : null;
            return SerializeResponse(gestp11.CargarLibreriasSeleccionarToken(dll, numeroserie));
        }

        /// <summary>
        /// Busca en la lista de los tokens los que coincidan con los parámetros dentro de InfoTokens.
        /// </summary>
        /// <param name="infoTokens">Lista de parámetros que se van a emplear como filtros para la busqueda.</param>
        /// <returns>Token filtrado.</returns>
        public static JObject SeleccionTokenPorFiltro(JObject args)
        {
            // A missing "ifiltros" key gives null here, and reading its members then throws.
            InfoTokens infoTokens = DeserializeInfoTokens((JObject)args.SelectToken("ifiltros"));
            return SerializeResponse(gestp11.SeleccionTokenPorFiltro(infoTokens));
        }

        /// <summary>
        /// Permite seleccionar un token en función de su fabricante, modelo, o etiqueta. Además permite la selección de los tokens inicializados o no.
        /// </summary>
        /// <returns>Token seleccionado</returns>
        public static JObject SeleccionarToken(JObject args)
        {
            String fabricante = "", modelo = "", etiqueta = "";
            //Si el cuarto parámetro esta a true solo devuelve los tokens inicializados, en caso de false devuelve todos los tokens, tanto inicializados como sin inicializar.
            Boolean bInicializado = false;

            // When args has no values the three strings stay empty, but when args has values an
            // absent key becomes null, so the component can receive either "" or null for the same
            // missing field.
            if (args.HasValues)
            {
                fabricante = (CheckValue(args.SelectToken("fabricante"))) ? args.SelectToken("fabricante").ToString() : null;
                modelo = (CheckValue(args.SelectToken("modelo"))) ? args.SelectToken("modelo").ToString() : null;
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? args.SelectToken("etiqueta").ToString() : null;
                // The key is read as "soloInicializdos", spelled as here; a caller sending any
                // other spelling always gets false. Boolean.Parse throws on text other than "true"
                // or "false", ignoring case.
                bInicializado = (CheckValue(args.SelectToken("soloInicializdos"))) ? Boolean.Parse(args.SelectToken("soloInicializdos").ToString()) : false;
            }

            return SerializeResponse(gestp11.SeleccionarToken(fabricante, modelo, etiqueta, bInicializado));
        }

        /// <summary>
        /// Esta funcion obtiene la información del token que se esta empleando en cada momento. En caso de que ninguna
        /// función devuelva un true salvo "VersionLibreria"," VersionProducto","ObtenerInfoToken" y "TotalLectores" no se puede obtener la información del token.
        /// Es decir que si ninguna función se ha invocado o se ha invocado pero ha devuelto 0 false o cualquier otro valor que no sea el correcto en ese momento no
        /// se puede invocar correctamente la funcion "ObtenerInfoToken".
        /// </summary>
        /// <param name="cadena"></param>
        /// <returns></returns>
        public static JObject ObtenerInfoToken(JObject args)
        {
            // A fresh valor is used when args is empty; when "cadena" cannot be read
            // DeserializeValor returns null and that null is what reaches ObtenerInfoToken.
            valor cadena = new valor();
            if (args.HasValues)
            {
                cadena = DeserializeValor(args["cadena"]);
            }

            bool result = gestp11.ObtenerInfoToken(cadena);

            // The text the component writes into cadena is returned as "valor".
            return SerializeResponse(result, cadena, "string");
        }

        /// <summary>
        /// Añade filtros a la función de ListadoCertificados. La función empieza a buscar el resto de certificados empleando el
        /// último filtro que se ha empleado con AgregarFiltro. 
        /// </summary>
        /// <param name="filtro">Filtro que se añade al filtrado de ListadoCertificados</param>
        /// <returns></returns>
        public static JObject AgregarFiltro(JObject args)
        {
            Filtro filtro = null;

            // With no arguments, or with a Filtro that fails to deserialize, null is handed to
            // AgregarFiltro.
            if (args.HasValues)
            {
                filtro = DeserializeFiltro(args["Filtro"]);
            }

            return SerializeResponse(gestp11.AgregarFiltro(filtro));
        }

        /// <summary>
        /// Elimina todos los filtros del filtrado que se efectúa en ListadoCertificados. 
        /// </summary>
        /// <returns></returns>
        public static JObject BorrarFiltros()
        {
            return SerializeResponse(gestp11.BorrarFiltros());
        }

        /// <summary>
        /// Inicializa el token.
        /// </summary>
        /// <param name="antiguopuk">Antiguo puk</param>
        /// <param name="nuevopuk">Nuevo puk</param>
        /// <param name="nuevopin">Nuevo pin</param>
        /// <param name="etiqueta">Etiqueta para el tocken</param>
        /// <returns>Si el proceso se llevo a cabo correctamente devuelve true en caso contrario false.</returns>
        public static JObject InicializarToken(JObject args)
        {
            String antiguopuk = null, nuevopuk = null, nuevopin = null, etiqueta = null;

            if (args.HasValues)
            {
                antiguopuk = (CheckValue(args.SelectToken("antiguopuk"))) ? args.SelectToken("antiguopuk").ToString() : null;
                nuevopuk = (CheckValue(args.SelectToken("nuevopuk"))) ? args.SelectToken("nuevopuk").ToString() : null;
                nuevopin = (CheckValue(args.SelectToken("nuevopin"))) ? args.SelectToken("nuevopin").ToString() : null;
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? args.SelectToken("etiqueta").ToString() : null;
            }

            // An empty or absent label is passed as Type.Missing so the COM call treats the
            // optional label parameter as omitted instead of receiving an empty string.
            if (String.IsNullOrEmpty(etiqueta)) return SerializeResponse(gestp11.InicializarToken(antiguopuk, nuevopuk, nuevopin, Type.Missing));
            
            return SerializeResponse(gestp11.InicializarToken(antiguopuk, nuevopuk, nuevopin, etiqueta));
        }

        /// <summary>
        /// Elimina los certificados disponibles. Solo los eliminará si tenemos privilegios para ello.
        /// </summary>
        /// <param name="borrarclaves">Booleano, true para borrar también las claves. Si se desea eliminar solo los certificados emplear 
        /// false. True eliminara tanto los certificados como las claves.</param>
        /// <param name="numero">Salida exportable que indica el número de certificados que se han eliminado.</param>
        /// <returns>Si se eliminan todos los certificados true, en caso contrario false.</returns>
        public static JObject EliminarCertificados(JObject args)
        {
            Boolean borrarclaves = false;
            valor numero = null;

            if (args.HasValues)
            {
                borrarclaves = (CheckValue(args.SelectToken("borrarclaves"))) ? Boolean.Parse(args.SelectToken("borrarclaves").ToString()) : false;
                // Boolean.Parse throws on any text other than "true" or "false", ignoring case;
                // that exception is not caught here.
                numero = DeserializeValor(args["numero"]);
            }

            // This replaces whatever DeserializeValor produced from the "numero" argument, so the
            // caller's input for "numero" never reaches EliminarCertificados; only the fresh valor
            // from gestp11 is filled and returned.
            numero = gestp11.ObjetoValor();

            Boolean result = gestp11.EliminarCertificados(borrarclaves, numero);

            // The count is cast to int, so the component must leave an integer in numero; a null
            // or non-numeric value throws during the cast.
            return SerializeResponseEliminarCertificados(result,numero);
        }

        /// <summary>
        /// Elimina todos los certificados y las claves que se encuentran en el dispositivo.
        /// </summary>
        /// <returns>Si se borran todos los certificados y claves del token devuelve true en caso contrario devuelve false.</returns>
        public static JObject EliminarTodo(JObject args)
        {
            return SerializeResponse(gestp11.EliminarTodo());
        }

        /// <summary>
        /// Genera un un par de claves RSA en el token actual.
        /// </summary>
        /// <param name="nbits">Tamaño de las nuevas claves a generar. Si se indica el campo exportable como falso el tamaño minimo de las claves sera 1024. Si se indica exportalbe como true
        /// el tamaño minimo de las claves sera 2048</param>
        /// <param name="etiqueta">Nombre de la nueva clave.</param>
        /// <param name="pkcs1">Salida en la que se almacena la clave publica.</param>
        /// <param name="pkcs1firmado">Salida en la que se almacena la clave privada.</param>
        /// <param name="exportable">Boolean que indica si el par de claves son exportables. Se puede impedir la exportacion se la clave estableciendo este parámetro a false. De este modo
        /// el minimo en bits que debe tener la clave es de 2048 bits, en caso contrario el bit será 1024.</param>
        /// <returns>Si se genera correctamente las claves devuelve TRUE en caso contrario devuelve FALSE.</returns>
        public static JObject GenerarParClavesRSA(JObject args)
        {
            int nbits = 0;
            String etiqueta = "";

            valor pkcs1 = new valor();
            valor pkcs1firmado = new valor();
            bool exportable = false;

            if (args.HasValues)
            {
                // The cast throws when "nbits" holds a value that cannot convert to int, such as
                // non-numeric text.
                nbits = (CheckValue(args.SelectToken("nbits"))) ? (int)args.SelectToken("nbits") : 0;
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? (String)args.SelectToken("etiqueta") : String.Empty;
                // A present but unreadable "pkcs1" yields null from DeserializeValor, which then
                // reaches the COM call and the later string cast.
                pkcs1 = (CheckValue(args.SelectToken("pkcs1"))) ? DeserializeValor(args.SelectToken("pkcs1")) : new valor();
                pkcs1firmado = (CheckValue(args.SelectToken("pkcs1firmado"))) ? DeserializeValor(args.SelectToken("pkcs1firmado")) : new valor();
                exportable = (CheckValue(args.SelectToken("exportable"))) ? (Boolean)args.SelectToken("exportable") : false;
            }

            bool result = gestp11.GenerarParClavesRSA(nbits, etiqueta, pkcs1, pkcs1firmado, exportable);
            // Both out values are read back as strings after the call; pkcs1 comes first and
            // pkcs1firmado second in "outParams".
            return SerializeResponse(result, pkcs1, pkcs1firmado);
        }

        /// <summary>
        /// Almacena un certificado en el token seleccionado en la instancia.
        /// </summary>
        /// <param name="certificado">base de64 del certificado</param>
        /// <returns>Si el proceso se realiza correctamente devuelve true en caso contrario false</returns>
        public static JObject AlmacenarCert(JObject args)
        {
            string certificado = "";

            if(args.HasValues)
            {
                certificado = (CheckValue(args.SelectToken("certificado"))) ? args.SelectToken("certificado").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.AlmacenarCert(certificado));
            
        }

        /// <summary>
        /// Almacena un certificado en el token seleccionado en la instancia.
        /// </summary>
        /// <param name="certificado">base de64 del certificado</param>
        /// <returns>Si el proceso se realiza correctamente devuelve true en caso contrario false</returns>
        public static JObject AlmacenarCertClaveRSA(JObject args)
        {
            // Obtiene el certificado, la etiqueta y los valores de las claves
            string certificado = "", etiquetapk = "", n = "", e = "", d = "", p = "", q = "", e1 = "", e2 = "", coef = "", pkid = "";
            bool exportable = false;

            if (args.HasValues)
            {
                certificado = (CheckValue(args.SelectToken("certificado"))) ? args.SelectToken("certificado").ToString() : String.Empty;
                etiquetapk = (CheckValue(args.SelectToken("etiquetapk"))) ? args.SelectToken("etiquetapk").ToString() : String.Empty;
                n = (CheckValue(args.SelectToken("n"))) ? args.SelectToken("n").ToString() : String.Empty;
                e = (CheckValue(args.SelectToken("e"))) ? args.SelectToken("e").ToString() : String.Empty;
                d = (CheckValue(args.SelectToken("d"))) ? args.SelectToken("d").ToString() : String.Empty;
                p = (CheckValue(args.SelectToken("p"))) ? args.SelectToken("p").ToString() : String.Empty;
                q = (CheckValue(args.SelectToken("q"))) ? args.SelectToken("q").ToString() : String.Empty;

                e1 = (CheckValue(args.SelectToken("e1"))) ? args.SelectToken("e1").ToString() : String.Empty;
                e2 = (CheckValue(args.SelectToken("e2"))) ? args.SelectToken("e2").ToString() : String.Empty;
                coef = (CheckValue(args.SelectToken("coef"))) ? args.SelectToken("coef").ToString() : String.Empty;
                exportable = (CheckValue(args.SelectToken("exportable"))) ? Boolean.Parse(args.SelectToken("exportable").ToString()) : false;
                pkid = (CheckValue(args.SelectToken("pkid"))) ? args.SelectToken("pkid").ToString() : String.Empty;

            }

            return SerializeResponse(gestp11.AlmacenarCertClaveRSA(certificado, etiquetapk, n, e, d, p, q, e1, e2, coef, exportable, pkid));
            
        }


        /// <summary>
        /// Positiona el cursos del filtrado en el primer certificado de la lista de filtrado. La lista de filtrado se rellama mediante agregarfiltro y borrarfiltros que a su vez usa
        /// "ListadoCertificados". El filtrado por defecto es la lista de todos los certificados que contiene el dispositivo.
        /// </summary>
        /// <param name="certificado">Certificado</param>
        /// <returns>Si se puede posicionar el cursor del filtrado en el primer certificado devuelve true, en caso contrario devuelve false.</returns>
        public static JObject PrimerCertificado(JObject args)
        {
            certificado cert = new certificado();
            if(args.HasValues)
            {
                // The incoming certificate is deserialized only to be passed as the out object;
                // every listed field must be present because a missing key makes the dynamic
                // ToString call fail on null.
                cert = DeserializeCertificado(args.SelectToken("certificado"));
            }

            bool result = gestp11.PrimerCertificado(cert);

            // The certificate object filled by the component is what is serialized, under
            // "outParams.certificado", next to the boolean result.
            return SerializeResponse(result, "certificado", cert);
        }

        /// <summary>
        /// Posiciona el curso del filtrado en el siguiente cerificado de la lista.
        /// </summary>
        /// <param name="certificado">certificado</param>
        /// <returns>Si el proceso se realiza correctamente devuelve true en caso contrario devuelve false</returns>
        public static JObject SiguienteCertificado(JObject args)
        {
            certificado cert = new certificado();
            if (args.HasValues)
            {
                cert = DeserializeCertificado(args.SelectToken("certificado"));
            }

            bool result = gestp11.SiguienteCertificado(cert);

            return SerializeResponse(result, "certificado", cert);
        }

        /// <summary>
        /// Cambia el número secreto del usuario por uno nuevo.
        /// </summary>
        /// <param name="antiguopin">Antiguo pin</param>
        /// <param name="nuevopin">Nuevo pin</param>
        /// <returns></returns>
        public static JObject CambiarPIN(JObject args)
        {
            String antiguopin = "";
            String nuevopin = "";

            if(args.HasValues)
            {
                antiguopin = (CheckValue(args.SelectToken("antiguopin"))) ? args.SelectToken("antiguopin").ToString() : String.Empty;
                nuevopin = (CheckValue(args.SelectToken("nuevopin"))) ? args.SelectToken("nuevopin").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.CambiarPIN(antiguopin, nuevopin));
        }

        /// <summary>
        /// Cambia el puk.
        /// </summary>
        /// <param name="antiguopuk">Antiguo puk</param>
        /// <param name="nuevopuk">Nuevo puk</param>
        /// <returns>Si el proceso se realizar devuelve true en caso contrario false.</returns>
        public static JObject CambiarPUK(JObject args)
        {
            String antiguopuk = "";
            String nuevopuk = "";

            if(args.HasValues)
            {
                antiguopuk = (CheckValue(args.SelectToken("antiguopuk"))) ? args.SelectToken("antiguopuk").ToString() : String.Empty;
                nuevopuk = (CheckValue(args.SelectToken("nuevopuk"))) ? args.SelectToken("nuevopuk").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.CambiarPUK(antiguopuk, nuevopuk));
        }

        /// <summary>
        /// desbloquea el acceso a la tarjeta con el puk. Al desbloquear la tarjeta es necesario establecer un nuevo pin.
        /// </summary>
        /// <param name="puk">puk</param>
        /// <param name="nuevopin">nuevo pin</param>
        /// <returns>Si el proceso se realiza correctamente devuelve true en caso contrario false.</returns>
        public static JObject DesbloquearPIN(JObject args)
        {
            String puk = "";
            String nuevopin = "";

            if(args.HasValues)
            {
                puk = (CheckValue(args.SelectToken("puk"))) ? args.SelectToken("puk").ToString() : String.Empty;
                nuevopin = (CheckValue(args.SelectToken("nuevopin"))) ? args.SelectToken("nuevopin").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.DesbloquearPIN(puk, nuevopin));
        }

        /// <summary>
        /// Cambio de PIN por parte del usuario con el formato que establezca la marca.
        /// </summary>
        /// <returns></returns>
        public static JObject UsuarioCambiarPIN()
        {
            return SerializeResponse(gestp11.UsuarioCambiarPIN());
        }

        /// <summary>
        /// Cambio de PUK por parte del usuario con el formato que establezca la marca.
        /// </summary>
        /// <returns></returns>
        public static JObject UsuarioCambiarPUK()
        {
            return SerializeResponse(gestp11.UsuarioCambiarPUK());
        }

        /// <summary>
        /// Desbloqueo de PIN por parte del usuario con el formato que establezca la marca.
        /// </summary>
        /// <returns></returns>
        public static JObject UsuarioDesbloquearPIN()
        {
            return SerializeResponse(gestp11.UsuarioDesbloquearPIN());
        }

        /// <summary>
        /// Cambio de PIN por parte del usuario con el formato indicado.
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        public static JObject MixtoCambiarPIN(JObject args)
        {
            String pin = "";

            if(args.HasValues)
            {
                pin = (CheckValue(args.SelectToken("pin"))) ? args.SelectToken("pin").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.MixtoCambiarPIN(pin));
        }

        /// <summary>
        /// Cambio de PUK por parte del usuario con el formato indicado.
        /// </summary>
        /// <param name="puk"></param>
        /// <returns></returns>
        public static JObject MixtoCambiarPUK(JObject args)
        {
            String puk = "";
            if(args.HasValues)
            {
                puk = (CheckValue(args.SelectToken("puk"))) ? args.SelectToken("puk").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.MixtoCambiarPUK(puk));
        }

        /// <summary>
        /// Desbloqueo de PIN por parte del usuario con el formato indicado.
        /// </summary>
        /// <param name="puk"></param>
        /// <returns></returns>
        public static JObject MixtoDesbloquearPIN(JObject args)
        {
            String puk = "";
            if(args.HasValues)
            {
                puk = (CheckValue(args.SelectToken("puk"))) ? args.SelectToken("puk").ToString() : String.Empty;
            }
            return SerializeResponse(gestp11.MixtoDesbloquearPIN(puk));
        }

        /// <summary>
        /// Devuelve un objeto de tipo valor para utilizarlo directamente en una llamada a alguna función.
        /// </summary>
        /// <returns>valor</returns>
        public static JObject ObjetoValor()
        {
            // Built locally instead of through gestp11, so the returned shape is always
            // {"result":{"valor":null}}.
            return SerializeResponse(new valor(), "null");
        }

        /// <summary>
        /// Devuelve un objeto de tipo Filtro para utilizarlo directamente en una llamada.
        /// </summary>
        /// <returns>Filtro</returns>
        public static JObject ObjetoFiltro()
        {
            return SerializeResponse(gestp11.ObjetoFiltro());
        }

        /// <summary>
        /// Devuelve un objeto de tipo certificado para utilizarlo directamente en una llamada.
        /// </summary>
        /// <returns></returns>
        public static JObject ObjetoCertificado()
        {
            return SerializeResponse(new certificado());
        }

        /// <summary>
        /// Devuelve el objeto de tipo InfoToken para ser usado directamente en una llamada.
        /// </summary>
        /// <returns></returns>
        public static JObject ObjetoInfoToken()
        {
            return SerializeResponse(new InfoToken());
        }

        /// <summary>
        /// Devuelve el objeto de tipo InfoTokens para ser usado directamente en una llamada
        /// </summary>
        /// <returns></returns>
        public static JObject ObjetoInfoTokens()
        {
            return SerializeResponse(new InfoTokens());
        }

        /// <summary>
        /// Permite importar un pkcs12 desde una cadena en formato BASE64.
        /// </summary>
        /// <param name="pkcs12">Cadena en formato BASE64</param>
        /// <param name="password">Contraseña del pkcs12.</param>
        /// <param name="level">Gestiona la profundidad con la que se analizará un pkcs12. Por defecto 0</param>
        /// <param name="exportable">Indica que se desea un pkcs12 exportable.</param>
        /// <param name="importHasPkCertsOnly">Indica si se desea importar pkcs12 que únicamente posean certificados</param>
        /// <param name="pkid">Dato en formato XML en el que se indican datos como PIN, PUK etc.</param>
        /// <returns>Devuelve true si la operación finaliza correctamente, en caso contrario devolverá false.</returns>
        public static JObject ImportarPKCS12(JObject args)
        {
            String pkcs12 = "";
            String password = "";
            int level = 0;
            Boolean exportable = false;
            Boolean importHasPkCertsOnly = false;
            String pkid = "";

            if(args.HasValues)
            {
                pkcs12 = (CheckValue(args.SelectToken("pkcs12"))) ? args.SelectToken("pkcs12").ToString() : String.Empty;
                password = (CheckValue(args.SelectToken("password"))) ? args.SelectToken("password").ToString() : String.Empty;
                // The int cast throws when "level" holds a value that cannot convert to int.
                level = (CheckValue(args.SelectToken("level"))) ? (int)args.SelectToken("level") : 0;
                exportable = (CheckValue(args.SelectToken("exportable"))) ? Boolean.Parse(args.SelectToken("exportable").ToString()) : false;
                importHasPkCertsOnly = (CheckValue(args.SelectToken("importHasPkCertsOnly"))) ? Boolean.Parse(args.SelectToken("importHasPkCertsOnly").ToString()) : false;
                pkid = (CheckValue(args.SelectToken("pkid"))) ? args.SelectToken("pkid").ToString() : String.Empty;
            }
            return SerializeResponse(gestp11.ImportarPKCS12(pkcs12, password, level, exportable, importHasPkCertsOnly, pkid));
        }

        /// <summary>
        /// Permite eliminar las claves que no tengan un certificado asociado mediante la etiqueta de la clave. 
        /// </summary>
        /// <param name="etiqueta">etiqueta de la clave.</param>
        /// <returns>Si el proceso finaliza correctamente se devuelve true e.o.c false.</returns>
        public static JObject EliminarClaveSinCertificado(JObject args)
        {
            String etiqueta = "";

            if(args.HasValues)
            {
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? args.SelectToken("etiqueta").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.EliminarClaveSinCertificado(etiqueta));
        }

        /// <summary>
        /// Descarga de memoria la información sobre el fabricante, descripción, número de serie del token y también la información del
        /// módulo PKCS#11 descargandolo de memoria.
        /// </summary>
        /// <returns>Si los datos son descargados de memoria correctamente devuelve true en caso contrario devuelve false.</returns>
        public static JObject DescargarLibreria()
        {
            return SerializeResponse(gestp11.DescargarLibreria());
        }

        /// <summary>
        /// Devuelve la versión del módulo PKCS#11 del token que se tiene en memoria.
        /// </summary>
        /// <returns>String con la versión</returns>
        public static JObject VersionLibreria()
        {
            return SerializeResponse(gestp11.VersionLibreria());
        }

        /// <summary>
        /// Devuelve la versión del producto del token que se esta utilizando en ese momento.
        /// </summary>
        /// <returns></returns>
        public static JObject VersionProducto()
        {
            return SerializeResponse(gestp11.VersionProducto());
        }

        /// <summary>
        /// Devuelve el número de lectores que están instalados en el sistema.
        /// </summary>
        /// <returns></returns>
        public static JObject TotalLectores()
        {
            return SerializeResponse(gestp11.TotalLectores());
        }

        /// <summary>
        /// Devuelve el número de tokens que se pueden filtrar mediante la 
        /// información sobre los fabricantes, modelos o etiquetas.
        /// </summary>
        /// <param name="fabricante"></param>
        /// <param name="modelo"></param>
        /// <param name="etiqueta"></param>
        /// <returns></returns>
        public static JObject TotalToken(JObject args)
        {
            String fabricante = "";
            String modelo = "";
            String etiqueta = "";

            if (args.HasValues)
            {
                fabricante = (CheckValue(args.SelectToken("fabricante"))) ? args.SelectToken("fabricante").ToString() : String.Empty;
                modelo = (CheckValue(args.SelectToken("modelo"))) ? args.SelectToken("modelo").ToString() : String.Empty;
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? args.SelectToken("etiqueta").ToString() : String.Empty;
            }
            return SerializeResponse(gestp11.TotalToken(fabricante, modelo, etiqueta));
        }

        /// <summary>
        /// Permite mostrar los mensajes de error por medio de una ventana asociada al objeto 
        /// IGestp11 que hemos instanciado.
        /// </summary>
        /// <returns></returns>
        public static JObject HabilitarMensajes()
        {
            // Returns null rather than a JSON object, so callers must not expect a "result" field
            // here.
            gestp11.HabilitarMensajes();
            return null;
        }

        /// <summary>
        /// Permite desactivar la ventana en la que se muestran los mensajes devueltos por 
        /// una llamada a la api de IGestp11
        /// </summary>
        public static JObject DeshabilitarMensajes()
        {
            gestp11.DeshabilitarMensajes();
            return null;
        }

        /// <summary>
        /// Devuelve la etiqueta del token que se esta usando en cada momento.
        /// </summary>
        /// <returns></returns>
        public static JObject EtiquetaTokenSeleccionado()
        {
            return SerializeResponse(gestp11.EtiquetaTokenSeleccionado());
        }

        /// <summary>
        /// Muestra el certificado de firma deseado por el usuario.
        /// </summary>
        /// <param name="certificado">certificado a mostrar</param>
        /// <returns>Si el certificado tiene éxito al realizar el proceso devuelve true en caso contrario devuelve false</returns>
        public static JObject CertFirmaOutlook(JObject args)
        {
            String certificado = "";

            if (args.HasValues)
            {
                certificado = (CheckValue(args.SelectToken("certificado"))) ? args.SelectToken("certificado").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.CertFirmaOutlook(certificado));
        }

        /// <summary>
        /// Muestra el certificado de firma deseado por el usuario.
        /// </summary>
        /// <param name="certificado">certificado a mostrar</param>
        /// <returns>Si el certificado tiene éxito al realizar el proceso devuelve true en caso contrario devuelve false</returns>
        public static JObject CertCifradoOutlook(JObject args)
        {
            String certificado = "";

            if (args.HasValues)
            {
                // Unlike the other handlers this takes the first property value regardless of its
                // name; with args that have values but only nested ones the string cast may throw.
                var invalue = args.PropertyValues().GetEnumerator();
                invalue.MoveNext();
                certificado = (String)invalue.Current;
            }

            return SerializeResponse(gestp11.CertCifradoOutlook(certificado));
        }

        /// <summary>
        /// Bloquea o desbloquea el acceso al menú de extraer de la tarjeta smartcard
        /// </summary>
        /// <param name="bloquear">True, no se podrá acceder al menú extraer en la tarjeta smard card. False se dará acceso al menú</param>
        /// <returns>True en caso de que se realice la operación satisfactoriamente en caso contrario False</returns>
        public static JObject BloquearExtraerSmartCard(JObject args)
        {
            Boolean bloquear = false;

            if(args.HasValues)
            {
                // Takes the first property's value whatever its key; the Boolean cast throws when
                // that value is not a boolean or convertible text.
                var invalue = args.PropertyValues().GetEnumerator();
                invalue.MoveNext();
                bloquear = (Boolean)invalue.Current;
            }

            return SerializeResponse(gestp11.BloquearExtraerSmartCard(bloquear));
        }

        /// <summary>
        /// Habilita la visualización de la barra de seguridad
        /// </summary>
        public static JObject ActivarBarra()
        {
            gestp11.ActivarBarra();
            // Returns an empty object, unlike HabilitarMensajes, which returns null.
            return new JObject();
        }

        /// <summary>
        /// Deshabilita la visualización de la barra de seguridad
        /// </summary>
        public static JObject DesactivarBarra()
        {
            gestp11.DesactivarBarra();
            return new JObject();
        }

        /// <summary>
        /// Función que devuelve el número de error de la última llamada. Si la llamada
        /// final completa devuelve 0 y si algún proceso que interviene en la llamada falla 
        /// devuelve otro número. Todos los números de error que pueden devolver las funciones
        /// de la API se pueden consultar en el archivo ahuatx_codigo_error.h
        /// </summary>
        public static JObject NumeroError()
        {
            return SerializeResponse(gestp11.NumeroError());
        }
        
        /// <summary>
        /// Devuelve la descripción del último código de error recibido.
        /// </summary>
        public static JObject DescripcionError()
        {
            return SerializeResponse(gestp11.DescripcionError());
        }

        /// <summary>
        /// Firma un certificado PKCS#10, generando un par de claves RSA y devolviendolas en la salida del 
        /// certificado firmado.
        /// </summary>
        /// <param name="nbits">Tamaño de las nuevas claves a generar. Si se indica el campo 
        /// exportable como falso el tamaño minimo de las claves sera 1024. Si se indica 
        /// exportalbe como true el tamaño minimo de las claves sera 2048</param>
        /// <param name="etiqueta">Nombre de la nueva clave.</param>
        /// <param name="asunto">Asunto de la nueva clave</param>
        /// <param name="pkcs10">Salida en el que se almacena la clave privada (formato binario)</param>
        /// <param name="exportable">Boolean que indica si el par de claves son exportables. Se puede 
        /// impedir la exportacion se la clave estableciendo este parámetro a false. De este modo
        /// el minimo en bits que debe tener la clave es de 2048 bits, en caso contrario el bit será 
        /// 1024.</param>
        /// <returns>Devuelve true si se genera las claves con exito, en caso contrario false</returns>
        public static JObject GenerarParClavesRSAPkcs10(JObject args)
        {
            int nbits = 0;
            String etiqueta = "";
            String asunto = "";
            valor pkcs10 = new valor();
            Boolean exportable = false;

            if (args.HasValues)
            {
                nbits = (CheckValue(args.SelectToken("nbits"))) ? (int)args.SelectToken("nbits") : 0;
                etiqueta = (CheckValue(args.SelectToken("etiqueta"))) ? args.SelectToken("etiqueta").ToString() : String.Empty;
                asunto = (CheckValue(args.SelectToken("asunto"))) ? args.SelectToken("asunto").ToString() : String.Empty;
                pkcs10 = (CheckValue(args.SelectToken("pkcs10"))) ? DeserializeValor(args.SelectToken("pkcs10")) : new valor();
                exportable = (CheckValue(args.SelectToken("exportable"))) ? Boolean.Parse(args.SelectToken("exportable").ToString()) : false;
            }

            bool result = gestp11.GenerarParClavesRSAPkcs10(nbits, etiqueta, asunto, pkcs10, exportable);
            // The pkcs10 output is read as a string and placed under "outParams.pkcs10.valor"; a
            // null output from the component becomes a JSON null.
            return SerializeResponsePkcs10(result, pkcs10);
        }

        /// <summary>
        /// Muestra el dialogo de certificados de Internet Explorer
        /// </summary>
        /// <param name="idCert">Identificador del certificado seleccionado</param>
        /// <returns>Devuelve true en caso de que se realice la operación satisfactoriamente en caso contrario False</returns>
        public static JObject MostrarCertificado(JObject args)
        {
            string idCert = "";

            if(args.HasValues)
            {
                idCert = (CheckValue(args.SelectToken("certificado"))) ? args.SelectToken("certificado").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.MostrarCertificado(idCert));
        }

        /// <summary>
        /// Accede al token con el pin proporcionado.
        /// </summary>
        /// <param name="pin">Pin</param>
        /// <returns>Devuelve true en caso de que se realice la operación satisfactoriamente en caso contrario False</returns>
        public static JObject Login(JObject args)
        {
            string pin = "";

            if(args.HasValues)
            {
                pin = (CheckValue(args.SelectToken("pin"))) ? args.SelectToken("pin").ToString() : String.Empty;
            }

            return SerializeResponse(gestp11.Login(pin));
        }

        #endregion
    }
}
