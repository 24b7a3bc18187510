/*
 * Declares XmlSerializer mappings for the municipality's v1 requests, one C# namespace per
 * operation: sending an RPS batch, querying a batch by protocol, querying an NFS-e by RPS,
 * querying by NFS-e number and cancelling. Each operation's root class holds tc* classes whose
 * XmlType places their child elements in the tipos_v1.xsd namespace. A request is built by filling
 * the object graph under the root and serializing it from there. The same tc* names repeat across
 * namespaces with different members, each copy shaped to its own request. The last namespace,
 * nfse_intersol, has no XmlType namespaces and describes an issued NFS-e (tcInfNfse) for reading.
 */
using System;
using System.Xml.Serialization;

// Classes da prefeitura (esquemas v1), somente os membros usados pelo plug-in.
// Cada raiz fica no namespace do seu esquema e os tipos tc* no namespace de tipos_v1.xsd.

// Recepcionar Lote RPS
namespace nfse_intersol_envio_v1
{
    /// <summary>
    /// The member names must equal the element names Cnpj and Cpf, because XmlChoiceIdentifier ties
    /// each enum value to one of Item's two XmlElement names.
    /// </summary>
    public enum ItemChoiceType { Cnpj, Cpf }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Item holds the number, and ItemElementName says which element carries it. When writing,
        /// ItemElementName = Cpf gives &lt;Cpf&gt;value&lt;/Cpf&gt;. When reading, the element
        /// found sets it. Left at its default value, it writes Cnpj.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// XmlIgnore keeps the selector itself out of the XML; it only steers Item.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Each XmlIgnore bool named XxxSpecified controls its partner. False omits the element,
        /// and reading sets it true only when the element was present. CodigoMunicipio = 0 with
        /// CodigoMunicipioSpecified false writes nothing.
        /// </summary>
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// As an int, Cep loses leading zeros when written (01000000 goes out as 1000000). It is
        /// omitted unless CepSpecified is true.
        /// </summary>
        public int Cep;
        [XmlIgnore] public bool CepSpecified;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        /// <summary>
        /// sbyte maps to xs:byte and has no Specified partner, so Tipo is always written, 0
        /// included.
        /// </summary>
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// With no members, a non-null instance writes an empty IntermediarioServico element, while
    /// null omits it.
    /// </summary>
    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos has no Specified flag and is always written, even when 0. Every other
        /// amount below is written only when its own flag is true.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        /// <summary>
        /// In this schema IssRetido sits inside tcValores and is always written.
        /// </summary>
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore] public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore] public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// This CodigoMunicipio has no Specified flag, so it is always written, as 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcInfRps
    {
        /// <summary>
        /// A null Id writes no attribute at all.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DateTime is written as xs:dateTime. The suffix follows the value's Kind: an offset for
        /// Local, Z for Utc, none for Unspecified.
        /// </summary>
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// RpsSubstituido and the other reference members are left out of the XML when null.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is a separate int and is not computed from ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem gives a ListaRps wrapper with one Rps child per entry. A null array omits
        /// the wrapper, and an empty array writes it with no children.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
    }

    /// <summary>
    /// XmlRoot names no element, so the class name becomes the root element name, placed in this
    /// request's own schema namespace.
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "http://ws.speedgov.com.br/enviar_lote_rps_envio_v1.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }
}

// Consultar Lote RPS
namespace nfse_intersol_consultarloterps_v1
{
    /// <summary>
    /// Each request namespace declares its own tcIdentificacaoPrestador with these two string
    /// fields. They are distinct CLR types that produce the same elements.
    /// </summary>
    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "http://ws.speedgov.com.br/consultar_lote_rps_envio_v1.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// Protocolo is a plain string child of the root, sent exactly as given.
        /// </summary>
        public string Protocolo;
    }
}

// Consultar Nfse por RPS
namespace nfse_intersol_nfserps_v1
{
    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "http://ws.speedgov.com.br/consultar_nfse_rps_envio_v1.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }
}

// Consultar Nfse
namespace nfse_intersol_nfs_v1
{
    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "http://ws.speedgov.com.br/consultar_nfse_envio_v1.xsd")]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// NumeroNfse is a string, so the number goes out exactly as the caller formats it.
        /// </summary>
        public string NumeroNfse;
    }
}

// Cancelar Nfse
namespace nfse_intersol_cancelar_v1
{
    /// <summary>
    /// The cancel request identifies the issuer by a plain Cnpj string rather than a tcCpfCnpj
    /// choice. CodigoMunicipio is always written.
    /// </summary>
    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is a string in this schema.
        /// </summary>
        public string CodigoCancelamento;
    }

    [XmlType(Namespace = "http://ws.speedgov.com.br/tipos_v1.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "http://ws.speedgov.com.br/cancelar_nfse_envio_v1.xsd")]
    public class CancelarNfseEnvio
    {
        /// <summary>
        /// The child element is named Pedido, after the field.
        /// </summary>
        public tcPedidoCancelamento Pedido;
    }
}

// Tipos em comum (tipos_v1.xsd), lidos por ConverteNfse
namespace nfse_intersol
{
    /// <summary>
    /// A separate enum from the one in nfse_intersol_envio_v1; enums in different C# namespaces are
    /// distinct types, so this one pairs only with nfse_intersol.tcCpfCnpj.
    /// </summary>
    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Unlike the request copy, Cep has no Specified flag here. It is always written (0 when
        /// unset), and reading leaves it 0 when the element is absent.
        /// </summary>
        public int Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    /// <summary>
    /// Only these amounts are mapped. By default, XmlSerializer skips elements it has no member for
    /// when reading.
    /// </summary>
    public class tcValores
    {
        public decimal ValorServicos;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public sbyte IssRetido;
    }

    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcInfNfse
    {
        /// <summary>
        /// XmlAttribute without a name takes the field name, so this matches only an attribute
        /// spelled exactly id; XML names are case-sensitive.
        /// </summary>
        [XmlAttribute]
        public string id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        /// <summary>
        /// A non-nullable DateTime keeps DateTime.MinValue when its element is missing from the
        /// document being read.
        /// </summary>
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }
}
