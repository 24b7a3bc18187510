/*
 * Passes the program's generic NFS-e requests to the municipal web service behind the Nfes proxy
 * and rebuilds its replies as ABRASF-namespace XML strings. BeltaroEnviarLoteRps and the three
 * consultation methods share one path: convert the nfsetipos request into provider classes,
 * serialize it to UTF-8 XML, call the matching Nfes operation with the fixed CABECALHO, log both
 * sides, then parse the reply with XmlDocument and build the answer by string concatenation.
 * Successful consultations go through MontaCompNfse, which sets gsNumeroNota so the raw reply kept
 * in gsXmlPrefeitura can be archived. A rejected batch is saved under lotes with a local dotted
 * protocol, which BeltaroConsultarLoteRps later reads back instead of calling the service.
 */
using System;
using System.Text;

using System.IO;                        // Para StringWriter
using System.Xml;                       // Para o XmlDocument
using System.Xml.Serialization;         // Para o XmlSerializer
using System.Security.Cryptography;     // Para os certificados
using System.Security.Cryptography.X509Certificates;
using System.Net;                       // Para enviar arquivo para o webService

using Funcoes;                          // Para as funcoes genericas

using nfsecomum;
using nfsetipos;

// Proxy do web service da prefeitura
using proxy_intersol;

// Includes classes da prefeitura para Recepcionar Lote RPS
using nfse_intersol_envio_v1;
// Includes classes da prefeitura para ConsultarLote RPS
using nfse_intersol_consultarloterps_v1;
// Includes classes da prefeitura para ConsultarNfse RPS
using nfse_intersol_nfserps_v1;
// Includes classes da prefeitura para ConsultarNfse
using nfse_intersol_nfs_v1;
// Includes classes da prefeitura para Cancelar Nfse
using nfse_intersol_cancelar_v1;

// Classes da prefeitura em comum para os metodos com parametros simples
using nfse_intersol;

namespace plugins
{
    /// <summary>
    /// Plugin the host reaches through IPluginSolucao. The only per-instance state is
    /// gsXmlPrefeitura. gsNumeroNota is static, so every instance in the process shares the number
    /// set by the most recent MontaCompNfse call.
    /// </summary>
    public class plugin_intersol : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Written only by MontaCompNfse as the trimmed text of the first Numero element. The three
        /// consultation methods read it right after calling MontaCompNfse. Because MontaCompNfse
        /// sets it on every call, the emptiness check afterwards only skips archiving when that
        /// Numero element is blank.
        /// </summary>
        static string gsNumeroNota = "";
        /// <summary>
        /// Raw provider reply of the latest consultation. It is handed unchanged to
        /// GravaXmlPrefeituraConsulta when a note number was found.
        /// </summary>
        private string gsXmlPrefeitura = "";

        /// <summary>
        /// Value handed to the host by Versao.
        /// </summary>
        private const string VERSAONOVA      = "6";
        /// <summary>
        /// Appended to the first log line of each operation, so log entries show which plugin build
        /// produced them.
        /// </summary>
        private const string VERSAO          = "v6 23/05/2024";
        private const string NAMESPACE       = "http://ws.speedgov.com.br/enviar_lote_rps_envio_v1.xsd"; 
        /// <summary>
        /// Fixed header passed as the first argument of every Nfes call in this class. It does not
        /// vary with the request, the provider or the environment.
        /// </summary>
        private const string CABECALHO = @"<?xml version=""1.0"" encoding=""UTF-8""?><p:cabecalho versao=""1"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"" xmlns:p=""http://ws.speedgov.com.br/cabecalho_v1.xsd"" xmlns:p1=""http://ws.speedgov.com.br/tipos_v1.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:schemaLocation=""http://ws.speedgov.com.br/cabecalho_v1.xsd cabecalho_v1.xsd ""><versaoDados>1</versaoDados></p:cabecalho>";

        public void Versao(ref string versao)
        {
            // The result goes back through the ref parameter. Nothing is returned.
            versao = VERSAONOVA;
        }

