/*
 * Checks the governancabrasil plugin's local behaviour without a web service: the version and URLs
 * it reports, how it shortens NFS-e numbers, how it converts a cancellation reply, and how it
 * signs XML. The conversion tests deserialize a raw reply, pass it through
 * ConverteCancelarNfseResposta, serialize the result, and compare the text after Compacta strips
 * whitespace between tags. The signing test loads teste.pfx from the output directory and verifies
 * the result with SignedXml.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace windows_store_integradornfse.Tests
{
    // O que o plugin faz sem chamar o web service
    public class PluginTests
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_governancabrasil();

        [Fact]
        public void VersaoEUrls()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // Only the path suffixes are checked, so the host can differ; production and
            // homologation differ by the NFSEWS versus NFSEWSTESTE segment.
            Assert.Equal("13", versao);
            Assert.EndsWith("/NFSEWS/Services.svc", producao);
            Assert.EndsWith("/NFSEWSTESTE/Services.svc", homologacao);
        }

        [Fact]
        public void ConverteNumeroNfseTiraOAnoDoNumeroLongo()
        {
            // A 15-digit number loses its leading prefix and zeros, so 202600000000015 gives 15,
            // while a short padded value is only trimmed and keeps its zeros, giving 0042.
            Assert.Equal("15", plugin.converteNumeroNfse("202600000000015"));
            Assert.Equal("0042", plugin.converteNumeroNfse(" 0042 "));
        }

        /// <summary>
        /// Deserializes into the nfse_governancabrasil type, converts, and serializes the nfsetipos
        /// type back to a string so the tests can match plain text.
        /// </summary>
        private static string ConverteCancelamento(string respostaPrefeitura)
        {
            XmlSerializer leitor = new XmlSerializer(typeof(nfse_governancabrasil.CancelarNfseResposta));
            nfse_governancabrasil.CancelarNfseResposta orig = (nfse_governancabrasil.CancelarNfseResposta)leitor.Deserialize(new StringReader(respostaPrefeitura));
            nfsetipos.CancelarNfseResposta dest = new plugins.plugin_governancabrasil().ConverteCancelarNfseResposta(orig);
            StringWriter escrita = new StringWriter();
            new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta)).Serialize(escrita, dest);
            return escrita.ToString();
        }

        [Fact]
        public void ConverteCancelarNfseRespostaConfirmada()
        {
            string resposta = ConverteCancelamento("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"><Cancelamento><Confirmacao><Pedido>"
                + "<InfPedidoCancelamento id=\"c1\"><IdentificacaoNfse><Numero>202600000000007</Numero><Cnpj>11222333000181</Cnpj><InscricaoMunicipal>12345</InscricaoMunicipal>"
                + "<CodigoMunicipio>4119905</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido>"
                + "<DataHora>2026-12-10T10:20:30</DataHora></Confirmacao></Cancelamento></CancelarNfseResposta>");

            // The expected mapping adds versao 2.00, turns the lowercase id into Id, shortens
            // 202600000000007 to 7 as converteNumeroNfse does, and wraps Cnpj in CpfCnpj.
            Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>7</Numero>"
                + "<CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>4119905</CodigoMunicipio></IdentificacaoNfse>"
                + "<CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>2026-12-10T10:20:30</DataHora>", Compacta(resposta));
        }

        [Fact]
        public void ConverteCancelarNfseRespostaComMensagens()
        {
            string resposta = ConverteCancelamento("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"><ListaMensagemRetorno>"
                + "<MensagemRetorno><Codigo>E78</Codigo><Mensagem>NFS-e inexistente.</Mensagem><Correcao>Informe o número correto.</Correcao></MensagemRetorno>"
                + "</ListaMensagemRetorno></CancelarNfseResposta>");

            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo><Mensagem>NFS-e inexistente.</Mensagem><Correcao>Informe o número correto.</Correcao>", Compacta(resposta));
            // A reply that carries only messages must not yield RetCancelamento; the uncompacted
            // text is enough here because absence does not depend on whitespace.
            Assert.DoesNotContain("RetCancelamento", resposta);
        }

        [Fact]
        public void AssinaXMLAssinaOElementoPeloIdComRsaSha1()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Pedido><InfPedidoCancelamento id=\"c1\"><Numero>1</Numero></InfPedidoCancelamento></Pedido>");
            X509Certificate2 certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "1234");
            // The check below reads the signature as the root's last child, and the reference URI
            // comes from the lowercase id attribute, so c1 yields #c1.
            nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", null, null, ref xml);

            SignedXml conferencia = new SignedXml(xml);
            conferencia.LoadXml((XmlElement)xml.DocumentElement.LastChild);
            Assert.True(conferencia.CheckSignature());
            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, conferencia.SignatureMethod);
            Assert.Equal("#c1", ((Reference)conferencia.SignedInfo.References[0]).Uri);
        }

        public static string Compacta(string xml)
        {
            // Removes whitespace only between a > and the next <, so '>\n  <' becomes '><' and
            // indented serializer output matches one-line expectations; text inside elements stays
            // as it is.
            return System.Text.RegularExpressions.Regex.Replace(xml, @">\s+<", "><");
        }
    }
}
