using System.IO;
using System.Xml;
using nfsecomum;

// Leitura das configurações do prestador no arquivo configurador.xml da pasta de trabalho:
// <configurador><prestador cnpj="..." chave="..." RegimeEspecialTributacao="..." GerarTagDescontoIncondicionado="nao"/></configurador>
namespace Funcoes
{
    public static class FunGenericas
    {
        // Valor do atributo "nome" do prestador do CNPJ; "" quando o arquivo, o prestador ou o atributo não existe
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            if (!File.Exists("configurador.xml"))
                return "";
            XmlDocument doc = new XmlDocument();
            doc.Load("configurador.xml");
            foreach (XmlElement prestador in doc.GetElementsByTagName("prestador"))
            {
                if (prestador.GetAttribute("cnpj") == cnpj)
                    return prestador.GetAttribute(nome);
            }
            return "";
        }

        // Chave configurada para o CNPJ do lote
        public static string BuscaChaveConfigurador(BeltaroEnviarLoteRpsEnvio envio)
        {
            return BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "chave");
        }
    }
}
