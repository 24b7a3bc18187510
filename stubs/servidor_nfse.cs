// Stand-in do web service Nfes do município, que não pode ser acessado aqui: atende em memória as
// quatro chamadas SOAP 1.1 do proxy proxy_intersol.Nfes (RecepcionarLoteRps, ConsultarLoteRps,
// ConsultarNfsePorRps e ConsultarNfse) e responde no formato v1 do município. Nada é guardado
// entre execuções. Uso: mono stubs/bin/Debug/net48/servidor_nfse.exe http://127.0.0.1:8089/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace servidor_nfse
{
    public class ServidorNfse
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ws = "http://ws.speedgov.com.br/";
        static readonly XNamespace Tipos = "http://ws.speedgov.com.br/tipos_v1.xsd";
        static readonly string[] DadosRps = { "NaturezaOperacao", "OptanteSimplesNacional", "IncentivadorCultural", "Servico", "Prestador", "Tomador" };

        class Nfse { public string Cnpj, Protocolo, Serie, NumeroRps; public long Sequencia; public XElement InfNfse; }

        readonly List<Nfse> notas = new List<Nfse>();
        readonly HttpListener listener = new HttpListener();
        int protocolos;

        public static void Main(string[] args)
        {
            new ServidorNfse(args[0]);
            Console.WriteLine("Servidor NFS-e escutando em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Começa a escutar no prefixo e atende numa thread de fundo
        public ServidorNfse(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                try
                {
                    XElement operacao;
                    using (StreamReader leitor = new StreamReader(contexto.Request.InputStream))
                        operacao = XDocument.Parse(leitor.ReadToEnd()).Root.Element(Soap + "Body").Elements().First();
                    string nome = operacao.Name.LocalName;
                    XElement parametros = XElement.Parse(operacao.Element("parameters").Value);
                    XElement resposta = nome == "RecepcionarLoteRps" ? Recepciona(parametros) : Consulta(nome, parametros);
                    XElement envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                        new XElement(Soap + "Body", new XElement(Ws + (nome + "Response"), new XElement("return", resposta.ToString(SaveOptions.DisableFormatting)))));
                    Escreve(contexto, 200, envelope.ToString(SaveOptions.DisableFormatting));
                }
                catch (Exception erro)
                {
                    Escreve(contexto, 500, erro.Message);
                }
            }
        }

        static void Escreve(HttpListenerContext contexto, int status, string texto)
        {
            byte[] corpo = Encoding.UTF8.GetBytes(texto);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
            contexto.Response.Close();
        }

        // Um lote com RPS já recebido é rejeitado; senão ganha protocolo e uma NFS-e por RPS
        XElement Recepciona(XElement envio)
        {
            string cnpj = Valor(envio, "Cnpj");
            List<XElement> rpss = envio.Descendants().Where(e => e.Name.LocalName == "InfRps").ToList();
            foreach (XElement rps in rpss)
            {
                string serie = Valor(rps, "Serie"), numero = Valor(rps, "Numero");
                if (notas.Any(n => n.Cnpj == cnpj && n.Serie == serie && n.NumeroRps == numero))
                    return Erro("EnviarLoteRpsResposta", "E10", "RPS " + serie + "." + numero + " já informado.", "Envie o RPS com outro número.");
            }
            string protocolo = (++protocolos).ToString();
            foreach (XElement rps in rpss)
            {
                Nfse nota = new Nfse { Cnpj = cnpj, Protocolo = protocolo, Serie = Valor(rps, "Serie"), NumeroRps = Valor(rps, "Numero"), Sequencia = notas.Count + 1 };
                string numero = DateTime.Now.Year + nota.Sequencia.ToString("D8");
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(cnpj + "." + nota.Serie + "." + nota.NumeroRps));
                nota.InfNfse = new XElement(Tipos + "InfNfse",
                    new XElement(Tipos + "Numero", numero),
                    new XElement(Tipos + "CodigoVerificacao", BitConverter.ToString(hash, 0, 4).Replace("-", "")),
                    new XElement(Tipos + "DataEmissao", DateTime.Now.ToString("yyyy-MM-dd")),
                    Copia(rps.Elements().First(e => e.Name.LocalName == "IdentificacaoRps")),
                    new XElement(Tipos + "DataEmissaoRps", Valor(rps, "DataEmissao").Substring(0, 10)),
                    rps.Elements().Where(e => DadosRps.Contains(e.Name.LocalName)).Select(Copia));
                notas.Add(nota);
            }
            return new XElement(Raiz("EnviarLoteRpsResposta"),
                new XElement(Tipos + "NumeroLote", Valor(envio, "NumeroLote")),
                new XElement(Tipos + "DataRecebimento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                new XElement(Tipos + "Protocolo", protocolo));
        }

        // As consultas por protocolo, por RPS e por número da NFS-e (sem o ano), sempre do mesmo CNPJ
        XElement Consulta(string nome, XElement pedido)
        {
            string cnpj = Valor(pedido, "Cnpj"), resposta, procurado;
            Func<Nfse, bool> filtro;
            if (nome == "ConsultarLoteRps")
            {
                string protocolo = Valor(pedido, "Protocolo");
                resposta = "ConsultarLoteRpsResposta";
                procurado = "Protocolo " + protocolo;
                filtro = n => n.Protocolo == protocolo;
            }
            else if (nome == "ConsultarNfsePorRps")
            {
                string serie = Valor(pedido, "Serie"), numero = Valor(pedido, "Numero");
                resposta = "ConsultarNfseRpsResposta";
                procurado = "RPS " + serie + "." + numero;
                filtro = n => n.Serie == serie && n.NumeroRps == numero;
            }
            else if (nome == "ConsultarNfse")
            {
                long sequencia = long.Parse(Valor(pedido, "NumeroNfse"));
                resposta = "ConsultarNfseResposta";
                procurado = "NFS-e " + Valor(pedido, "NumeroNfse");
                filtro = n => n.Sequencia == sequencia;
            }
            else
                throw new InvalidOperationException("Operação desconhecida: " + nome);
            List<Nfse> achadas = notas.Where(n => n.Cnpj == cnpj).Where(filtro).ToList();
            if (achadas.Count == 0)
                return Erro(resposta, "E4", procurado + " não encontrado para o CNPJ " + cnpj + ".", "Confira os dados da consulta.");
            return new XElement(Raiz(resposta), new XElement(Tipos + "ListaNfse",
                achadas.Select(n => new XElement(Tipos + "CompNfse", new XElement(Tipos + "Nfse", n.InfNfse)))));
        }

        static XElement Erro(string resposta, string codigo, string mensagem, string correcao)
        {
            return new XElement(Raiz(resposta), new XElement(Tipos + "ListaMensagemRetorno", new XElement(Tipos + "MensagemRetorno",
                new XElement(Tipos + "Codigo", codigo), new XElement(Tipos + "Mensagem", mensagem), new XElement(Tipos + "Correcao", correcao))));
        }

        // EnviarLoteRpsResposta fica em http://ws.speedgov.com.br/enviar_lote_rps_resposta_v1.xsd
        static XName Raiz(string resposta)
        {
            return XName.Get(resposta, Ws + Regex.Replace(resposta, "(?<!^)([A-Z])", "_$1").ToLower() + "_v1.xsd");
        }

        static string Valor(XElement pai, string nome)
        {
            return pai.Descendants().First(e => e.Name.LocalName == nome).Value;
        }

        // Copia o elemento recebido para o namespace de tipos, sem prefixos
        static XElement Copia(XElement e)
        {
            return new XElement(Tipos + e.Name.LocalName, e.HasElements ? (object)e.Elements().Select(Copia) : e.Value);
        }
    }
}
