/*
 * Maps the host's ABRASF request and NFS-e classes for XmlSerializer without XmlType namespaces,
 * so element namespaces depend on how the serializer is created. A batch nests EnviarLoteRpsEnvio,
 * LoteRps and a ListaRps of tcDeclaracaoPrestacaoServico. Each of those wraps an
 * InfDeclaracaoPrestacaoServico holding the RPS identity, service, parties and tax regime flags.
 * The query and cancel requests reuse tcIdentificacaoPrestador and tcCpfCnpj. tcInfNfse pairs an
 * issued NFS-e's number, code and totals with the declaration it came from. Several fields sit
 * elsewhere than in the nfse_intersol_envio_v1 classes, so the two shapes don't line up member for
 * member.
 */
using System;
using System.Xml.Serialization;

// Tipos ABRASF do programa anfitrião, lidos e gravados pelo plug-in (somente os membros usados)
namespace nfsetipos
{
    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName picks which of Cnpj or Cpf carries Item, defaulting to Cnpj.
        /// </summary>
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
        public string CodigoPais;
        /// <summary>
        /// CodigoPais is a string, yet it has a Specified flag. XmlSerializer honours the flag for
        /// any type, so a non-null CodigoPais is still omitted while CodigoPaisSpecified is false.
        /// </summary>
        [XmlIgnore] public bool CodigoPaisSpecified;
        /// <summary>
        /// As a string, Cep keeps leading zeros, unlike the int Cep of the v1 request classes.
        /// </summary>
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcIdentificacaoPrestador
    {
        /// <summary>
        /// Here the provider is identified through a CPF/CNPJ choice, whereas the v1
        /// tcIdentificacaoPrestador has a plain Cnpj string.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoIntermediario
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

    public class tcDadosIntermediario
    {
        public tcIdentificacaoIntermediario IdentificacaoIntermediario;
        public string RazaoSocial;
    }

    public class tcDadosPrestador
    {
        /// <summary>
        /// Only the address is mapped; other provider data in a document being read is skipped.
        /// </summary>
        public tcEndereco Endereco;
    }

    /// <summary>
    /// Empty: a non-null instance writes an empty ConstrucaoCivil element, and null omits it.
    /// </summary>
    public class tcDadosConstrucaoCivil
    {
    }

    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is always written, and each other amount needs its Specified flag.
        /// IssRetido is not in this class but in tcDadosServico, unlike the v1 tcValores.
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
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido and ExigibilidadeISS have no flag and are always written. ResponsavelRetencao
        /// and MunicipioIncidencia are written only when flagged.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore] public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore] public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissao has no Specified flag, so an unset value is still written, as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        /// <summary>
        /// RegimeEspecialTributacao lives in the declaration here rather than in the RPS info, and
        /// it is written only when RegimeEspecialTributacaoSpecified is true.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        /// <summary>
        /// This member is named IncentivoFiscal, while the v1 tcInfRps has IncentivadorCultural.
        /// </summary>
        public sbyte IncentivoFiscal;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        /// <summary>
        /// Writes ListaRps with one Rps child per declaration. A null array omits the wrapper.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    /// <summary>
    /// Only the first number of the range is mapped, so a serialized Faixa carries just
    /// NumeroNfseInicial.
    /// </summary>
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// An sbyte here (range -128 to 127), but a string in the v1 cancel request. A code of 2 is
        /// written as 2 in both.
        /// </summary>
        public sbyte CodigoCancelamento;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        /// <summary>
        /// ValorLiquidoNfse is always written; the other totals only when flagged.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    public class tcInfNfse
    {
        /// <summary>
        /// The attribute here is spelled Id, while nfse_intersol.tcInfNfse maps id.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore] public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// The NFS-e element nests the full declaration, with the same tcDeclaracaoPrestacaoServico
        /// type the batch uses.
        /// </summary>
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }
}