        /* Devolve a URL de Homologação e a URL de Produção do WebService
         */
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Both addresses are returned verbatim. The caller decides which one to pass as url to
            // the Beltaro methods.
            producao = "http://speedgov.com.br/wsSIGLA_MUNICIPIO/Nfes?wsdl";
            homologacao = "http://speedgov.com.br/wsmod/Nfes?wsdl";
        }

        /* Valida certificado do servidor WEB
         */
        private static bool ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Assigned to ServicePointManager.ServerCertificateValidationCallback, which is
            // process-wide, so once an https call has run it also governs later HTTPS connections
            // in the same process. The server certificate is accepted only when the platform
            // reports SslPolicyErrors.None.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            // Aceita apenas certificados sem erros de validação
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /* Método para enivar Lote de RPS
         */
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Sends a batch and fills resposta with an EnviarLoteRpsResposta. Failures in
            // conversion, serialization, the web call or LoadXml happen before the try and
            // propagate to the caller. Only the reply inspection and the lotes file write are
            // turned into a 9999 answer by the catch.
            Log.WriteLine("plugin_intersol BeltaroEnviarLoteRps " + VERSAO);
            // Converte a Classe "nfsetipos.EnviarLoteRpsEnvio" para a Classe "nfse_intersol.EnviarLoteRpsEnvio" que será enviada para a prefeitura
            nfse_intersol_envio_v1.EnviarLoteRpsEnvio nfseenvioconvertido = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

            // Faz a serialização do RPS convertido
            Stream stream = new MemoryStream(512000);
            // The root name and namespaces of the output come from the serialization attributes of
            // the provider class, not from the NAMESPACE constant.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_intersol_envio_v1.EnviarLoteRpsEnvio));

            // Serializa o XML com base nas classes da prefeitura
            serializer.Serialize(stream, nfseenvioconvertido);
            // Serialize leaves the position at the end of the data. Without rewinding, Read would
            // copy nothing and the buffer would stay zero-filled.
            stream.Seek(0, SeekOrigin.Begin);
            // stream.Length is the number of bytes actually written, not the 512000 initial
            // capacity, so the buffer matches the serialized size.
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            // Decoding as UTF-8 matches the default encoding that XmlSerializer uses when writing
            // to a Stream.
            string xml = System.Text.Encoding.UTF8.GetString(b);

            // Grava log do XML a ser enviado para a prefeitura
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // Cria varíavel que recebe o retorno do Web Service
            string xmlretornado;

            // Cria WebService
            Nfes ws = new Nfes();
            // Overrides the proxy's default endpoint for this call only. Each operation creates a
            // fresh Nfes.
            ws.Url = url;
            // StartsWith is case-sensitive here. Only a lowercase "https" prefix attaches the
            // client certificate and the validation callback, and a plain http URL is called
            // without either.
            if (url.StartsWith("https"))
            {
                // The certificate is the one supplied by the caller for this call. It is not
                // checked for a private key or validity before being attached.
                ws.ClientCertificates.Add(certificado); // Associa o Certificado ao WebService
                // Replaces any callback installed earlier in the process.
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            }

            // Chamada do método para Recepcionar Lote RPS
            Log.WriteLine("testando envio");
            // The header and the serialized body travel as two string arguments, and the reply
            // comes back as a string.
            xmlretornado = ws.RecepcionarLoteRps(CABECALHO, xml);

            // Grava log do XML recebido da prefeitura
            Log.WriteLine("RESPOSTA\r\n" + xmlretornado);

            XmlDocument doc = new XmlDocument();
            // Sits outside the try, so a reply that is not well-formed XML throws to the caller
            // instead of producing a 9999 answer.
            doc.LoadXml(xmlretornado);
            // Declared before the try so they stay visible in the block. They are reassigned
            // straight away.
            XmlNodeList protocolo = null;
            XmlNodeList nrLote = null;
            XmlNodeList dtRecebimento = null;

            try
            {
                // GetElementsByTagName with one argument matches the qualified name, so a prefixed
                // element such as p:Protocolo would not be found. The MensagemRetorno lookups
                // below use the "*" namespace overload to match by local name instead.
                protocolo = doc.GetElementsByTagName("Protocolo");
                nrLote = doc.GetElementsByTagName("NumeroLote");
                dtRecebimento = doc.GetElementsByTagName("DataRecebimento");
                // The presence of NumeroLote alone marks the batch as accepted. If DataRecebimento
                // or Protocolo is then absent, the indexer returns null, InnerText throws and the
                // catch answers with code 9999.
                if ((nrLote != null) && (nrLote.Count > 0))
                {
                    // The accepted answer carries the provider's first NumeroLote, DataRecebimento
                    // and Protocolo values under the ABRASF namespace.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<NumeroLote>" + nrLote[0].InnerText + "</NumeroLote>" +
                    "<DataRecebimento>" + dtRecebimento[0].InnerText + "</DataRecebimento>" +
                    "<Protocolo>" + protocolo[0].InnerText + "</Protocolo>" +
                    "</EnviarLoteRpsResposta>";
                }
                else
                { 
                    // Default situation for a rejection. retornaMesagemRetorno changes it to "2"
                    // only when a message has code E221.
                    string vSituacao = "3";
                    // Parses the reply again and returns a concatenation of escaped
                    // MensagemRetorno blocks. It returns a 9999 block when none exist.
                    string vResultado = retornaMesagemRetorno(xmlretornado, ref vSituacao);
                    // Caso houve erro na interpretação da mensagem de erro deixa o resultado padrão
                    XmlNodeList mensagemretorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                    // Only a reply with real provider messages gets a local protocol and a saved
                    // answer. Without messages the else branch returns just the fallback list,
                    // with no protocol to consult later.
                    if (mensagemretorno != null && mensagemretorno.Count > 0)
                    {
                        // The local protocol joins the Serie and Numero of the first RPS
                        // complement. For example, Serie "A" and Numero "15" give "A.15". The dot
                        // is what BeltaroConsultarLoteRps uses to recognise it. Throws into the
                        // catch if ComplementoRps is empty.
                        string strProtocolo = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + envio.ComplementoRps[0].IdentificacaoRps.Numero;                    
                        // The answer echoes the request's own NumeroLote and uses the first RPS's
                        // DataEmissao, formatted as yyyy-MM-ddTHH:mm:ss, as DataRecebimento, so
                        // the caller receives the same shape as an accepted batch.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                        "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                        "<Protocolo>" + strProtocolo + "</Protocolo>" +
                        "</EnviarLoteRpsResposta>";
                        // Stored body that a later batch consultation returns verbatim. It has no
                        // XML declaration and carries the situation from retornaMesagemRetorno,
                        // either "3" or "2" for E221.
                        string strResposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>" + vSituacao + "</Situacao>" +
                        "<ListaMensagemRetorno>" + vResultado + "</ListaMensagemRetorno>" +
                        "</ConsultarLoteRpsResposta>";
                        // The file key is the batch CpfCnpj followed by the protocol, for example
                        // "<cnpj>.A.15". LeArquivoConsultarloteRpsResposta rebuilds it from the
                        // consultation's Prestador CpfCnpj, so both documents must carry the same
                        // number for the file to be found.
                        string strChave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + strProtocolo ;

                        // Overwrites any earlier file with the same key. A key resolving outside
                        // lotes, or a missing folder, throws here.
                        GravaRetornoConsultarLote(strResposta, strChave );
                    }
                    else
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" + vResultado + "</ListaMensagemRetorno>" +
                        "</EnviarLoteRpsResposta>";

                }
            }

            // A reply without date or protocol, or a rejection that could not be saved in lotes/,
            // is answered as an error instead of an empty or unsaved response.
            catch (Exception ex)
            {
                // Exception text is escaped with SecurityElement.Escape so characters such as < or
                // & cannot break the generated XML.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno><MensagemRetorno><Codigo>9999</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(ex.Message) + "</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                "</EnviarLoteRpsResposta>";
            }
        }

        /* Método para enivar Lote de RPS Sincrono
         */
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // Logs the call and hands back the standard not-implemented answer from Rotinas
            // without contacting the service.
            Log.WriteLine("plugin_intersol BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /* Método para consultar Lote de RPS
         */
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Answers a batch consultation. A provider protocol goes to the web service. A dotted
            // protocol is answered from the lotes file written by BeltaroEnviarLoteRps. As in the
            // batch send, errors in serialization, the call or parsing propagate, because this
            // method has no try.
            Log.WriteLine("plugin_intersol BeltaroConsultarLoteRps " + VERSAO);
            // A protocol with a dot was made locally by BeltaroEnviarLoteRps as "Serie.Numero" for
            // a rejected batch, so the answer comes from the file saved then and the web service
            // is not called. Provider protocols are expected to have no dot.
            if (!envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                // Converte a Classe "nfsetipos.EnviarLoteRpsEnvio" para a Classe "nfse_intersol.EnviarLoteRpsEnvio" que será enviada para a prefeitura
                nfse_intersol_consultarloterps_v1.ConsultarLoteRpsEnvio nfseenvioLoteconvertido = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

                // Faz a serialização do RPS convertido
                Stream stream = new MemoryStream(512000);
                // Same serialize, rewind and UTF-8 decode sequence as in BeltaroEnviarLoteRps,
                // here applied to the provider's ConsultarLoteRpsEnvio.
                XmlSerializer serializer = new XmlSerializer(typeof(nfse_intersol_consultarloterps_v1.ConsultarLoteRpsEnvio));

                // Serializa o XML com base nas classes da prefeitura
                serializer.Serialize(stream, nfseenvioLoteconvertido);
                // Rewind is required before Read, or the byte buffer stays empty of data.
                stream.Seek(0, SeekOrigin.Begin);
                byte[] b = new byte[stream.Length];
                stream.Read(b, 0, (int)stream.Length);
                // UTF-8 matches the serializer's default output encoding.
                string xml = System.Text.Encoding.UTF8.GetString(b);

                // Grava log do XML a ser enviado para a prefeitura
                Log.WriteLine("ENVIO convertido\r\n" + xml);

                // Cria varíavel que recebe o retorno do Web Service
                string xmlretornado;

                // Cria WebService
                Nfes ws = new Nfes();
                // Each call sets its own endpoint on a new proxy instance.
                ws.Url = url;
                // Only a lowercase https URL adds the client certificate and the validation
                // callback.
                if (url.StartsWith("https"))
                {
                    ws.ClientCertificates.Add(certificado); // Associa o Certificado ao WebService
                    // The callback assignment is process-wide, so it also affects connections
                    // opened by other code.
                    ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                }

                // Chamada do método para consultar LoteRps
                xmlretornado = ws.ConsultarLoteRps(CABECALHO, xml);

                // Grava log do XML recebido da prefeitura
                Log.WriteLine("RESPOSTA\r\n" + xmlretornado);
                // Kept for archiving. It is only used if a CompNfse is found and MontaCompNfse
                // yields a number.
                gsXmlPrefeitura = xmlretornado;

                XmlDocument docResp = new XmlDocument();
                // A malformed reply throws here and propagates to the caller.
                docResp.LoadXml(xmlretornado);
                XmlNodeList compNfse = null;
                // Matched by qualified name, so a prefixed CompNfse element would not count as
                // success.
                compNfse = docResp.GetElementsByTagName("CompNfse");
                // Any CompNfse means the batch was processed. Situacao is then fixed at 4 without
                // reading a situation from the reply.
                if ((compNfse != null) && (compNfse.Count > 0))
                {
                    // MontaCompNfse reads only the first match of each element, so ListaNfse holds
                    // a single CompNfse even when the reply lists several notes.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>" + MontaCompNfse(xmlretornado) + "</ListaNfse>" +
                        "</ConsultarLoteRpsResposta>";
                    // gsNumeroNota was just set by MontaCompNfse. It is empty only if the first
                    // Numero element had no text.
                    if (gsNumeroNota != "")
                    {
                        // Archives the raw reply under the consulting provider's CpfCnpj and the
                        // note number.
                        GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                    }
                }
                else
                { 
                    // Same situation defaults as the batch send: "3", or "2" when a message has
                    // code E221.
                    string vSituacao = "3";
                    string vResultado = retornaMesagemRetorno(xmlretornado, ref vSituacao);

                    // This declaration omits the encoding attribute, unlike the other answers
                    // built in this class.
                    resposta = "<?xml version=\"1.0\"?>" +
                    "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<Situacao>" + vSituacao + "</Situacao>" +
                    "<ListaMensagemRetorno>" + vResultado + "</ListaMensagemRetorno>" +
                    "</ConsultarLoteRpsResposta>";
                }

            }
            else
            {
                // Reads the answer saved at send time. A missing or unreadable file yields a
                // Situacao 3 answer with code 99 rather than an exception.
                resposta = LeArquivoConsultarloteRpsResposta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarLoteRpsEnvio.Protocolo);
            }
        }

        /* Método para consultar Nfse pelo RPS
         */
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            // Consults one NFS-e by RPS identification. The flow matches the batch consultation,
            // but the answer root is ConsultarNfseRpsResposta and there is no dotted-protocol
            // shortcut.
            Log.WriteLine("plugin_intersol BeltaroConsultarNfseRps " + VERSAO);
            // Converte a Classe "nfsetipos" para a Classe "nfse_intersol" que será enviada para a prefeitura
            nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio nfseenvioRpsconvertido = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            // Faz a serialização do RPS convertido
            Stream stream = new MemoryStream(512000);
            // The serializer type must match the object built by ConverteConsultarNfseRpsEnvio, or
            // Serialize throws InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio));

            // Serializa o XML com base nas classes da prefeitura
            serializer.Serialize(stream, nfseenvioRpsconvertido);
            // Rewinds before copying, for the same reason as in the batch send.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            // Decodes the whole serialized buffer into the request body string.
            string xml = System.Text.Encoding.UTF8.GetString(b);

            // Grava log do XML a ser enviado para a prefeitura
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // Cria varíavel que recebe o retorno do Web Service
            string xmlretornado;

            // Cria WebService
            Nfes ws = new Nfes();
            // Endpoint taken from the caller for this call only.
            ws.Url = url;
            // A lowercase https prefix is required to attach the certificate.
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado); // Associa o Certificado ao WebService
                // Process-wide assignment shared with every other HTTPS call in the process.
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            }

            // Chamada do método para consultar Nfse RPS
            xmlretornado = ws.ConsultarNfsePorRps(CABECALHO, xml);

            // Grava log do XML recebido da prefeitura
            Log.WriteLine("RESPOSTA\r\n" + xmlretornado);
            // Raw reply kept for archiving after a successful match.
            gsXmlPrefeitura = xmlretornado;

            // Converte o XML retornado para uma variável ConsultarLoteRpsResposta  
            XmlDocument docResp = new XmlDocument();
            // A malformed reply throws to the caller because there is no try in this method.
            docResp.LoadXml(xmlretornado);
            XmlNodeList compNfse = null;
            // Qualified-name lookup, the same as in the batch consultation.
            compNfse = docResp.GetElementsByTagName("CompNfse");
            // CompNfse presence is the only success test.
            if ((compNfse != null) && (compNfse.Count > 0))
            {
                // Here the CompNfse sits directly under the root. The batch and number
                // consultations wrap it in ListaNfse.
                resposta =  "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><ConsultarNfseRpsResposta  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(xmlretornado) + "</ConsultarNfseRpsResposta>";
                // Archiving depends on the number MontaCompNfse just stored in the static field.
                if (gsNumeroNota != "")
                {
                    // The archive key uses the consultation's Prestador CpfCnpj.
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
            else
            {
                // The one-argument overload discards the situation, so this answer carries
                // messages but no Situacao element.
                string vResultado = retornaMesagemRetorno(xmlretornado);
                // The failure answer wraps the escaped messages, or the 9999 fallback block, in
                // ListaMensagemRetorno.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" + vResultado + "</ListaMensagemRetorno>" +
                    "</ConsultarNfseRpsResposta>";
            }
        }


        /* Método para consultar Nfse pelo Número da Nota
         */
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Consults by note number. Although the input is a range request, only
            // Faixa.NumeroNfseInicial reaches the provider, after retornaNumeroNfse has normalised
            // it. The answer reuses the ConsultarNfseFaixaResposta shape.
            Log.WriteLine("plugin_intersol BeltaroConsultarNfse " + VERSAO);
            // Converte a Classe "nfsetipos" para a Classe "nfse_intersol" que será enviada para a prefeitura
            nfse_intersol_nfs_v1.ConsultarNfseEnvio nfseenvioNfsConvertido = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            // Faz a serialização do XML convertido
            Stream stream = new MemoryStream(512000);
            // The serializer targets the provider's single-number ConsultarNfseEnvio type.
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_intersol_nfs_v1.ConsultarNfseEnvio));

            // Serializa o XML com base nas classes da prefeitura
            serializer.Serialize(stream, nfseenvioNfsConvertido);
            // Rewinding is needed before the buffer copy.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            // UTF-8 text of the request body.
            string xml = System.Text.Encoding.UTF8.GetString(b);

            // Grava log do XML a ser enviado para a prefeitura
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // Cria varíavel que recebe o retorno do Web Service
            string xmlretornado;

            // Cria WebService
            Nfes ws = new Nfes();
            // Per-call endpoint.
            ws.Url = url;
            // Only lowercase https attaches the certificate.
            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado); // Associa o Certificado ao WebService
                // Process-wide callback.
                ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            }

            // Chamada do método para consultar Nfse pelo numero
            xmlretornado = ws.ConsultarNfse(CABECALHO, xml);

            // Grava log do XML recebido da prefeitura
            Log.WriteLine("RESPOSTA\r\n" + xmlretornado);
            // Raw reply stored for the archive step.
            gsXmlPrefeitura = xmlretornado;

            // Converte o XML retornado para uma variável ConsultarLoteRpsResposta  
            XmlDocument docResp = new XmlDocument();
            // A parsing failure propagates.
            docResp.LoadXml(xmlretornado);
            XmlNodeList compNfse = null;
            // Success test by qualified name.
            compNfse = docResp.GetElementsByTagName("CompNfse");
            // Any CompNfse counts as found.
            if ((compNfse != null) && (compNfse.Count > 0))
            {
                // A single CompNfse, from the first matches, inside ListaNfse.
                resposta =  "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>"+ MontaCompNfse(xmlretornado) +"</ListaNfse></ConsultarNfseFaixaResposta>";
                // Skipped only when the first Numero element was blank.
                if (gsNumeroNota != "")
                {
                    // Archive keyed by the prestador of the range request.
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
            else
            {
                // The situation is not tracked for this answer.
                string vResultado = retornaMesagemRetorno(xmlretornado);
                // Failure answer carrying only the message list.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + vResultado + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }

        /* Método para cancelar Nfse - Verificar se é criado esse método na prefeitura
         */
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_intersol BeltaroCancelarNfse " + VERSAO);
            // Not sent to the provider. The answer is the host's standard not-implemented
            // response.
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        #region Funcoes Auxiliares
        /* Função para converter EnviarLoteRpsEnvio conforme o modelo
         */
        private nfse_intersol_envio_v1.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            //Verifica se tem regime especial de tributacao
            string strRegimeEspecial = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "RegimeEspecialTributacao");

            // RegimeEspecialTributacao, when set in the configurator for the batch CpfCnpj,
            // overrides the per-RPS value below. In homologation (Ambiente "h") the configurator
            // key replaces the batch InscricaoMunicipal. In any other environment the key stays
            // empty and the request's own value is used.
            string strChaveConfigurador = "";
            if (envio.Ambiente.Equals("h"))
            {
                strChaveConfigurador = FunGenericas.BuscaChaveConfigurador(envio);
            }

            // Builds the provider batch field by field. Reads on the request that hit a null
            // object, such as a missing Servico or Valores, throw NullReferenceException to
            // BeltaroEnviarLoteRps, outside its try.
            nfse_intersol_envio_v1.EnviarLoteRpsEnvio nfseEnvio = new nfse_intersol_envio_v1.EnviarLoteRpsEnvio();

            nfseEnvio.LoteRps = new nfse_intersol_envio_v1.tcLoteRps();
            // Ids are sent empty for the batch and for every RPS.
            nfseEnvio.LoteRps.Id = ""; 
            nfseEnvio.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            // Receives CpfCnpj.Item whether the source holds a CPF or a CNPJ.
            nfseEnvio.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item; //Em outros modelos NÂO existe o elemento CPF
            // An empty configurator key means the request value is kept.
            if (!strChaveConfigurador.Equals(""))
                nfseEnvio.LoteRps.InscricaoMunicipal = strChaveConfigurador;
            else
                nfseEnvio.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;

            // The count comes from QuantidadeRps, not from the length of ListaRps.
            nfseEnvio.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The loop below reads orig ListaRps[i] for each i below QuantidadeRps, so
            // QuantidadeRps must not exceed the source list length. If it is smaller, the extra
            // RPS are left out of the batch.
            nfseEnvio.LoteRps.ListaRps = new nfse_intersol_envio_v1.tcRps[nfseEnvio.LoteRps.QuantidadeRps];

            // One provider RPS per source RPS, in the same order.
            for (int i = 0; i < nfseEnvio.LoteRps.QuantidadeRps; i++)
            {
                nfseEnvio.LoteRps.ListaRps[i] = new nfse_intersol_envio_v1.tcRps();
                nfseEnvio.LoteRps.ListaRps[i].InfRps = new nfse_intersol_envio_v1.tcInfRps();
                // Aliases into the new and the source objects. Writes through nfseRps fill the
                // provider RPS just created.
                nfse_intersol_envio_v1.tcInfRps nfseRps = nfseEnvio.LoteRps.ListaRps[i].InfRps;
                nfsetipos.tcInfRps rpsOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico rpsInfDeclaracaoPrestacao = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfseRps.Servico = new nfse_intersol_envio_v1.tcDadosServico();
                nfse_intersol_envio_v1.tcDadosServico nfseServicos = nfseRps.Servico;
                // Service data is read from the declaration, not from the Rps element.
                nfsetipos.tcDadosServico orgServicos = rpsInfDeclaracaoPrestacao.Servico;
                
                nfseRps.Id = "";
                nfseRps.IdentificacaoRps = new nfse_intersol_envio_v1.tcIdentificacaoRps();
                // RPS identification copied as is, so the protocol and the consultations can match
                // it later.
                nfseRps.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                nfseRps.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                nfseRps.IdentificacaoRps.Tipo  = rpsOrig.IdentificacaoRps.Tipo;
                // DataEmissao is copied with its time part.
                nfseRps.DataEmissao = rpsOrig.DataEmissao;

                // Maps ExigibilidadeISS to NaturezaOperacao. Codes 1 and 4 become 1 when the
                // provider's municipality equals the service municipality and 2 otherwise. Codes 2
                // and 3 become 3, 5 becomes 4, 6 becomes 5 and 7 becomes 6. Any other value leaves
                // NaturezaOperacao at its default. Example: code 1 with the service in another
                // municipality gives 2.
                switch (orgServicos.ExigibilidadeISS)
                    {
                        case 1:
                        case 4:
                            // The provider's municipality comes from
                            // ComplementoLote.DadosPrestador, not from the RPS Prestador.
                            if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == orgServicos.CodigoMunicipio)
                                nfseRps.NaturezaOperacao = 1;
                            else
                                nfseRps.NaturezaOperacao = 2;
                            break;
                        case 2:
                        case 3:
                            // Both 2 and 3 collapse to the same nature, so the difference between
                            // them is lost.
                            nfseRps.NaturezaOperacao = 3;
                            break;
                        case 5:
                            nfseRps.NaturezaOperacao = 4;
                            break;
                        case 6:
                            nfseRps.NaturezaOperacao = 5;
                            break;
                        case 7:
                            nfseRps.NaturezaOperacao = 6;
                            break;
                    }
                    // A configured value takes precedence over the request value.
                    if (!string.IsNullOrEmpty(strRegimeEspecial))                    
                    {
                        nfseRps.RegimeEspecialTributacaoSpecified = true;
                        // Convert.ToSByte throws FormatException or OverflowException unless the
                        // text is an integer between -128 and 127.
                        nfseRps.RegimeEspecialTributacao = Convert.ToSByte(strRegimeEspecial);
                    }
                    else
                    {
                        // Without a configured value, both the flag and the value come from the
                        // declaration.
                        nfseRps.RegimeEspecialTributacaoSpecified = rpsInfDeclaracaoPrestacao.RegimeEspecialTributacaoSpecified;
                        nfseRps.RegimeEspecialTributacao = rpsInfDeclaracaoPrestacao.RegimeEspecialTributacao;
                    }
                    
                    // Copied without translation between the two schemas.
                    nfseRps.OptanteSimplesNacional = rpsInfDeclaracaoPrestacao.OptanteSimplesNacional;
                    // IncentivoFiscal in the source becomes IncentivadorCultural in the provider
                    // model.
                    nfseRps.IncentivadorCultural = rpsInfDeclaracaoPrestacao.IncentivoFiscal;
                    nfseRps.Status = rpsOrig.Status;
                    // Sent only when the source names a replaced RPS.
                    if (rpsOrig.RpsSubstituido != null)
                    {
                        nfseRps.RpsSubstituido = new nfse_intersol_envio_v1.tcIdentificacaoRps();
                        nfseRps.RpsSubstituido.Numero = rpsOrig.RpsSubstituido.Numero;
                        nfseRps.RpsSubstituido.Serie = rpsOrig.RpsSubstituido.Serie;
                        nfseRps.RpsSubstituido.Tipo = rpsOrig.RpsSubstituido.Tipo;
                    }

                    // nfseValores and vlOrigem alias the new provider values and the caller's
                    // source values. Writes through vlOrigem change the caller's request object.
                    nfseServicos.Valores = new nfse_intersol_envio_v1.tcValores();
                    nfse_intersol_envio_v1.tcValores nfseValores = nfseServicos.Valores; 
                    nfsetipos.tcValoresDeclaracaoServico vlOrigem = orgServicos.Valores;
                    // Valores
                    nfseValores.ValorServicos = vlOrigem.ValorServicos;

                    // Each tax value below is marked Specified regardless of its source flag, so
                    // the element is sent even when the source left it unset. An unset value is
                    // sent as its default.
                    nfseValores.ValorDeducoes = vlOrigem.ValorDeducoes;
                    nfseValores.ValorDeducoesSpecified = true;
                    
                    nfseValores.ValorPis = vlOrigem.ValorPis;
                    nfseValores.ValorPisSpecified = true;
                    
                    nfseValores.ValorCofins = vlOrigem.ValorCofins;
                    nfseValores.ValorCofinsSpecified = true;

                    nfseValores.ValorInss = vlOrigem.ValorInss;
                    nfseValores.ValorInssSpecified = true;

                    nfseValores.ValorIr = vlOrigem.ValorIr;
                    nfseValores.ValorIrSpecified = true;

                    nfseValores.ValorCsll = vlOrigem.ValorCsll;
                    nfseValores.ValorCsllSpecified = true;

                    // IssRetido also decides ValorIssRetido further down: 1 means withheld.
                    nfseServicos.Valores.IssRetido = orgServicos.IssRetido;

                    // ValorIss is copied, not recomputed from BaseCalculo and Aliquota.
                    nfseValores.ValorIss = vlOrigem.ValorIss;
                    // Set again before the net value is computed below.
                    nfseValores.ValorLiquidoNfseSpecified = true;                    

                    // Writes the configurator decision into the caller's source flag. That flag
                    // then drives the BaseCalculo and net deductions and whether
                    // DescontoIncondicionado is sent. The configurator answer "nao" suppresses it.
                    // Any other answer, including empty, enables it.
                    if (FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "GerarTagDescontoIncondicionado").Equals("nao"))
                    {
                        vlOrigem.DescontoIncondicionadoSpecified = false;
                    }
                    else {
                        vlOrigem.DescontoIncondicionadoSpecified = true;
                    }
                    // Forced on, so DescontoCondicionado, even when zero, is subtracted from the
                    // net value and sent to the provider.
                    vlOrigem.DescontoCondicionadoSpecified = true;              
                    
                    // ValorIss is sent even when the source flag was off.
                    nfseValores.ValorIssSpecified = true;

                    nfseValores.OutrasRetencoes = vlOrigem.OutrasRetencoes;
                    nfseValores.OutrasRetencoesSpecified = true;

                    // BaseCalculo starts from ValorServicos. Example: ValorServicos 1000,
                    // deductions 100 with their flag set and unconditional discount 50 with its
                    // flag set give 1000 - 100 - 50 = 850.
                    nfseValores.BaseCalculoSpecified = true;
                    nfseValores.BaseCalculo = vlOrigem.ValorServicos;
                    if (vlOrigem.ValorDeducoesSpecified)
                    {
                        nfseValores.BaseCalculo -= vlOrigem.ValorDeducoes;
                    }
                    
                    // This flag was just set from the configurator, so "nao" keeps the discount
                    // out of the base.
                    if (vlOrigem.DescontoIncondicionadoSpecified)
                    {
                        nfseValores.BaseCalculo -= vlOrigem.DescontoIncondicionado;
                    }

                    // The rate and its Specified flag are both copied. Unlike the tax values
                    // above, the flag is not forced.
                    nfseValores.Aliquota = vlOrigem.Aliquota;
                    nfseValores.AliquotaSpecified = vlOrigem.AliquotaSpecified;

                    // Only IssRetido 1 counts as withheld. Any other value gives zero withheld
                    // ISS, and the element is not sent.
                    if (orgServicos.IssRetido == 1)
                    {
                        nfseValores.ValorIssRetidoSpecified = true;
                        // The withheld amount equals the full ValorIss.
                        nfseValores.ValorIssRetido = nfseValores.ValorIss;
                    }

                    else
                    {
                        nfseValores.ValorIssRetidoSpecified = false;
                        nfseValores.ValorIssRetido = 0;
                    }

                    nfseValores.ValorLiquidoNfseSpecified = true;
                    // Net value is ValorServicos minus withheld ISS, minus each tax with its
                    // source flag set, minus the discounts. Example: 1000 services, IssRetido 1
                    // with ISS 50, PIS 6.5 and COFINS 30 flagged, and condicionado 0 give 1000 -
                    // 50 - 6.5 - 30 - 0 = 913.5.
                    nfseValores.ValorLiquidoNfse = vlOrigem.ValorServicos - nfseValores.ValorIssRetido;
                    if (vlOrigem.ValorPisSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.ValorPis;
                    }
                    if (vlOrigem.ValorCofinsSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.ValorCofins;
                    }
                    if (vlOrigem.ValorInssSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.ValorInss;
                    }
                    if (vlOrigem.ValorIrSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.ValorIr;
                    }
                    if (vlOrigem.ValorCsllSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.ValorCsll;
                    }
                    if (vlOrigem.OutrasRetencoesSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.OutrasRetencoes;
                    }
                    if (vlOrigem.DescontoIncondicionadoSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.DescontoIncondicionado;
                    }
                    // Always true at this point because of the forced flag above.
                    if (vlOrigem.DescontoCondicionadoSpecified)
                    {
                        nfseValores.ValorLiquidoNfse -= vlOrigem.DescontoCondicionado;
                    }
                    // The flag copied here is the forced true, so the element appears in the
                    // provider XML.
                    nfseValores.DescontoCondicionado = vlOrigem.DescontoCondicionado;
                    nfseValores.DescontoCondicionadoSpecified = vlOrigem.DescontoCondicionadoSpecified;

                    // When the configurator answers "nao", the provider's DescontoIncondicionado
                    // keeps its default. The flag below is then false, so the element is left out.
                    if (FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "GerarTagDescontoIncondicionado").Equals("nao"))
                    {
                    }
                    else {
                        nfseValores.DescontoIncondicionado = vlOrigem.DescontoIncondicionado;
                    }
                    // Follows the source flag as rewritten earlier in this iteration.
                    nfseValores.DescontoIncondicionadoSpecified = vlOrigem.DescontoIncondicionadoSpecified;
                    
                    // Dados Serviços
                    nfseServicos.ItemListaServico = orgServicos.ItemListaServico;
                    // The CNAE flag travels with its value.
                    nfseServicos.CodigoCnaeSpecified = orgServicos.CodigoCnaeSpecified;
                    nfseServicos.CodigoCnae = orgServicos.CodigoCnae;
                    nfseServicos.CodigoTributacaoMunicipio = orgServicos.CodigoTributacaoMunicipio;
                    nfseServicos.Discriminacao = orgServicos.Discriminacao;
                    // The service municipality, also used above for NaturezaOperacao and below for
                    // the taker's municipal registration.
                    nfseServicos.CodigoMunicipio = orgServicos.CodigoMunicipio;

                    // PRESTADOR DE SERVIÇOS
                    nfseRps.Prestador = new nfse_intersol_envio_v1.tcIdentificacaoPrestador();
                    // The declaration's Prestador fills Cnpj, whether it holds a CPF or a CNPJ.
                    nfseRps.Prestador.Cnpj = rpsInfDeclaracaoPrestacao.Prestador.CpfCnpj.Item;
                    // Municipal registration of the RPS prestador, which is independent of the
                    // configurator override applied to the batch.
                    nfseRps.Prestador.InscricaoMunicipal = rpsInfDeclaracaoPrestacao.Prestador.InscricaoMunicipal;

                    //TOMADOR DE SERVIÇOS
                    nfseRps.Tomador = new nfse_intersol_envio_v1.tcDadosTomador();

                    // Tomador is created even when the source has no taker. In that case it stays
                    // empty.
                    if (rpsInfDeclaracaoPrestacao.Tomador != null)
                    {
                        // Aliases for the new and the source taker.
                        nfse_intersol_envio_v1.tcDadosTomador nfseTomador = nfseRps.Tomador;
                        nfsetipos.tcDadosTomador orgTomador = rpsInfDeclaracaoPrestacao.Tomador;
                        //identificacaoTomador
                        if (orgTomador.IdentificacaoTomador != null)
                        {
                            nfseTomador.IdentificacaoTomador = new nfse_intersol_envio_v1.tcIdentificacaoTomador();
                            if (orgTomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                nfseTomador.IdentificacaoTomador.CpfCnpj = new nfse_intersol_envio_v1.tcCpfCnpj();
                                // Any source type other than Cnpj is mapped to Cpf.
                                nfseTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orgTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_intersol_envio_v1.ItemChoiceType.Cnpj : nfse_intersol_envio_v1.ItemChoiceType.Cpf;
                                nfseTomador.IdentificacaoTomador.CpfCnpj.Item = orgTomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                        }

                        // Copied even when IdentificacaoTomador is missing.
                        nfseTomador.RazaoSocial = orgTomador.RazaoSocial;

                        // Endereco 
                        if (orgTomador.Endereco != null)
                        {
                            // The address is built only when the source has one. Without it the
                            // InscricaoMunicipal rule below does not apply.
                            nfseTomador.Endereco = new nfse_intersol_envio_v1.tcEndereco();
                            nfseTomador.Endereco.Endereco = orgTomador.Endereco.Endereco;
                            nfseTomador.Endereco.Numero = orgTomador.Endereco.Numero;
                            nfseTomador.Endereco.Complemento = orgTomador.Endereco.Complemento;
                            nfseTomador.Endereco.Bairro = orgTomador.Endereco.Bairro;
                            // The municipality flag is copied with its value and feeds the
                            // same-municipality comparison below.
                            nfseTomador.Endereco.CodigoMunicipioSpecified = orgTomador.Endereco.CodigoMunicipioSpecified;
                            nfseTomador.Endereco.CodigoMunicipio = orgTomador.Endereco.CodigoMunicipio;
                            nfseTomador.Endereco.Uf = orgTomador.Endereco.Uf;

                            // Marked Specified before parsing. If parsing fails, Cep keeps its
                            // default and is still sent.
                            nfseTomador.Endereco.CepSpecified = true;
                            try
                                {
                                    // int.Parse accepts only an optional sign and digits with
                                    // surrounding spaces. A CEP written with a hyphen fails and is
                                    // only logged.
                                    nfseTomador.Endereco.Cep = int.Parse(orgTomador.Endereco.Cep);
                                }
                                catch
                                {
                                    Log.WriteLine("ERRO: Conversão do CEP do Tomador.");
                                }

                            // Envia a inscrição municipal só para o mesmo município
                            if (nfseTomador.IdentificacaoTomador != null && nfseTomador.Endereco.CodigoMunicipio == rpsInfDeclaracaoPrestacao.Servico.CodigoMunicipio)
                                    nfseTomador.IdentificacaoTomador.InscricaoMunicipal = orgTomador.IdentificacaoTomador.InscricaoMunicipal;                                                

                        }
                       
                        // Contato
                        if (orgTomador.Contato != null)
                        {
                            // Phone and email are copied only when the source has a contact.
                            nfseTomador.Contato = new nfse_intersol_envio_v1.tcContato();
                            nfseTomador.Contato.Telefone = orgTomador.Contato.Telefone;
                            nfseTomador.Contato.Email = orgTomador.Contato.Email;
                        }
                    }

                    //INTERMEDIÁRIO  
                    // A Municipalidade ainda não faz
                    nfseRps.IntermediarioServico = null;
            }

            // A partly filled batch is never returned, because any exception above ends the
            // conversion.
            return nfseEnvio;
        }

        /* Função para converter ConsultarLoteRpsEnvio conforme o modelo
         */
        public nfse_intersol_consultarloterps_v1.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            // Copies the prestador and the protocol. The provider model takes CpfCnpj.Item as
            // Cnpj.
            nfse_intersol_consultarloterps_v1.ConsultarLoteRpsEnvio nfseConsLote = new nfse_intersol_consultarloterps_v1.ConsultarLoteRpsEnvio();
            nfseConsLote.Prestador = new nfse_intersol_consultarloterps_v1.tcIdentificacaoPrestador();
            nfseConsLote.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            nfseConsLote.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            // Reached only with protocols without a dot, because BeltaroConsultarLoteRps handles
            // dotted ones from the lotes file.
            nfseConsLote.Protocolo = orig.Protocolo;
            return nfseConsLote;
        }

        /* Função para converter ConsultarNfseRpsEnvio conforme o modelo
         */
        public nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            // Converte a Classe "nfsetipos.ConsultarNfseRpsEnvio" para a Classe "nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio" que será enviada para a prefeitura
            nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio nfseConsNfsRps = new nfse_intersol_nfserps_v1.ConsultarNfseRpsEnvio();

            // Prestador do RPS
            nfseConsNfsRps.Prestador = new nfse_intersol_nfserps_v1.tcIdentificacaoPrestador();
            // The prestador's CpfCnpj.Item becomes the provider Cnpj.
            nfseConsNfsRps.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            nfseConsNfsRps.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            nfseConsNfsRps.IdentificacaoRps = new nfse_intersol_nfserps_v1.tcIdentificacaoRps();
            // Numero, Serie and Tipo are copied unchanged so the provider can match the RPS as it
            // was sent.
            nfseConsNfsRps.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            nfseConsNfsRps.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            nfseConsNfsRps.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return nfseConsNfsRps;
        }

        /* Função para converter ConsultarNfseEnvio conforme o modelo
         */
        public nfse_intersol_nfs_v1.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            // Builds a single-number query.
            nfse_intersol_nfs_v1.ConsultarNfseEnvio nfseConsNfs = new nfse_intersol_nfs_v1.ConsultarNfseEnvio();
            // Prestador da NFSe
            nfseConsNfs.Prestador = new nfse_intersol_nfs_v1.tcIdentificacaoPrestador();
            // Prestador identification comes from the range request.
            nfseConsNfs.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            nfseConsNfs.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            // NumeroNfseFinal is ignored. Only the initial number, normalised by
            // retornaNumeroNfse, is queried.
            nfseConsNfs.NumeroNfse = retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);

            return nfseConsNfs;
        }

        /* Função para converter CancelarNfseEnvio 
         */
        public nfse_intersol_cancelar_v1.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_intersol_cancelar_v1.CancelarNfseEnvio envioCanc = new nfse_intersol_cancelar_v1.CancelarNfseEnvio();
            envioCanc.Pedido = new nfse_intersol_cancelar_v1.tcPedidoCancelamento();
            envioCanc.Pedido.InfPedidoCancelamento = new nfse_intersol_cancelar_v1.tcInfPedidoCancelamento();
            envioCanc.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            envioCanc.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_intersol_cancelar_v1.tcIdentificacaoNfse();
            envioCanc.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item; //Em outros modelos NÂO existe o elemento CPF
            envioCanc.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            envioCanc.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            envioCanc.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            envioCanc.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            return envioCanc;
        }

        /* Função para converter ConsultarNfse conforme o modelo
         */
        private void ConverteNfse(nfse_intersol.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // Converte a Classe "nfse_intersol.tcInfNfse" que será enviada para a prefeitura para "nfsetipos"            
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Each tax is subtracted only when its Specified flag is set.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                                - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // DECLARAÇÃO DE PRESTAÇÃO DE SERVIÇO
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDecPrestador = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            infDecPrestador.Rps = new nfsetipos.tcInfRps();
            if (nfseOrig.IdentificacaoRps != null)
            {
                infDecPrestador.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDecPrestador.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                infDecPrestador.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                infDecPrestador.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            infDecPrestador.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            infDecPrestador.Rps.Status = 1;
            infDecPrestador.Rps.RpsSubstituido = null;
            infDecPrestador.Competencia = nfseOrig.Competencia;

            // SERVIÇOS
            infDecPrestador.Servico = new nfsetipos.tcDadosServico();
            nfse_intersol.tcDadosServico nfseOrigServico = nfseOrig.Servico;
            nfsetipos.tcDadosServico nfseDestServico = infDecPrestador.Servico;
            nfse_intersol.tcValores nfseOrigValorServ;
            nfsetipos.tcValoresDeclaracaoServico nfseDestValoresServ;
            if (nfseOrigServico.Valores != null)
            {
                infDecPrestador.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfseOrigValorServ = nfseOrigServico.Valores;
                nfseDestValoresServ = nfseDestServico.Valores;
                nfseDestValoresServ.ValorServicos = nfseOrigValorServ.ValorServicos;
                nfseDestValoresServ.ValorDeducoesSpecified = false;
                nfseDestValoresServ.ValorPisSpecified = false;
                nfseDestValoresServ.ValorCofinsSpecified = false;
                nfseDestValoresServ.ValorInssSpecified = false;
                nfseDestValoresServ.ValorIrSpecified = false;
                nfseDestValoresServ.ValorCsllSpecified = false;
                nfseDestValoresServ.OutrasRetencoesSpecified = false;
                nfseDestValoresServ.ValorIssSpecified = false;
                nfseDestValoresServ.AliquotaSpecified = false;
                nfseDestValoresServ.DescontoIncondicionadoSpecified = false;
                nfseDestValoresServ.DescontoCondicionadoSpecified = false;
                nfseDestServico.IssRetido = nfseOrigServico.Valores.IssRetido;
            }
            nfseDestServico.ResponsavelRetencaoSpecified = false;
            nfseDestServico.ItemListaServico = nfseOrigServico.ItemListaServico;
            nfseDestServico.CodigoCnaeSpecified = nfseOrigServico.CodigoCnaeSpecified;
            nfseDestServico.CodigoCnae = nfseOrigServico.CodigoCnae;
            nfseDestServico.CodigoTributacaoMunicipio = nfseOrigServico.CodigoTributacaoMunicipio;
            nfseDestServico.Discriminacao = nfseOrigServico.Discriminacao;
            nfseDestServico.CodigoMunicipio = nfseOrigServico.CodigoMunicipio;
            nfseDestServico.CodigoPais = "1058";
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2:
                    nfseDestServico.ExigibilidadeISS = 1;
                    break;
                case 3:
                    nfseDestServico.ExigibilidadeISS = 3;
                    break;
                case 4:
                    nfseDestServico.ExigibilidadeISS = 5;
                    break;
                case 5:
                    nfseDestServico.ExigibilidadeISS = 6;
                    break;
                case 6:
                    nfseDestServico.ExigibilidadeISS = 7;
                    break;
            }
            nfseDestServico.MunicipioIncidenciaSpecified = false;
            nfseDestServico.NumeroProcesso = null;

            // PRESTADOR DE SERVIÇOS //
            if (nfseOrig.PrestadorServico != null)
            {
                infDecPrestador.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDecPrestador.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestador.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDecPrestador.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                infDecPrestador.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // TOMADOR DE SERVIÇOS //
            if (nfseOrig.TomadorServico != null)
            {
                infDecPrestador.Tomador = new nfsetipos.tcDadosTomador();
                infDecPrestador.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                infDecPrestador.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestador.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                                nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName ==
                                nfse_intersol.ItemChoiceType.Cnpj ?
                                nfsetipos.ItemChoiceType.Cnpj :
                                nfsetipos.ItemChoiceType.Cpf;

                infDecPrestador.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                infDecPrestador.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                infDecPrestador.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    infDecPrestador.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDecPrestador.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    infDecPrestador.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    infDecPrestador.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    infDecPrestador.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    infDecPrestador.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    infDecPrestador.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    infDecPrestador.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    infDecPrestador.Tomador.Endereco.CodigoPaisSpecified = false;
                    infDecPrestador.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    infDecPrestador.Tomador.Contato = new nfsetipos.tcContato();
                    infDecPrestador.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    infDecPrestador.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }

            // INTERMEDIÁRIO DE SERVIÇOS //
            if (nfseOrig.IntermediarioServico != null)
            {
                infDecPrestador.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDecPrestador.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDecPrestador.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDecPrestador.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                                nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName ==
                                nfse_intersol.ItemChoiceType.Cnpj ?
                                nfsetipos.ItemChoiceType.Cnpj :
                                nfsetipos.ItemChoiceType.Cpf;

                infDecPrestador.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                infDecPrestador.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                infDecPrestador.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            infDecPrestador.ConstrucaoCivil = null;
            infDecPrestador.RegimeEspecialTributacaoSpecified = false;
            infDecPrestador.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            infDecPrestador.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }
        #endregion

        /* Função para buscar o Numero da Nfse e elimina os 4 primeiros digitos
         * Exemplo ano 2017 = 2017003200 - Retorna 3200
         *         ano 2018 = 2018002400 - Retorna 2400
         */
        public string retornaNumeroNfse(string numeroNfse)
        {
            // Stays 0 when the input is empty, so an empty number is returned as "0".
            int vNumeroNfse = 0;

            // Only a trimmed length of 12 or more characters drops the first four. Example:
            // "201700000003200" becomes "00000003200", and long.Parse turns that into "3200". A
            // 10-digit value such as "2017003200" is under the limit and passes through int.Parse
            // unchanged. Substring works on the untrimmed text, so leading spaces would shift the
            // cut.
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();


            // The shortened text is parsed again as int, which removes leading zeros. Values above
            // int.MaxValue throw OverflowException.
            if (numeroNfse != null && numeroNfse != "")
                vNumeroNfse = int.Parse(numeroNfse);

            return vNumeroNfse.ToString();
        }

        /// <summary>
        /// Saves a stored batch answer for a later consultation.
        /// </summary>
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            System.IO.StreamWriter arquivo;
            // The path is resolved and checked by CaminhoArquivoLote, which throws for keys
            // outside lotes. StreamWriter overwrites an existing file and writes UTF-8.
            arquivo = new System.IO.StreamWriter(CaminhoArquivoLote(chave));
            // WriteLine adds a line break after the XML. LeArquivoConsultarloteRpsResposta drops
            // it again when it reads the lines.
            arquivo.WriteLine(resposta);
            arquivo.Close();
        }

        /// <summary>
        /// Reads the answer stored under the key built from the CNPJ and the protocol.
        /// </summary>
        private string LeArquivoConsultarloteRpsResposta(string cnpj, string protocolo)
        {
            // Must match the key format built in BeltaroEnviarLoteRps: CpfCnpj, a dot, then the
            // "Serie.Numero" protocol.
            string chave = cnpj + "." + protocolo;
            string retorno = "";
            try
            {
                //Pasta de leitura
                System.IO.StreamReader arquivo;
                arquivo = new System.IO.StreamReader(CaminhoArquivoLote(chave));
                string linha;
                // Lines are joined without separators, so line breaks inside the stored XML are
                // removed, along with the one added by WriteLine.
                while ((linha = arquivo.ReadLine()) != null)
                {
                    retorno = retorno + linha;
                }
                arquivo.Close();
                return retorno;
            }

            catch {
                // Any failure, such as a missing file or a key rejected by CaminhoArquivoLote,
                // gives Situacao 3 with code 99. This string has no declaration and no namespace.
                // The key appears in the message unescaped.
                return retorno = "<ConsultarLoteRpsResposta><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Maps a key to a file inside the lotes folder, relative to the process's current
        /// directory at the time of the call.
        /// </summary>
        private static string CaminhoArquivoLote(string chave)
        {
            string pasta = Path.GetFullPath("lotes");
            // GetFullPath normalises ".." segments. If the key is a rooted path, Combine returns
            // the key itself, and the check below then rejects it.
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            // The resolved path must lie under lotes followed by a separator. For example, a key
            // "..\x" resolves next to lotes and throws, while "<cnpj>.A.15" stays inside. The
            // comparison ignores case.
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Caminho fora da pasta lotes: " + chave);
            return caminho;
        }

        private string retornaMesagemRetorno(string resp)
        {
          // The situation passed in starts empty and is discarded, because callers of this
          // overload do not report a Situacao.
          string situacao = "";
          return retornaMesagemRetorno(resp, ref situacao);
        }

        /// <summary>
        /// Turns the reply's MensagemRetorno elements into escaped MensagemRetorno blocks and sets
        /// situacao to "2" when any code is E221. Otherwise the caller's value is kept. Throws on
        /// malformed XML.
        /// </summary>
        private string retornaMesagemRetorno(string resp, ref string situacao)
        {
            string retorno = "";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp);
            // The "*" namespace overload matches by local name, so prefixed or namespaced
            // MensagemRetorno elements are found too.
            XmlNodeList mensagemretornogeral = doc.GetElementsByTagName("MensagemRetorno", "*");
            if (mensagemretornogeral != null && mensagemretornogeral.Count > 0)
            {
                string MensagemRetornogeral = mensagemretornogeral[0].FirstChild.Value;
                XmlNodeList mensagemretorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                if (mensagemretorno != null && mensagemretorno.Count > 0)
                {
                    // Every match is converted in document order, including nested ones.
                    for (int i = 0; i < mensagemretorno.Count; i++)
                    {
                        XmlNode nMensagemRetorno = mensagemretorno[i];
                        string vCodigo = "";
                        string vMensagem = "";
                        string vCorrecao = "";
                        //Faz montagem do retorno convertido
                        foreach (XmlNode noCampo in nMensagemRetorno.ChildNodes)
                        {
                            if (noCampo.LocalName.Equals("Codigo"))
                                vCodigo = noCampo.InnerText;
                            else if (noCampo.LocalName.Equals("Mensagem"))
                                vMensagem = noCampo.InnerText;
                            else if (noCampo.LocalName.Equals("Correcao"))
                                vCorrecao = noCampo.InnerText;
                        }
                        // SecurityElement.Escape converts <, >, &, quotes and apostrophes into
                        // entities before the text is concatenated into the XML.
                        retorno = retorno + "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(vCodigo) + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(vMensagem) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(vCorrecao) + "</Correcao></MensagemRetorno>";
                        // A code match only ever sets "2". A later message never resets it, so one
                        // E221 anywhere is enough.
                        if (vCodigo.Equals("E221"))
                            situacao = "2";
                    }
                }
                // An empty string is possible only if the match list became empty between the two
                // lookups. In practice the result holds at least one block.
                return retorno;
            }
            else
                return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>Erro XML retorno. Não foi encontrada lista de erros!</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";
        }

        /// <summary>
        /// Rebuilds a minimal CompNfse from the first occurrence of each element in the provider
        /// reply and records the note number in gsNumeroNota. Callers invoke it only after finding
        /// CompNfse. A missing IdentificacaoRps, DataEmissaoRps, DataEmissao or CodigoVerificacao
        /// makes the indexer return null and throws NullReferenceException.
        /// </summary>
        private string MontaCompNfse(string respPrefeitura)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            // Takes the first element named Numero in document order, in any namespace. The NFS-e
            // number must therefore come before any other Numero, such as the one inside
            // IdentificacaoRps.
            XmlNodeList nrNFSe = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList identificacaoRps = doc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList dataEmissaoRps = doc.GetElementsByTagName("DataEmissaoRps");
            // Children are read by position: Numero, Serie and Tipo must be the first three.
            // LoadXml drops insignificant whitespace by default, so these positions are elements.
            string numero = identificacaoRps[0].ChildNodes[0].InnerText;
            string serie  = identificacaoRps[0].ChildNodes[1].InnerText;
            string tipo = identificacaoRps[0].ChildNodes[2].InnerText;
            string vDataEmissaoRps = dataEmissaoRps[0].InnerText;
            // Assumes a date-only value. A text in yyyy-MM-dd form gains a midnight time. A value
            // that already has a time would end up with two.
            vDataEmissaoRps += "T00:00:00";
            string dataEmissao = "";
            XmlNodeList dataEmis = doc.GetElementsByTagName("DataEmissao", "*");
            // The NFS-e DataEmissao gets the same midnight suffix and also serves as Competencia
            // in the output.
            dataEmissao = dataEmis[0].InnerText + "T00:00:00";
            XmlNodeList codigo = doc.GetElementsByTagName("CodigoVerificacao", "*");
            XmlNodeList optanteSimplesNacional = doc.GetElementsByTagName("OptanteSimplesNacional", "*");
            // Used when the reply has no OptanteSimplesNacional. Otherwise the first value found
            // is copied.
            string opt = "2";
            if (optanteSimplesNacional != null && optanteSimplesNacional.Count > 0)
            {
                opt = optanteSimplesNacional[0].InnerText;
            }

            // Trimmed for the archive key, while the returned XML keeps the untrimmed text.
            gsNumeroNota = nrNFSe[0].InnerText.Trim();
            // RPS Status is fixed at 1 and IncentivoFiscal at 2. Values are concatenated
            // unescaped, so text containing < or & would change the XML structure.
            return "<CompNfse><Nfse><InfNfse><Numero>" + nrNFSe[0].InnerText + "</Numero><CodigoVerificacao>" + codigo[0].InnerText +"</CodigoVerificacao><DataEmissao>"+ dataEmissao +"</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numero + "</Numero><Serie>" + serie + "</Serie><Tipo>" + tipo + "</Tipo></IdentificacaoRps><DataEmissao>" + vDataEmissaoRps + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + dataEmissao + "</Competencia><OptanteSimplesNacional>"+opt+"</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }



    }
}
