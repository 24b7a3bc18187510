/*
 * Defines the host-side contract and helpers the plug-in works against. IPluginSolucao is the
 * interface it implements, and the Beltaro*Envio wrappers carry nfsetipos requests into it. Static
 * helpers log, build a ready-made error reply and save the municipality's replies. Every operation
 * hands its result back by assigning a ref string. All file paths are relative to the working
 * folder.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

// Parte comum do programa anfitrião: a interface que ele carrega e as rotinas que o plug-in chama
namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        /// <summary>
        /// Takes the same request as BeltaroEnviarLoteRps, plus two integers, tentativas and
        /// intervalo, passed through to the implementation.
        /// </summary>
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public class ComplementoRps
    {
        public nfsetipos.tcIdentificacaoRps IdentificacaoRps;
    }

    public class ComplementoLote
    {
        public nfsetipos.tcDadosPrestador DadosPrestador;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// Sits beside the ABRASF batch. Each entry carries its own IdentificacaoRps, which is the
        /// only link shown to an RPS in the batch.
        /// </summary>
        public ComplementoRps[] ComplementoRps;
        public ComplementoLote ComplementoLote;
        // "h" para homologação
        public string Ambiente;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
    }

    public static class Log
    {
        // Acrescenta uma linha com data e hora ao arquivo de log da pasta de trabalho
        public static void WriteLine(string texto)
        {
            // Each call opens nfse.log, creating it if absent, appends one line and closes it. The
            // stamp uses local time in the form yyyy-MM-dd HH:mm:ss followed by a space.
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        // Resposta ABRASF para uma operação que o município não oferece
        public static string OperacaoNaoImplementada(string operacao)
        {
            // operacao goes unescaped into both the root element name and the message, so it must
            // be a valid XML name. For example, ConsultarNfse gives a ConsultarNfseResposta root
            // carrying code 999.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno><MensagemRetorno><Codigo>999</Codigo>" +
                "<Mensagem>Operação " + operacao + " não disponibilizada por este município.</Mensagem>" +
                "<Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class GravaXmlPrefeitura
    {
        // Grava a resposta da prefeitura em xmlprefeitura/CNPJ_Numero.xml
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml)
        {
            // CreateDirectory does nothing when the folder already exists. WriteAllText then
            // replaces any earlier reply, so cnpj A with numero 7 always lands in
            // xmlprefeitura/A_7.xml.
            Directory.CreateDirectory("xmlprefeitura");
            File.WriteAllText(Path.Combine("xmlprefeitura", cnpj + "_" + numero + ".xml"), xml);
        }
    }
}
