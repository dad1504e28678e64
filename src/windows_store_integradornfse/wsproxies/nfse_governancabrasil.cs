/*
 * XmlSerializer mappings for the request and response documents of the SOAP service. Classes with
 * XmlRoot are document roots: the ...Envio requests are serialized, and the ...Resposta replies
 * and ListaMensagemRetorno are deserialized. The remaining classes are nested element types. Each
 * public field becomes a child element named after the field and written in declaration order, so
 * reordering fields reorders the XML.
 */
using System;
using System.Xml.Serialization;

// Tipos do web service Governança Brasil (ABRASF 1.0), somente os membros que o plugin usa.
// Os elementos filhos herdam o namespace do elemento raiz.
namespace nfse_governancabrasil
{
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Value-type fields without a Specified partner are always written, so an unset
        /// QuantidadeRps still produces &lt;QuantidadeRps&gt;0&lt;/QuantidadeRps&gt;.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem adds a wrapper: two entries give
        /// &lt;ListaRps&gt;&lt;Rps&gt;…&lt;/Rps&gt;&lt;Rps&gt;…&lt;/Rps&gt;&lt;/ListaRps&gt;.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcRps[] ListaRps;
        /// <summary>
        /// XmlAttribute makes id an attribute of LoteRps rather than a child element. Its value is
        /// what a "#"+id signature reference resolves to, as AssinadorXml builds by default.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    public class tcRps
    {
        public tcInfRps InfRps;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// XmlSerializer writes RegimeEspecialTributacao only when this flag is true, and sets the
        /// flag to true when reading finds the element. Every XxxSpecified field below follows the
        /// same rule for its partner.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// Reference-type fields left null, such as RpsSubstituido or IntermediarioServico, are
        /// omitted from the output.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        [XmlAttribute]
        public string id;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValores
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// The choice identifier decides the tag: ItemElementName = Cpf writes Item as
        /// &lt;Cpf&gt;…&lt;/Cpf&gt;, and Cnpj writes it as &lt;Cnpj&gt;…&lt;/Cnpj&gt;. When
        /// reading, the tag found sets ItemElementName. Both options are strings, so without the
        /// identifier the serializer could not tell them apart.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// The enum member names must match the XmlElement names they select. IncludeInSchema = false
    /// keeps the enum out of generated schemas.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
        [XmlIgnore]
        public bool CepSpecified;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    /// <summary>
    /// Has the same fields as ConsultarLoteRpsEnvio; only the root element name, taken from the
    /// class name, differs.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string NumeroNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
        [XmlAttribute]
        public string id;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Has no Specified flag, so it is always written, as 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    /// <summary>
    /// As an XmlRoot type it can be read as a standalone document. When it is nested in a response,
    /// its element name comes from the referencing XmlElement.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays, where entry i of the second names the
        /// element stored in Items[i]. DataRecebimento holds a DateTime and ListaMensagemRetorno
        /// holds its class, while NumeroLote and Protocolo both hold strings, and only the
        /// identifier separates those two. A reply containing Protocolo and then DataRecebimento
        /// reads as Items = {string, DateTime}.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string), DataType = "nonNegativeInteger")]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// There is no choice identifier because the two options have distinct types. The
        /// serializer picks the tag from Item's runtime type, and reading sets Item to one type or
        /// the other, so code that reads it must test the type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// XmlElement on an array writes repeated CompNfse elements directly inside ListaNfse with
        /// no extra wrapper, unlike XmlArrayItem on ListaRps.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// A DateTime element that is missing when reading leaves this field at DateTime.MinValue,
        /// since it cannot be null.
        /// </summary>
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public string NfseSubstituida;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        [XmlAttribute]
        public string id;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarNfseRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Here a single CompNfse sits directly under the root rather than inside a ListaNfse.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item holds a tcCancelamentoNfse for a Cancelamento element or a ListaMensagemRetorno for
        /// a message list, told apart by runtime type.
        /// </summary>
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        // o servico devolve a data do cancelamento na tag DataHora, que o plugin le pelo nome
        [XmlElement("DataHora")]
        public DateTime DataHoraCancelamento;
    }
}
