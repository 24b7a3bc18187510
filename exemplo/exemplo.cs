// Faz a parte do programa anfitrião: cria o plug-in como nfsecomum.IPluginSolucao e o chama.
// Roda com exemplo/ como pasta de trabalho:
//   mono bin/Debug/net48/exemplo.exe versao | urls
//   mono bin/Debug/net48/exemplo.exe <operacao> <arquivo.xml> <url>
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_intersol();
            // The plug-in gives results only through this ref string, so it starts empty and is
            // printed after the call.
            string resposta = "";
            // With no arguments, args[0] throws IndexOutOfRangeException. versao and urls need
            // only this one argument and return before lotes/ is created.
            if (args[0] == "versao")
            {
                plugin.Versao(ref resposta);
                Console.WriteLine(resposta);
                return 0;
            }
            if (args[0] == "urls")
            {
                string producao = "", homologacao = "";
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine("producao: " + producao + "\nhomologacao: " + homologacao);
                return 0;
            }
            // O plug-in grava em lotes/ o lote rejeitado
            Directory.CreateDirectory("lotes");
            // The URL is read before the operation name is checked. Every other operation, even an
            // unknown one, therefore needs three arguments or fails here.
            string url = args[2];
            switch (args[0])
            {
                case "EnviarLoteRps":
                    // Every call passes null as the certificate.
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // The synchronous call also gets 1 for tentativas and 0 for intervalo.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                default:
                    // An unknown name exits with 1 without printing resposta.
                    Console.Error.WriteLine("Operação desconhecida: " + args[0]);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T. The Beltaro classes carry no XmlRoot, so the root
        /// element must be the class name in no namespace; otherwise Deserialize throws
        /// InvalidOperationException.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (FileStream leitura = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitura);
        }
    }
}
