/*
 * Exercises the intersol plug-in through IPluginSolucao the way a host calls it. Each test gets a
 * fresh instance whose constructor starts a servidor_nfse server on a free loopback port, creates
 * a temporary working folder with a lotes subfolder, makes it current and writes configurador.xml.
 * Requests are deserialized from XML files beside the test assembly and sent through helpers that
 * return the plug-in's ref response. Results are checked by element local name, and some tests
 * also read nfse.log, lotes and xmlprefeitura in the working folder. Dispose restores the previous
 * folder and deletes the temporary one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;

// A pasta de trabalho é do processo inteiro: os testes não rodam em paralelo
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Cada teste chama o plug-in como o anfitrião, contra um stand-in próprio, numa pasta de trabalho própria
    public class PluginTestes : IDisposable
    {
        const string Cnpj = "11222333000181";
        /// <summary>
        /// xUnit builds a new class instance for every test, so this plug-in, the port, the server
        /// and the folder are never shared between tests.
        /// </summary>
        readonly IPluginSolucao plugin = new plugins.plugin_intersol();
        /// <summary>
        /// The request XML files are read from here rather than from the current folder, which the
        /// constructor moves to the temporary folder.
        /// </summary>
        readonly string dados = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Captured before the constructor changes the current folder, so Dispose can return to it.
        /// </summary>
        readonly string pastaOriginal = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test gets its own folder
        /// name.
        /// </summary>
        readonly string pasta = Path.Combine(Path.GetTempPath(), "plugin_intersol_" + Guid.NewGuid().ToString("N"));
        readonly string url;

        public PluginTestes()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // server can bind it.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // The base address ends with a slash, and the instance is not kept in a field.
            new servidor_nfse.ServidorNfse("http://127.0.0.1:" + porta + "/");
            // Same path as the homologation URL checked in Versao_e_URLs, but on the local port.
            url = "http://127.0.0.1:" + porta + "/wsmod/Nfes?wsdl";
            // Creates the working folder and lotes together, and lotes must exist for a rejected
            // batch to be stored under a local protocol.
            Directory.CreateDirectory(Path.Combine(pasta, "lotes"));
            Directory.SetCurrentDirectory(pasta);
            // The default chave is the value the conversion test later expects as
            // InscricaoMunicipal.
            Configura("chave=\"998877\"");
        }

        public void Dispose()
        {
            // Leaves the temporary folder first, so the recursive delete does not remove the
            // process's current directory.
            Directory.SetCurrentDirectory(pastaOriginal);
            Directory.Delete(pasta, true);
        }

        void Configura(string atributos)
        {
            // Relative path, so the file lands in the current working folder and is fully replaced
            // on each call, with the attributes inserted raw into prestador.
            File.WriteAllText("configurador.xml", "<configurador><prestador cnpj=\"" + Cnpj + "\" " + atributos + "/></configurador>");
        }

        T Le<T>(string arquivo)
        {
            using (FileStream leitura = File.OpenRead(Path.Combine(dados, arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitura);
        }

        /// <summary>
        /// With no argument it sends enviar_lote.xml unchanged, and the response is whatever the
        /// plug-in writes into the ref string.
        /// </summary>
        string Envia(BeltaroEnviarLoteRpsEnvio envio = null)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio ?? Le<BeltaroEnviarLoteRpsEnvio>("enviar_lote.xml"), url, null, ref resposta);
            return resposta;
        }

        string ConsultaLote(string arquivo)
        {
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(arquivo), url, null, ref resposta);
            return resposta;
        }

        string ConsultaRps(BeltaroConsultarNfseRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, url, null, ref resposta);
            return resposta;
        }

        static string[] Valores(string xml, string nome)
        {
            // Matches by local name over all descendants, so namespaces are ignored, values come
            // in document order, and an absent element gives an empty array.
            return XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == nome).Select(e => e.Value).ToArray();
        }

        static string Valor(string xml, string nome)
        {
            // First throws when the element is absent, which fails the test instead of returning
            // null.
            return Valores(xml, nome).First();
        }

        // O último lote que o plug-in enviou ao município, tirado do log
        static string Enviado()
        {
            // LastIndexOf picks the latest batch in the log, and the closing tag is searched from
            // there. If no batch was logged, inicio is -1 and IndexOf throws.
            string log = File.ReadAllText("nfse.log");
            int inicio = log.LastIndexOf("<EnviarLoteRpsEnvio");
            int fim = log.IndexOf("</EnviarLoteRpsEnvio>", inicio) + "</EnviarLoteRpsEnvio>".Length;
            return log.Substring(inicio, fim - inicio);
        }

        static string Numero(int sequencia)
        {
            // The year followed by the sequence padded to 8 digits. For example, Numero(1) is the
            // four-digit year plus 00000001, which is 12 characters.
            return DateTime.Now.Year + sequencia.ToString("D8");
        }

        [Fact]
        public void Versao_e_URLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("6", versao);
            Assert.Equal("http://speedgov.com.br/wsSIGLA_MUNICIPIO/Nfes?wsdl", producao);
            Assert.Equal("http://speedgov.com.br/wsmod/Nfes?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_aceito_da_protocolo_sem_ponto()
        {
            string resposta = Envia();
            // An accepted batch gets a plain numeric protocol, unlike the "A.1" local protocol
            // given to a rejected one.
            Assert.Equal("1", Valor(resposta, "Protocolo"));
            Assert.Equal("15", Valor(resposta, "NumeroLote"));
        }

        [Fact]
        public void ConsultarLoteRps_por_protocolo_da_situacao_4_e_grava_o_xml_da_prefeitura()
        {
            // The batch must be sent first so the server has something to report for the protocol.
            Envia();
            string resposta = ConsultaLote("consultar_lote.xml");
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.Equal(Numero(1), Valor(resposta, "Numero"));
            // The plug-in stores the city hall XML under xmlprefeitura as CNPJ_number.xml in the
            // working folder.
            string gravado = File.ReadAllText(Path.Combine("xmlprefeitura", Cnpj + "_" + Numero(1) + ".xml"));
            Assert.Equal("Suporte técnico em informática", Valor(gravado, "Discriminacao"));
        }

        [Fact]
        public void ConsultarNfseRps_e_ConsultarNfse_acham_a_nfse()
        {
            Envia();
            // The RPS query is expected to find NFS-e Numero(2), and the NFS-e query Numero(1).
            Assert.Equal(Numero(2), Valor(ConsultaRps(Le<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml")), "Numero"));
            string resposta = "";
            plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consultar_nfse.xml"), url, null, ref resposta);
            Assert.Equal(Numero(1), Valor(resposta, "Numero"));
        }

        [Fact]
        public void Lote_reenviado_rejeitado_e_lido_de_lotes_pelo_protocolo_local()
        {
            Envia();
            // The same batch sent twice is rejected, and the plug-in answers with the local
            // protocol A.1 and stores the rejection as lotes/CNPJ.A.1.
            Assert.Equal("A.1", Valor(Envia(), "Protocolo"));
            Assert.True(File.Exists(Path.Combine("lotes", Cnpj + ".A.1")));
            // Querying that local protocol reads the stored rejection, giving Situacao 3, code
            // E10, and a message that names A.1.
            string resposta = ConsultaLote("consultar_lote_local.xml");
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Equal("E10", Valor(resposta, "Codigo"));
            Assert.Contains("A.1", Valor(resposta, "Mensagem"));

            // Sem a pasta lotes/ a rejeição não é gravada: a resposta é um erro, não o protocolo local
            Directory.Delete("lotes", true);
            resposta = Envia();
            Assert.Empty(Valores(resposta, "Protocolo"));
            Assert.Equal("9999", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void Sincrono_e_cancelamento_nao_oferecidos()
        {
            string sincrono = "", cancelar = "";
            // The numeric arguments 1 and 0 are only passed through, since both operations answer
            // with their own response root and a message saying they are not offered.
            plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("enviar_lote.xml"), url, null, 1, 0, ref sincrono);
            plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar_nfse.xml"), url, null, ref cancelar);
            Assert.Equal("EnviarLoteRpsSincronoResposta", XDocument.Parse(sincrono).Root.Name.LocalName);
            Assert.Contains("EnviarLoteRpsSincrono não", Valor(sincrono, "Mensagem"));
            Assert.Equal("CancelarNfseResposta", XDocument.Parse(cancelar).Root.Name.LocalName);
            Assert.Contains("CancelarNfse não", Valor(cancelar, "Mensagem"));
        }

        [Fact]
        public void Conversao_do_lote_como_o_municipio_recebe()
        {
            // RPS 1: exigibilidade 1 no município do prestador; RPS 2: exigibilidade 4 em outro município
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar_lote.xml");
            nfsetipos.tcDadosServico servico2 = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico;
            servico2.ExigibilidadeISS = 4;
            // A municipality code different from the provider's.
            servico2.CodigoMunicipio = 3550308;
            // O tomador do RPS 1, com endereço no município do serviço, vai sem identificação
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = null;
            // Without extra configuration, InscricaoMunicipal comes from chave,
            // RegimeEspecialTributacao is omitted, and exigibility 1 and 4 map to natureza 1 and
            // 2. RPS 2 has 500.00 with nothing deducted and a discount of 0.
            Envia(envio);
            string enviado = Enviado();
            Assert.Empty(Valores(enviado, "Cpf"));
            Assert.Equal(new[] { "1", "2" }, Valores(enviado, "NaturezaOperacao"));
            Assert.Equal("998877", Valor(enviado, "InscricaoMunicipal"));
            Assert.Empty(Valores(enviado, "RegimeEspecialTributacao"));
            // 1000 - 50 de dedução - 20 de desconto incondicionado; líquido 1000 - 30 de ISS retido - 20
            Assert.Equal(new[] { "930.00", "500.00" }, Valores(enviado, "BaseCalculo"));
            Assert.Equal(new[] { "950.00", "500.00" }, Valores(enviado, "ValorLiquidoNfse"));
            Assert.Equal(new[] { "30.00" }, Valores(enviado, "ValorIssRetido"));
            Assert.Equal(new[] { "20.00", "0" }, Valores(enviado, "DescontoIncondicionado"));

            // Fora de "h" vale a inscrição do lote; "nao" tira o desconto incondicionado; o regime configurado vale
            Configura("chave=\"998877\" RegimeEspecialTributacao=\"6\" GerarTagDescontoIncondicionado=\"nao\"");
            envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar_lote.xml");
            // Setting Ambiente to "p" makes the lote's inscrição 12345 apply, and exigibility 7
            // maps to natureza 6.
            envio.Ambiente = "p";
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 7;
            Envia(envio);
            enviado = Enviado();
            Assert.Equal(new[] { "1", "6" }, Valores(enviado, "NaturezaOperacao"));
            Assert.Equal("12345", Valor(enviado, "InscricaoMunicipal"));
            Assert.Equal(new[] { "6", "6" }, Valores(enviado, "RegimeEspecialTributacao"));
            // Without the discount, base 1000 - 50 = 950 and net 1000 - 30 = 970.
            Assert.Equal(new[] { "950.00", "500.00" }, Valores(enviado, "BaseCalculo"));
            Assert.Equal(new[] { "970.00", "500.00" }, Valores(enviado, "ValorLiquidoNfse"));
            Assert.Empty(Valores(enviado, "DescontoIncondicionado"));
        }

        [Fact]
        public void Numero_da_nfse_sem_o_ano_e_conversao_do_cancelamento()
        {
            plugins.plugin_intersol conversor = new plugins.plugin_intersol();
            // The 4-digit year prefix is dropped only from the 12-character form ("202600000032"
            // gives "32"), shorter numbers pass unchanged, and an empty string gives "0".
            Assert.Equal("32", conversor.retornaNumeroNfse("202600000032"));
            Assert.Equal("3200", conversor.retornaNumeroNfse("3200"));
            Assert.Equal("0", conversor.retornaNumeroNfse(""));

            // Converts the cancellation request directly, without any server call, and checks each
            // mapped field.
            nfse_intersol_cancelar_v1.tcInfPedidoCancelamento pedido = conversor.ConverteCancelarNfseEnvio(
                Le<BeltaroCancelarNfseEnvio>("cancelar_nfse.xml").CancelarNfseEnvio).Pedido.InfPedidoCancelamento;
            Assert.Equal("C1", pedido.Id);
            Assert.Equal("1", pedido.IdentificacaoNfse.Numero);
            Assert.Equal(Cnpj, pedido.IdentificacaoNfse.Cnpj);
            Assert.Equal("12345", pedido.IdentificacaoNfse.InscricaoMunicipal);
            Assert.Equal(4205407, pedido.IdentificacaoNfse.CodigoMunicipio);
            Assert.Equal("1", pedido.CodigoCancelamento);
        }

        [Fact]
        public void RPS_desconhecido_da_lista_de_mensagens()
        {
            // No batch was sent, so the server knows no RPS and the answer is an E4 message list
            // without CompNfse.
            string resposta = ConsultaRps(Le<BeltaroConsultarNfseRpsEnvio>("consultar_rps.xml"));
            Assert.Equal("ConsultarNfseRpsResposta", XDocument.Parse(resposta).Root.Name.LocalName);
            Assert.Equal("E4", Valor(resposta, "Codigo"));
            Assert.Empty(Valores(resposta, "CompNfse"));
        }

        [Fact]
        public void Protocolo_local_que_sai_de_lotes_da_codigo_99()
        {
            // If the plug-in read this file it would report Situacao 4. A protocol whose path
            // leaves lotes must instead give Situacao 3 with code 99.
            File.WriteAllText("fora", "<ConsultarLoteRpsResposta><Situacao>4</Situacao></ConsultarLoteRpsResposta>");
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consultar_lote_local.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = "/../../fora";
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Equal("99", Valor(resposta, "Codigo"));
        }
    }
}
