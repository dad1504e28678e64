/*
 * Runs each plugin operation over HTTP against stub_governancabrasil, which is started on a free
 * loopback port for each test instance and closed in Dispose. Requests are read from XML fixtures
 * in the output directory and sent with the teste.pfx certificate. Most answers are matched as
 * text after PluginTests.Compacta. Query and cancel tests first send and consult a lot on their
 * own stub, and expected NFS-e numbers embed the current year. One test reads integrador.log to
 * inspect the XML actually sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xunit;

namespace windows_store_integradornfse.Tests
{
    // Cada operacao do plugin contra o substituto do web service, iniciado em uma porta livre
    public class ServicoTests : IDisposable
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_governancabrasil();
        private readonly X509Certificate2 certificado = new X509Certificate2(Arquivo("teste.pfx"), "1234");
        private readonly HttpListener servidor;
        private readonly string url;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own stub, and the
        /// first lot sent gets protocol 1; the 0 argument contrasts with the 600 used for the
        /// second stub below.
        /// </summary>
        public ServicoTests()
        {
            url = UrlLivre();
            servidor = stub_governancabrasil.Servidor.Inicia(url, 0);
        }

        public void Dispose()
        {
            servidor.Close();
        }

        private static string Arquivo(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read back and released for the
        /// stub's HttpListener at the service path the plugin expects.
        /// </summary>
        private static string UrlLivre()
        {
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            int numero = ((IPEndPoint)porta.LocalEndpoint).Port;
            porta.Stop();
            return "http://127.0.0.1:" + numero + "/NFSEWS/Services.svc";
        }

        /// <summary>
        /// Deserializes a fixture file into the request type; the reader is disposed before the
        /// object is returned.
        /// </summary>
        private static T Le<T>(string nome)
        {
            using (StreamReader leitor = new StreamReader(Arquivo(nome)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        /// <summary>
        /// Sends the EnviarLoteRps.xml lot and returns the raw, uncompacted reply.
        /// </summary>
        private string Envia(string url)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, certificado, ref resposta);
            return resposta;
        }

        /// <summary>
        /// Queries the lot named in ConsultarLoteRps.xml and compacts the reply so tag sequences
        /// can be matched.
        /// </summary>
        private string ConsultaLote(string url)
        {
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml"), url, certificado, ref resposta);
            return PluginTests.Compacta(resposta);
        }

        [Fact]
        public void EnviarLoteRpsAssinadoDevolveProtocolo()
        {
            string resposta = Envia(url);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);

            nfsetipos.BeltaroEnviarLoteRpsEnvio semCnpj = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            // With the CNPJ blanked, the stub must answer with messages instead of a protocol;
            // resposta is reused through ref.
            semCnpj.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = "";
            plugin.BeltaroEnviarLoteRps(semCnpj, url, certificado, ref resposta);
            Assert.Contains("<ListaMensagemRetorno>", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);

            // so a RPS 1 tem o ISS retido: so a tag Valores dela leva o ValorIssRetido
            nfsetipos.BeltaroEnviarLoteRpsEnvio issRetido = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            issRetido.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
            plugin.BeltaroEnviarLoteRps(issRetido, url, certificado, ref resposta);
            // The log is read from the output directory; LastIndexOf picks the request just sent,
            // and the cut at its closing tag keeps earlier entries out of the count.
            string log = File.ReadAllText(Arquivo("integrador.log"));
            string enviado = log.Substring(log.LastIndexOf("<EnviarLoteRpsEnvio"));
            enviado = enviado.Substring(0, enviado.IndexOf("</EnviarLoteRpsEnvio>"));
            Assert.Single(Regex.Matches(enviado, "<ValorIssRetido>"));
            Assert.Contains("<ValorIssRetido>50.00</ValorIssRetido>", enviado);

            // prestador em 4101408, servico em outro municipio e a RPS 2 com tomador sem endereco
            nfsetipos.BeltaroEnviarLoteRpsEnvio semEndereco = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            // Only the provider's city code changes, and the lot must still be accepted.
            semEndereco.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = 4101408;
            plugin.BeltaroEnviarLoteRps(semEndereco, url, certificado, ref resposta);
            Assert.Contains("<Protocolo>", resposta);
        }

        [Fact]
        public void EnviarLoteRpsSincronoDevolveNfseOuLoteNaoProcessado()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, certificado, 3, 0, ref resposta);
            resposta = PluginTests.Compacta(resposta);
            // With arguments 3 and 0 against the normal stub, the synchronous call returns the
            // processed lot (Situacao 4), holding NFS-e 1 whose Id is nfse, the current year and
            // eleven padded digits.
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse Id=\"nfse" + DateTime.Now.Year + "00000000001\"><Numero>1</Numero>", resposta);

            string urlDemorada = UrlLivre();
            // A second stub on another free port is started with 600 instead of 0. With arguments
            // 2 and 0, the plugin must then return LoteNaoProcessado, and consulting the lot on
            // that stub reports CE95.
            HttpListener demorado = stub_governancabrasil.Servidor.Inicia(urlDemorada, 600);
            try
            {
                plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), urlDemorada, certificado, 2, 0, ref resposta);
                Assert.Equal(nfsecomum.Rotinas.LoteNaoProcessado(), resposta);
                Assert.Contains("<Codigo>CE95</Codigo>", ConsultaLote(urlDemorada));
            }
            finally
            {
                // Closed in finally so that a failed assertion does not leave the extra listener
                // open.
                demorado.Close();
            }
        }

        [Fact]
        public void ConsultarLoteRpsDevolveNfseOuErrosDoLote()
        {
            Envia(url);
            string lote = ConsultaLote(url);
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse>", lote);
            // The fixture lot turns into exactly two NFS-e.
            Assert.Equal(2, Regex.Matches(lote, "<CompNfse>").Count);

            // o lote 2 repete as RPS ja convertidas em NFS-e
            Envia(url);
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            // Protocol 2 is the second Envia above, sent to this test's own stub.
            envio.ConsultarLoteRpsEnvio.Protocolo = "2";
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, url, certificado, ref resposta);
            resposta = PluginTests.Compacta(resposta);
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", resposta);
        }

        [Fact]
        public void CancelarNfse()
        {
            Envia(url);
            // As in the other query tests, the lot is sent and consulted first. The confirmation
            // echoes the long number (current year plus padding), not the shortened one.
            ConsultaLote(url);
            nfsetipos.BeltaroCancelarNfseEnvio envio = Le<nfsetipos.BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
            Assert.Contains("<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + DateTime.Now.Year + "00000000001</Numero>", resposta);

            // The same envio object is changed step by step, so each later call keeps the earlier
            // changes.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "99";
            plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo>", resposta);

            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = 3511102;
            // Nothing answers on loopback port 9, yet for this city code the expected result is
            // the OperacaoNaoImplementada text rather than a connection error.
            plugin.BeltaroCancelarNfse(envio, "http://127.0.0.1:9/sem-servico", certificado, ref resposta);
            Assert.Equal(nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse"), resposta);
        }

        [Fact]
        public void ConsultarNfsePorNumero()
        {
            Envia(url);
            ConsultaLote(url);
            nfsetipos.BeltaroConsultarNfseEnvio envio = Le<nfsetipos.BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
            Assert.Contains("<ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse Id=\"nfse" + DateTime.Now.Year + "00000000001\"><Numero>1</Numero>", PluginTests.Compacta(resposta));

            // An unknown number in the range gives E999; the next step keeps this 99 and also
            // blanks the CNPJ, which gives E46.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "99";
            plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
            Assert.Contains("<Codigo>E999</Codigo>", resposta);

            envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item = "";
            plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E46</Codigo>", PluginTests.Compacta(resposta));
        }

        [Fact]
        public void ConsultarNfsePorRps()
        {
            Envia(url);
            ConsultaLote(url);
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
            resposta = PluginTests.Compacta(resposta);
            // ValorServicos 1000,00 mais OutrasDespesas 10,00 do complemento, menos o PIS de 6,50
            Assert.Contains("<ValorLiquidoNfse>1003.50</ValorLiquidoNfse>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);

            // RPS number 99 was never sent to the stub, so the reply carries E4.
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "99";
            plugin.BeltaroConsultarNfseRps(envio, url, certificado, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo>", PluginTests.Compacta(resposta));
        }
    }
}
