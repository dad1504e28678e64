/*
 * Translates the integrator's own NFS-e request and response objects (the nfsetipos types) into
 * the municipal schema types (nfse_governancabrasil) and back, and calls the SOAP proxies in
 * proxy_governancabrasil. Each public Beltaro operation runs the same pipeline. A Converte method
 * builds the municipal request, XmlSerializer writes it as UTF-8, the NAMESPACE default xmlns is
 * stripped from the text, the text is optionally signed and then sent. The reply gets the
 * namespace put back when it lacks it, is deserialized, converted to nfsetipos and serialized
 * again into the ref string resposta. BeltaroEnviarLoteRpsSincrono chains a send, a status poll
 * through ConsultarSituacaoLoteRps and a final BeltaroConsultarLoteRps. The class keeps no
 * instance fields, but most calls set the process-wide ServicePointManager.Expect100Continue, and
 * RetornaValor changes the current thread's culture for the duration of a parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Net;
using nfse_governancabrasil;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml.Serialization;


namespace plugins
{
    /// <summary>
    /// Plugin entry point used through nfsecomum.IPluginSolucao. It has no fields other than
    /// constants, so calls do not depend on one another except through the ref strings passed
    /// between them. BeltaroEnviarLoteRpsSincrono, for example, reuses its resposta buffer for the
    /// send, the polls and the final query.
    /// </summary>
    public class plugin_governancabrasil : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value reported to the host by Versao. VERSAO below is only appended to log lines.
        /// </summary>
        private const string VERSAONOVA = "13";
        private const string VERSAO = "v13 24/07/2020";
        /// <summary>
        /// XmlSerializer emits this as the default xmlns on the municipal request types. Every
        /// request removes that attribute from the text before sending. Replies that lack it get it
        /// inserted again so that deserialization into the namespaced response types matches the
        /// elements.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        /// <summary>
        /// Codes compared against the provider's municipality in the lot complement. Either code
        /// forces the federal tax tags to be emitted even when zero. ELDORADO_DO_SUL also fixes
        /// CodigoCancelamento to 2 in ConverteCancelarNfseResposta.
        /// </summary>
        private const int ELDORADO_DO_SUL = 4306767; // Código do municipio de Eldorado Doo Sul - RS
        private const int MEDIANEIRA = 4115804;

        /// <summary>
        /// Reports the plugin version through the ref parameter and ignores the incoming value.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Returns fixed URL templates. The literal segments MUNICIPIO and UF are left as text, and
        /// nothing in this class substitutes them.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://nfse.MUNICIPIO.UF.gov.br/NFSEWS/Services.svc";
            homologacao = "http://teste.MUNICIPIO.UF.gov.br/NFSEWSTESTE/Services.svc";
        }

        /// <summary>
        /// Normalizes an NFS-e number. A value whose trimmed length is 12 or more loses its first
        /// four characters and is reparsed as a long, which drops leading zeros. Shorter values are
        /// only trimmed. A null argument throws, and long.Parse throws on non-digit characters.
        /// </summary>
        public string converteNumeroNfse(string NfseOrigem)
        {
            string NFseRetornoCerto = "0";

            if (NfseOrigem.Trim().Length > 11)
            {
                // Substring(4) runs on the untrimmed input, so leading spaces count toward the
                // four removed characters. Example: "123400000056" becomes "00000056", which
                // parses to 56 and is returned as "56".
                NFseRetornoCerto = (long.Parse(NfseOrigem.Substring(4))).ToString();
            }
            else
                NFseRetornoCerto = NfseOrigem.Trim();


            return NFseRetornoCerto.Trim();
        }

        /// <summary>
        /// Sends an RPS lot asynchronously. The returned XML in resposta is the integrator's
        /// EnviarLoteRpsResposta, normally carrying the Protocolo that BeltaroEnviarLoteRpsSincrono
        /// extracts. Exceptions from conversion, signing, the SOAP call or deserialization are not
        /// caught here and reach the caller.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroEnviarLoteRps " + VERSAO);


            // ConverteEnviarLoteRpsEnvio also reads complement fields from configuration and
            // computes BaseCalculo and ValorLiquidoNfse for each RPS.
            EnviarLoteRpsEnvio nfse = ConverteEnviarLoteRpsEnvio(envio);
            //Gera a string de envio
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            serializer.Serialize(stream, nfse);

            // converte em string
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            // Copies the whole serialized buffer back as bytes. The cast to int limits this to
            // streams under 2 GB.
            byte[] bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            // Removing the default namespace attribute leaves the XML unqualified in text form,
            // which is the shape the service call receives.
            string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");

            //Montando tag ValorIssRetido que nao esta sendo adicionada a tag Valores pela serializacao, na tag Valores de cada RPS
            int iPosFimValores = 0;
            // ValorIssRetidoSpecified is set to false during conversion, so the serializer omits
            // ValorIssRetido. This loop inserts it by text into each RPS's Valores block. The loop
            // relies on the Valores blocks appearing in the same order as ListaRps, and each
            // search starts where the previous block ended.
            foreach (tcRps rps in nfse.LoteRps.ListaRps)
            {
                int iPosIniValores = envioConvertido.IndexOf("<Valores>", iPosFimValores);
                // The added 10 is the length of "</Valores>", so iPosFimValores points just past
                // the closing tag.
                iPosFimValores = envioConvertido.IndexOf("</Valores>", iPosIniValores) + 10;
                // Only RPSs with IssRetido equal to 1 are edited. Other RPSs are skipped, but the
                // search position still advances past their block.
                if (rps.InfRps.Servico.Valores.IssRetido == 1)
                {
                    // The new tag goes before DescontoIncondicionado when that element exists,
                    // otherwise just before the closing tag. The format plus the comma-to-dot
                    // replacement yields a dot decimal under any culture. Example: 12.5 becomes
                    // "12.50".
                    string valores = envioConvertido.Substring(iPosIniValores, iPosFimValores - iPosIniValores);
                    if (valores.Contains("<DescontoIncondicionado>"))
                        valores = valores.Replace("<DescontoIncondicionado>", "<ValorIssRetido>" + rps.InfRps.Servico.Valores.ValorIssRetido.ToString("########0.00").Replace(',', '.') + "</ValorIssRetido><DescontoIncondicionado>");
                    else
                        valores = valores.Replace("</Valores>", "<ValorIssRetido>" + rps.InfRps.Servico.Valores.ValorIssRetido.ToString("########0.00").Replace(',', '.') + "</ValorIssRetido></Valores>");
                    // Splices the edited block back into the full text. The end position is then
                    // recomputed from the new block length, so the next RPS search starts after
                    // the inserted characters.
                    envioConvertido = envioConvertido.Substring(0, iPosIniValores) + valores + envioConvertido.Substring(iPosFimValores);
                    iPosFimValores = iPosIniValores + valores.Length;
                }
            }

            nfsecomum.Log.WriteLine("ENVIO" + " convertido" + "\r\n" + envioConvertido);

            // Assina condiretamente na string poks alterar o XML rejeição 298
            if (certificado != null)
            {
                // Signing runs on the already patched text. The signature therefore covers the
                // inserted ValorIssRetido tags, and envioConvertido must not be edited after this
                // point. Without a certificate the lot is sent unsigned.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(envioConvertido);
                // The signed element is LoteRps. The two null arguments are passed straight to the
                // shared signer.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", null, null, ref xmlDoc);
                envioConvertido = xmlDoc.OuterXml;
                nfsecomum.Log.WriteLine("ENVIO assinado" + "\r\n" + envioConvertido);
            }

            // Faz chamada do Webservice
            proxy_governancabrasil.basic_INFSEGeracao svc = new proxy_governancabrasil.basic_INFSEGeracao();
            svc.Url = url;
            // A client certificate is attached only for https URLs. Plain http endpoints get no
            // TLS authentication even when a certificate was supplied.
            if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
            // This is a static, process-wide setting, so it also affects any other HTTP traffic in
            // the same process from this point on.
            System.Net.ServicePointManager.Expect100Continue = false;          // desabilita 100-continue
            string retornoWebservice = svc.RecepcionarLoteRps(envioConvertido);
            nfsecomum.Log.WriteLine("RESPOSTA" + "\r\n" + retornoWebservice);

            // When the reply has no default namespace, it is added right after the xmlns:xsd
            // declaration. A reply without that exact xsd declaration is left unchanged and may
            // then fail to deserialize.
            if (!retornoWebservice.Contains("xmlns=\"" + NAMESPACE + "\""))
                retornoWebservice = retornoWebservice.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"");


            //Deserializa o retorno
            stream = new MemoryStream(512000);
            // The reply text is encoded back to UTF-8 bytes and rewound so the deserializer reads
            // from the start.
            bytesEnvio = System.Text.Encoding.UTF8.GetBytes(retornoWebservice);
            stream.Write(bytesEnvio, 0, bytesEnvio.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer deserializer = new XmlSerializer(typeof(nfse_governancabrasil.EnviarLoteRpsResposta));
            // XmlSerializer throws InvalidOperationException when the root element or namespace
            // does not match EnviarLoteRpsResposta.
            EnviarLoteRpsResposta RetornoEnviarLote = (EnviarLoteRpsResposta)deserializer.Deserialize(stream);
            // Maps the Items/ItemsElementName choice arrays (lot number, receipt date, protocol or
            // messages) into the integrator's equivalent arrays.
            nfsetipos.EnviarLoteRpsResposta RetornoNfse = ConverteEnviarLoteRpsResposta(RetornoEnviarLote);

            // Converte em string
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            // The integrator-format response is serialized with the integrator's own namespaces
            // and returned as a UTF-8 string in resposta.
            serializer.Serialize(stream, RetornoNfse);

            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytesEnvio);
        }

        /// <summary>
        /// Synchronous variant: sends the lot, polls the lot status up to tentativas times with
        /// intervalo seconds between attempts, and then returns either the full lot query or the
        /// integrator's "lot not processed" message. If the send reply has no Protocolo, the send
        /// reply itself is returned with its root name rewritten to ConsultarLoteRpsResposta.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // envia as RPSs
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);


            // prossegue caso tenha ocorrido sucesso
            if (resposta.Contains("<Protocolo>"))
            {
                // recupera o protocolo retornado
                int iPosIni = resposta.IndexOf("<Protocolo>") + 11;
                // The start index adds 11, the length of "<Protocolo>". Only the first Protocolo
                // element in the reply is used.
                int iPosFinal = resposta.IndexOf("</Protocolo>");
                string protocolo = resposta.Substring(iPosIni, (iPosFinal - iPosIni));

                // monta envio do webservice ConsultaSituacaoLote para verificar o lote enviado
                nfsetipos.BeltaroConsultarLoteRpsEnvio consultaSituacaoLoteEnvio = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
                // Builds a lot query from the original send data. The CPF/CNPJ choice, the
                // municipal registration and the new protocol are all reused, so the query targets
                // the same provider.
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                consultaSituacaoLoteEnvio.ConsultarLoteRpsEnvio.Protocolo = protocolo;

                // verifica a situacao do loteRps

                // 1 - Não Recebido
                // 2 - Não Processado
                // 3 - Processado com Erro
                // 4 - Processado com Sucesso
                string Situacao = "1";
                // When tentativas is zero or negative the loop never runs, Situacao stays "1", and
                // the method returns the not-processed message without polling.
                int tentativasFeitas = 0;              // efetuado para caso a prefeitura fique em loop, não próssiga consultando eternamente.

                // Each pass calls the status service, which returns raw service XML; Situacao is
                // then found by a plain text search.
                while ((tentativasFeitas < tentativas))
                {
                    // consulta a situacao do LoteEnviado até suceso ou falha
                    ConsultarSituacaoLoteRps(consultaSituacaoLoteEnvio, url, certificado, ref resposta);

                    // busca por sucesso ou falha
                    iPosIni = resposta.IndexOf("<Situacao>") + 10;
                    // The start index adds 10, the length of "<Situacao>". The first Situacao
                    // element in the reply decides the outcome.
                    iPosFinal = resposta.IndexOf("</Situacao>");
                    // sem Situacao a prefeitura respondeu com erro: segue como processado com erro e a consulta do lote devolve as mensagens
                    Situacao = (iPosFinal < 0) ? "3" : resposta.Substring(iPosIni, (iPosFinal - iPosIni));

                    // caso nao tenha sucesso ou falha, tenta novamente apos X segundos ate a quantidade de tentativas estipuladas no config.xml
                    if (!((Situacao.Equals("3")) || (Situacao.Equals("4"))))
                    {
                        // espera tantos segundos quanto informado no config.xml
                        System.Threading.Thread.Sleep((intervalo) * 1000);
                        // Only pending states (1 or 2, or any value other than 3 or 4) consume an
                        // attempt. Example: tentativas 5 and intervalo 3 give at most 15 seconds
                        // of sleeping before giving up.
                        tentativasFeitas++;
                    }
                    else
                    {
                        // finaliza o loop caso haja o sucesso ou falha
                        break;
                    }
                }

                // avalia se deu erro ou se teve sucesso.
                if (Situacao.Equals("1") || Situacao.Equals("2"))
                {
                    // Reached when every attempt still reported 1 or 2. The lot is not queried
                    // further, and the integrator's standard not-processed reply is returned.
                    resposta = nfsecomum.Rotinas.LoteNaoProcessado();
                }
                else
                {
                    // retornando toda a consulta do webservice.
                    BeltaroConsultarLoteRps(consultaSituacaoLoteEnvio, url, certificado, ref resposta);

                }
            }
            else
            {
                // faz a substituicao da resposta
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
            }
        }

        /// <summary>
        /// Queries a lot by protocol and returns the integrator's ConsultarLoteRpsResposta. Replies
        /// with an empty ListaNfse are answered with a synthetic Situacao 2 (code E999), and CE95
        /// is answered with a synthetic Situacao 2 reply. Other message lists become Situacao 3
        /// through ConverteConsultarLoteRpsResposta, and NFS-e lists become Situacao 4.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroConsultarLoteRps " + VERSAO);

            // converte o envio
            ConsultarLoteRpsEnvio nfse = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            // Gera a string
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            serializer.Serialize(stream, nfse);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            // Same namespace stripping as the other requests. This request is not signed.
            string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");
            nfsecomum.Log.WriteLine("ENVIO" + " convertido" + "\r\n" + envioConvertido);

            // carrega o XML do envio como String para Assinar o XML
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(envioConvertido);

            // Chama o Webservice
            proxy_governancabrasil.basic_INFSEConsultas svc = new proxy_governancabrasil.basic_INFSEConsultas();
            svc.Url = url;
            if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;          // desabilita 100-continue

            // Procura configuracao de timeout do integrador.config
            string timeoutEnvio = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
            int timoutEtapaAtual = 0;
            Int32.TryParse(timeoutEnvio, out timoutEtapaAtual);

            // caso timeout seja maior que 100 ( milisegundos conforme MSDN)
            if (timoutEtapaAtual > 100)
            {
                // Only values above 100 are applied. They are treated as seconds and multiplied
                // into milliseconds. Example: "120" gives svc.Timeout = 120000, while a setting
                // from 1 to 100 is ignored.
                int timeoutOriginal = svc.Timeout;
                svc.Timeout = timoutEtapaAtual*1000;
                nfsecomum.Log.WriteLine("Timeout alterado de " + timeoutOriginal + " para: " + svc.Timeout);
            }

            // The consultation service proxy is a different class from the one used for sending
            // and cancelling lots.
            string retornoWebservice = svc.ConsultarLoteRps(envioConvertido);
            nfsecomum.Log.WriteLine("RESPOSTA" + "\r\n" + retornoWebservice);

            // Restores the default namespace so the reply matches
            // nfse_governancabrasil.ConsultarLoteRpsResposta, as in the other operations.
            if (!retornoWebservice.Contains("xmlns=\"" + NAMESPACE + "\""))
                retornoWebservice = retornoWebservice.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"");

            //Tratamento para cancelar o lote caso a prefeitura envie como resposta que nao tenha as RST, ou tenha falha em envio das RPSs
            XmlDocument retorno = new XmlDocument();
            // The reply is parsed as a DOM first, so its shape can be inspected before typed
            // deserialization. The "*" namespace argument matches the tags in any namespace.
            retorno.LoadXml(retornoWebservice);
            XmlNodeList ListaNfse = retorno.GetElementsByTagName("ListaNfse", "*");
            XmlNodeList ListaMensagemRetorno = retorno.GetElementsByTagName("ListaMensagemRetorno", "*");
            XmlNodeList nNumero = retorno.GetElementsByTagName("Numero", "*");
            XmlNodeList nCodigoVerificacao = retorno.GetElementsByTagName("CodigoVerificacao", "*");
            XmlNodeList nDataEmissao = retorno.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList nSerie = retorno.GetElementsByTagName("Serie", "*");
            // Codigo is searched across the whole document, so nCodigo[0] is the first Codigo
            // element in document order, usually the first message.
            XmlNodeList nCodigo = retorno.GetElementsByTagName("Codigo", "*");

            // An XmlNodeList indexer returns null past the end. A null first entry therefore means
            // the reply has no ListaMensagemRetorno at all.
            if (ListaMensagemRetorno[0] == null)
            {
                // A ListaNfse whose text is empty or whitespace is treated as "not processed yet"
                // rather than being deserialized into an empty success.
                if (ListaNfse != null && ListaNfse[0].InnerText.Trim().Equals(""))
                {
                    resposta = "<ConsultarLoteRpsResposta><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><descricao>Mensagem da prefeitura está vazia.</descricao><Correcao>Tente novamente mais tarde.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    //Deserializa o retorno
                    stream = new MemoryStream(512000);
                    // Typed round trip: the reply is deserialized into the municipal type,
                    // converted, and then serialized into the integrator's format.
                    bytesEnvio = System.Text.Encoding.UTF8.GetBytes(retornoWebservice);
                    stream.Write(bytesEnvio, 0, bytesEnvio.Length);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);

                    XmlSerializer deserializer = new XmlSerializer(typeof(nfse_governancabrasil.ConsultarLoteRpsResposta));
                    nfse_governancabrasil.ConsultarLoteRpsResposta RetornoConsultaLote = (nfse_governancabrasil.ConsultarLoteRpsResposta)deserializer.Deserialize(stream);
                    nfsetipos.ConsultarLoteRpsResposta RetornoNfse = ConverteConsultarLoteRpsResposta(RetornoConsultaLote);

                    // converte em string no retono padrao do integrador
                    stream = new MemoryStream(512000);
                    serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                    serializer.Serialize(stream, RetornoNfse);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    bytesEnvio = new byte[stream.Length];
                    stream.Read(bytesEnvio, 0, (int)stream.Length);
                    resposta = System.Text.Encoding.UTF8.GetString(bytesEnvio);
                }

            }
            else
            {
                // CE95 is handled as a pending state. A fixed reply with Situacao 2 is returned
                // instead of letting ConverteConsultarLoteRpsResposta mark the message list as
                // Situacao 3, which would be an error.
                if (nCodigo[0].InnerText.Trim().Equals("CE95"))
                {   
                    resposta = "<ConsultarLoteRpsResposta xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>CE95</Codigo><Mensagem>Lote aguardando processamento.</Mensagem><Correcao>O lote de RPS correspondente ao protocolo informado foi recebido pela Prefeitura, mas ainda não foi processado.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    //Deserializa o retorno
                    stream = new MemoryStream(512000);
                    // Any other message code goes through the typed conversion, where a
                    // ListaMensagemRetorno item yields Situacao 3.
                    bytesEnvio = System.Text.Encoding.UTF8.GetBytes(retornoWebservice);
                    stream.Write(bytesEnvio, 0, bytesEnvio.Length);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);

                    XmlSerializer deserializer = new XmlSerializer(typeof(nfse_governancabrasil.ConsultarLoteRpsResposta));
                    nfse_governancabrasil.ConsultarLoteRpsResposta RetornoConsultaLote = (nfse_governancabrasil.ConsultarLoteRpsResposta)deserializer.Deserialize(stream);
                    nfsetipos.ConsultarLoteRpsResposta RetornoNfse = ConverteConsultarLoteRpsResposta(RetornoConsultaLote);

                    // converte em string no retono padrao do integrador
                    stream = new MemoryStream(512000);
                    serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                    serializer.Serialize(stream, RetornoNfse);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    bytesEnvio = new byte[stream.Length];
                    stream.Read(bytesEnvio, 0, (int)stream.Length);
                    resposta = System.Text.Encoding.UTF8.GetString(bytesEnvio);
                }
            }
        }

        /// <summary>
        /// Cancels an NFS-e. The response is built by string concatenation from the reply's DOM,
        /// not through ConverteCancelarNfseResposta. Errors while reading the reply become a fixed
        /// E99 message, but errors before and during the service call propagate to the caller.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroCancelarNfse " + VERSAO);
            // For municipality codes 3511102 and 3118601 on the NFS-e identification, the
            // operation is reported as not implemented and no request is sent.
            if ((envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.Equals(3511102)) || (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.Equals(3118601)))
            {
                resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse");
            }
            else
            {
                // The cancellation code may be replaced by the provider's "CodigoCancelamento"
                // configuration value inside the conversion.
                CancelarNfseEnvio nfse = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

                // Serializa e converte em string
                Stream stream = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(CancelarNfseEnvio));
                serializer.Serialize(stream, nfse);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] bytesEnvio = new byte[stream.Length];
                stream.Read(bytesEnvio, 0, (int)stream.Length);
                string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");
                nfsecomum.Log.WriteLine("ENVIO" + " convertido" + "\r\n" + envioConvertido);

                if (certificado != null)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(envioConvertido);
                    // Only the InfPedidoCancelamento element is signed, unlike the send operation,
                    // which signs LoteRps.
                    nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", null, null, ref xmlDoc);

                    envioConvertido = xmlDoc.OuterXml;
                    nfsecomum.Log.WriteLine("ENVIO" + " assinado" + "\r\n" + envioConvertido);
                }

                // Cancellation goes through the generation service proxy, the same class used by
                // BeltaroEnviarLoteRps.
                proxy_governancabrasil.basic_INFSEGeracao svc = new proxy_governancabrasil.basic_INFSEGeracao();
                svc.Url = url;
                if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
                System.Net.ServicePointManager.Expect100Continue = false;          // desabilita 100-continue
                string retornoWebservice = svc.CancelarNfse(envioConvertido);
                nfsecomum.Log.WriteLine("RESPOSTA" + "\r\n" + retornoWebservice);

                // Retonro caso envio da nota esteja certo, na Versão 38, acontece a substituição da resposta para o modelo ABRASF corrente.
                try
                {
                    // Everything from here to the catch is guarded. Malformed XML or a missing
                    // expected element becomes the E99 reply instead of an exception.
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(retornoWebservice);
                    // These lookups use no namespace argument, so they match by qualified tag
                    // name. Each list is read only at index 0.
                    XmlNodeList numero = xmlDoc.GetElementsByTagName("Numero");
                    XmlNodeList dataHora = xmlDoc.GetElementsByTagName("DataHora");
                    XmlNodeList InscricaoMunicipal = xmlDoc.GetElementsByTagName("InscricaoMunicipal");
                    XmlNodeList CodigoMunicipio = xmlDoc.GetElementsByTagName("CodigoMunicipio");
                    // The CNPJ in the built confirmation comes from the request, not from the
                    // reply.
                    string CnpjPrestador = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

                    // Any Numero element in the reply counts as a successful cancellation. If
                    // InscricaoMunicipal, CodigoMunicipio or DataHora is then missing, indexing
                    // [0] yields null, and the resulting exception lands in the catch.
                    if (numero != null && numero.Count > 0)
                    {
                        // The confirmation always carries CodigoCancelamento 2 and versao 2.00,
                        // whatever code was sent in the request.
                        resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><RetCancelamento><NfseCancelamento versao=\"2.00\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numero[0].InnerText + "</Numero><CpfCnpj><Cnpj>" + CnpjPrestador + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + InscricaoMunicipal[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + CodigoMunicipio[0].InnerText + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                    }
                    else
                    {
                        // Without a Numero element, every MensagemRetorno (any namespace) is
                        // copied into the integrator's message list.
                        XmlNodeList listaMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                        retornoWebservice = "";

                        foreach (XmlNode item in listaMensagemRetorno)
                        {
                            // The children are read by position as Codigo, Mensagem and Correcao.
                            // A message with fewer than three child nodes throws and produces E99,
                            // and any other child order swaps the fields.
                            retornoWebservice = retornoWebservice + "<MensagemRetorno><Codigo>" + item.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + item.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + item.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                        }
                        // When the reply has neither Numero nor messages, the result is an empty
                        // ListaMensagemRetorno.
                        resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retornoWebservice + "</ListaMensagemRetorno></CancelarNfseResposta>";
                    }
                    nfsecomum.Log.WriteLine("resposta:" + resposta);
                }
                catch (Exception erParse)
                {
                    // The exception message is logged so the fixed E99 reply can be traced back to
                    // its cause.
                    nfsecomum.Log.WriteLine("Erro 2: catch " + erParse.Message);
                    resposta = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_governancabrasil</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
        }

        /// <summary>
        /// Queries an NFS-e by number. Only the start of the integrator's range is sent, and only
        /// the first returned NFS-e is converted.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroConsultarNfse " + VERSAO);

            // Converte
            ConsultarNfseEnvio nfse = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            // Serializa e converte em string
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(ConsultarNfseEnvio));
            serializer.Serialize(stream, nfse);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            // Same namespace stripping as the other requests. No signature is applied.
            string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");
            nfsecomum.Log.WriteLine("ENVIO" + " convertido" + "\r\n" + envioConvertido);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(envioConvertido);

            // Chama o Webservice
            proxy_governancabrasil.basic_INFSEConsultas svc = new proxy_governancabrasil.basic_INFSEConsultas();
            svc.Url = url;
            if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;          // desabilita 100-continue
            string retornoWebservice = svc.ConsultarNfse(envioConvertido);
            
            // Converte o parse
            nfsecomum.Log.WriteLine("RESPOSTA" + "\r\n" + retornoWebservice);
            // Restores the default namespace before the DOM and typed parsing below.
            if (!retornoWebservice.Contains("xmlns=\"" + NAMESPACE + "\""))
                retornoWebservice = retornoWebservice.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"");
            
            //Tratamento para cancelar o lote caso a prefeitura envie como resposta que nao tenha as RST, ou tenha falha em envio das RPSs
            XmlDocument retorno = new XmlDocument();
            retorno.LoadXml(retornoWebservice);
            XmlNodeList ListaNfse = retorno.GetElementsByTagName("ListaNfse", "*");
            XmlNodeList ListaMensagemRetorno = retorno.GetElementsByTagName("ListaMensagemRetorno", "*");
            // Here the first ListaNfse entry is checked for null before its text is read. A reply
            // without ListaNfse therefore goes on to typed deserialization.
            if (ListaNfse[0] != null && ListaNfse[0].InnerText.Trim().Equals(""))
            {
                // An empty ListaNfse gets a synthetic E999 message in a ConsultarNfseFaixaResposta
                // root.
                resposta = "<ConsultarNfseFaixaResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><descricao>Mensagem da prefeitura está vazia.</descricao><Correcao>Tente novamente mais tarde.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            else
            {
                //Deserializa o retorno
                stream = new MemoryStream(512000);
                bytesEnvio = System.Text.Encoding.UTF8.GetBytes(retornoWebservice);
                stream.Write(bytesEnvio, 0, bytesEnvio.Length);
                stream.Seek(0, System.IO.SeekOrigin.Begin);

                XmlSerializer deserializer = new XmlSerializer(typeof(nfse_governancabrasil.ConsultarNfseResposta));
                nfse_governancabrasil.ConsultarNfseResposta RetornoConsultaNfseRps = (nfse_governancabrasil.ConsultarNfseResposta)deserializer.Deserialize(stream);
                // ConverteConsultarNfseResposta handles either a message list or the first
                // CompNfse only.
                nfsetipos.ConsultarNfseFaixaResposta RetornoNfse = ConverteConsultarNfseResposta(RetornoConsultaNfseRps);

                // converte em string no retono padrao do integrador
                stream = new MemoryStream(512000);
                serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
                serializer.Serialize(stream, RetornoNfse);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                bytesEnvio = new byte[stream.Length];
                stream.Read(bytesEnvio, 0, (int)stream.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bytesEnvio);
                nfsecomum.Log.WriteLine("RESPOSTA" + " convertida" + "\r\n" + retornoWebservice);
            }
        }

        /// <summary>
        /// Queries the NFS-e generated for one RPS, identified by number, series and type. No
        /// empty-list check is done, and the reply is always deserialized and converted.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_governancabrasil BeltaroConsultarNfseRps " + VERSAO);

            // Converte
            ConsultarNfseRpsEnvio nfse = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            // Serializa e converte em string
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, nfse);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");
            nfsecomum.Log.WriteLine("ENVIO" + " convertido" + "\r\n" + envioConvertido);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(envioConvertido);

            // Chama o Webservice
            proxy_governancabrasil.basic_INFSEConsultas svc = new proxy_governancabrasil.basic_INFSEConsultas();
            svc.Url = url;
            if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
            System.Net.ServicePointManager.Expect100Continue = false;          // desabilita 100-continue
            // Calls the by-RPS consultation on the consultation service proxy.
            string retornoWebservice = svc.ConsultarNfsePorRps(envioConvertido);
            
            // Converte para string
            nfsecomum.Log.WriteLine("RESPOSTA" + "\r\n" + retornoWebservice);
            if (!retornoWebservice.Contains("xmlns=\"" + NAMESPACE + "\""))
                retornoWebservice = retornoWebservice.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + NAMESPACE + "\"");

            //Deserializa o retorno
            stream = new MemoryStream(512000);
            bytesEnvio = System.Text.Encoding.UTF8.GetBytes(retornoWebservice);
            stream.Write(bytesEnvio, 0, bytesEnvio.Length);
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            XmlSerializer deserializer = new XmlSerializer(typeof(nfse_governancabrasil.ConsultarNfseRpsResposta));
            // The reply item is either a message list or a single tcCompNfse.
            // ConverteConsultarNfseRpsResposta dispatches on that runtime type.
            nfse_governancabrasil.ConsultarNfseRpsResposta RetornoConsultaNfseRps = (nfse_governancabrasil.ConsultarNfseRpsResposta)deserializer.Deserialize(stream);

            nfsetipos.ConsultarNfseRpsResposta RetornoNfse = ConverteConsultarNfseRpsResposta(RetornoConsultaNfseRps);

            // converte em string no retono padrao do integrador
            stream = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serializer.Serialize(stream, RetornoNfse);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytesEnvio);
            nfsecomum.Log.WriteLine("RESPOSTA" + " convertida" + "\r\n" + retornoWebservice);
        }

        /// <summary>
        /// Status poll used only by BeltaroEnviarLoteRpsSincrono. It returns the raw service reply,
        /// with no namespace handling or conversion, because the caller finds Situacao by text
        /// search. It does not set the timeout or Expect100Continue itself.
        /// </summary>
        private void ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            ConsultarSituacaoLoteRpsEnvio nfse = new ConsultarSituacaoLoteRpsEnvio();
            //converte o envio
            nfse.Prestador = new tcIdentificacaoPrestador();
            // The identifier goes into the Cnpj field whether the integrator's CpfCnpj choice was
            // a CNPJ or a CPF.
            nfse.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            nfse.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            nfse.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            // Gera a string
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(ConsultarSituacaoLoteRpsEnvio));
            serializer.Serialize(stream, nfse);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bytesEnvio = new byte[stream.Length];
            stream.Read(bytesEnvio, 0, (int)stream.Length);
            string envioConvertido = System.Text.Encoding.UTF8.GetString(bytesEnvio).Replace("xmlns=\"" + NAMESPACE + "\"", "");
            nfsecomum.Log.WriteLine("ENVIO CONSULTA SITUACAO" + "\r\n" + envioConvertido);
            

            // Faz chamada do Webservice
            proxy_governancabrasil.basic_INFSEConsultas svc = new proxy_governancabrasil.basic_INFSEConsultas();
            svc.Url = url;
            if (url.StartsWith("https") && certificado != null) svc.ClientCertificates.Add(certificado);
            resposta = svc.ConsultarSituacaoLoteRps(envioConvertido);
            nfsecomum.Log.WriteLine("RESPOSTA CONSULTA SITUACAO" + "\r\n" + resposta);
        }

        /// <summary>
        /// Converts the integrator lot into the municipal EnviarLoteRpsEnvio, one tcRps per entry.
        /// Along the way it adds the OutrasDespesas complement to ValorServicos, takes BaseCalculo
        /// from configuration or derives it, converts Aliquota from percent to a fraction, and
        /// computes ValorLiquidoNfse. ValorIssRetido is left unserialized, to be inserted later as
        /// text by BeltaroEnviarLoteRps.
        /// </summary>
        private nfse_governancabrasil.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfsetipos.EnviarLoteRpsEnvio orig = envio.EnviarLoteRpsEnvio;

            EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.id = orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            // The lot identifier goes into Cnpj whether the source choice was CNPJ or CPF.
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array is sized by QuantidadeRps, not by the source list. The count must equal
            // the number of source RPSs: a larger count throws IndexOutOfRangeException, and a
            // smaller one silently drops the trailing RPSs.
            dest.LoteRps.ListaRps = new tcRps[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_governancabrasil.tcInfRps();
                tcInfRps dInfRps = dest.LoteRps.ListaRps[i].InfRps;
                // The source nests the RPS identification inside InfDeclaracaoPrestacaoServico,
                // while the municipal type keeps it flat in InfRps.
                nfsetipos.tcInfRps oInfRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico oInf = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                dInfRps.Servico = new tcDadosServico();
                tcDadosServico dDadosServico = dInfRps.Servico;
                nfsetipos.tcDadosServico oDadosServico = oInf.Servico;

                dInfRps.id = oInfRps.Id;

                dInfRps.IdentificacaoRps = new tcIdentificacaoRps();
                dInfRps.IdentificacaoRps.Numero = oInfRps.IdentificacaoRps.Numero;
                dInfRps.IdentificacaoRps.Serie = oInfRps.IdentificacaoRps.Serie;
                dInfRps.IdentificacaoRps.Tipo = oInfRps.IdentificacaoRps.Tipo;
                dInfRps.DataEmissao = oInfRps.DataEmissao;


                // Maps ExigibilidadeISS to NaturezaOperacao: 1 and 4 become 1, 2 and 3 become 3, 5
                // becomes 4, 6 becomes 5, and 7 becomes 6. Any other value leaves NaturezaOperacao
                // unassigned. ConverteNfse maps back, so 4 returns as 1 on a later query.
                switch (oDadosServico.ExigibilidadeISS)
                {
                    case 1: case 4:
                        dInfRps.NaturezaOperacao = 1; break;//natureza exigivel
                    case 2:case 3: 
                        dInfRps.NaturezaOperacao = 3; break;
                    case 5: 
                        dInfRps.NaturezaOperacao = 4; break;//imune
                    case 6:
                        dInfRps.NaturezaOperacao = 5; break;//suspensa decisão judicial
                    case 7: 
                        dInfRps.NaturezaOperacao = 6; break;//suspensa procedimento de administracao tributaria
                }

                // The Specified flag is copied with the value, so the regime tag is emitted only
                // when the source had one.
                dInfRps.RegimeEspecialTributacaoSpecified = oInf.RegimeEspecialTributacaoSpecified;
                dInfRps.RegimeEspecialTributacao = oInf.RegimeEspecialTributacao;
                dInfRps.OptanteSimplesNacional = oInf.OptanteSimplesNacional;
                // The municipal IncentivadorCultural flag takes the integrator's IncentivoFiscal
                // value.
                dInfRps.IncentivadorCultural = oInf.IncentivoFiscal;
                dInfRps.Status = oInfRps.Status;

                // The replaced RPS is copied only when present. Otherwise the municipal field
                // keeps its initial value and is left out of the XML by the serializer.
                if (oInfRps.RpsSubstituido != null)
                {
                    dInfRps.RpsSubstituido = new tcIdentificacaoRps();
                    dInfRps.RpsSubstituido.Numero = oInfRps.RpsSubstituido.Numero;
                    dInfRps.RpsSubstituido.Serie = oInfRps.RpsSubstituido.Serie;
                    dInfRps.RpsSubstituido.Tipo = oInfRps.RpsSubstituido.Tipo;
                }

                dDadosServico.Valores = new tcValores();
                tcValores dest_valores = dDadosServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico orig_valores = oDadosServico.Valores;

                // Each value is copied with its Specified flag, so optional federal taxes are
                // emitted only when set. The block near the end of the loop may still force these
                // flags to true.
                dest_valores.ValorServicos = orig_valores.ValorServicos;
                dest_valores.ValorDeducoes = orig_valores.ValorDeducoes;
                dest_valores.ValorDeducoesSpecified = orig_valores.ValorDeducoesSpecified;
                dest_valores.ValorPis = orig_valores.ValorPis;
                dest_valores.ValorPisSpecified = orig_valores.ValorPisSpecified;
                dest_valores.ValorCofins = orig_valores.ValorCofins;
                dest_valores.ValorCofinsSpecified = orig_valores.ValorCofinsSpecified;
                dest_valores.ValorInss = orig_valores.ValorInss;
                dest_valores.ValorInssSpecified = orig_valores.ValorInssSpecified;
                dest_valores.ValorIr = orig_valores.ValorIr;
                dest_valores.ValorIrSpecified = orig_valores.ValorIrSpecified;
                dest_valores.ValorCsll = orig_valores.ValorCsll;
                dest_valores.ValorCsllSpecified = orig_valores.ValorCsllSpecified;
                // IssRetido sits on Servico in the integrator type but on Valores in the municipal
                // type. The text patch in BeltaroEnviarLoteRps reads it from the municipal side.
                dDadosServico.Valores.IssRetido = oDadosServico.IssRetido;
                dest_valores.ValorIss = orig_valores.ValorIss;
                dest_valores.ValorIssSpecified = orig_valores.ValorIssSpecified;
                dest_valores.OutrasRetencoes = orig_valores.OutrasRetencoes;
                dest_valores.OutrasRetencoesSpecified = orig_valores.OutrasRetencoesSpecified;

                // Buscando campo valor que será somado ao valor dos serviços
                string sCampoComplementoVServ = "";

                // Per-RPS complement lookup keyed by number, series and type. Its value, parsed by
                // RetornaValor, is added to the services value.
                sCampoComplementoVServ = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "OutrasDespesas",
                                                dInfRps.IdentificacaoRps.Numero,
                                                dInfRps.IdentificacaoRps.Serie,
                                                dInfRps.IdentificacaoRps.Tipo);

                decimal vServico = 0;
                if (!sCampoComplementoVServ.Trim().Equals(""))
                {
                    vServico = RetornaValor(sCampoComplementoVServ);
                }

                // Example: ValorServicos 1000 with OutrasDespesas "50,00" sends 1050. BaseCalculo
                // fallback and ValorLiquidoNfse below still start from the original 1000.
                dest_valores.ValorServicos = orig_valores.ValorServicos + vServico;
                // BaseCalculo is always emitted, even when it ends up zero or negative.
                dest_valores.BaseCalculoSpecified = true;

                //Buscando e tratando tag referente a Base de Calcula dos serviços
                string sCampoComplementoBC = "";

                sCampoComplementoBC = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "BaseCalculo",
                                                dInfRps.IdentificacaoRps.Numero,
                                                dInfRps.IdentificacaoRps.Serie,
                                                dInfRps.IdentificacaoRps.Tipo);

                // A missing BaseCalculo complement is only logged. BaseCalculo then keeps its
                // initial value, and the fallback below derives it.
                if (sCampoComplementoBC.Trim() == "")
                {
                    nfsecomum.Log.WriteLine("ERRO: não possui tag de complemento de RPS para montar <BaseCalculo>");
                }
                else
                {
                    dest_valores.BaseCalculo = RetornaValor(sCampoComplementoBC);
                }


                // Also catches a complement that parsed to zero or failed to parse, since
                // ValidaValor returns 0 then. Example: ValorServicos 1000, deductions 100 and
                // unconditional discount 50 give BaseCalculo 850.
                if (dest_valores.BaseCalculo <= 0)
                {
                    dest_valores.BaseCalculo = orig_valores.ValorServicos;
                    if (orig_valores.ValorDeducoesSpecified)
                    {
                        dest_valores.BaseCalculo = dest_valores.BaseCalculo - orig_valores.ValorDeducoes;
                    }

                    if (orig_valores.DescontoIncondicionadoSpecified)
                    {
                        dest_valores.BaseCalculo = dest_valores.BaseCalculo - orig_valores.DescontoIncondicionado;
                    }
                    if (orig_valores.DescontoCondicionadoSpecified)
                    {
                        dest_valores.BaseCalculo = dest_valores.BaseCalculo - orig_valores.DescontoCondicionado;
                    }
                }


                // The integrator sends a percentage and the service expects a fraction. Example: 5
                // becomes 0.05.
                dest_valores.Aliquota = orig_valores.Aliquota / 100;
                dest_valores.AliquotaSpecified = orig_valores.AliquotaSpecified;



                // The retained ISS equals ValorIss when IssRetido is 1, otherwise 0. The Specified
                // flag stays false in both branches, so the value reaches the XML only through the
                // text insertion in BeltaroEnviarLoteRps.
                if (oDadosServico.IssRetido == 1)
                {
                    dest_valores.ValorIssRetidoSpecified = false;
                    dest_valores.ValorIssRetido = dest_valores.ValorIss;
                }
                else
                {
                    dest_valores.ValorIssRetidoSpecified = false;
                    dest_valores.ValorIssRetido = 0;
                }
                dest_valores.ValorLiquidoNfseSpecified = true;
                // The net value subtracts the retained ISS and then each specified retention and
                // discount. Example: services 1000, retained ISS 50 and specified PIS 6.5 give
                // 943.5.
                dest_valores.ValorLiquidoNfse = orig_valores.ValorServicos - dest_valores.ValorIssRetido;

                if (orig_valores.ValorPisSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.ValorPis;
                }
                if (orig_valores.ValorCofinsSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.ValorCofins;
                }

                if (orig_valores.ValorInssSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.ValorInss;
                }

                if (orig_valores.ValorIrSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.ValorIr;
                }

                if (orig_valores.ValorCsllSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.ValorCsll;
                }

                if (orig_valores.OutrasRetencoesSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.OutrasRetencoes;
                }

                if (orig_valores.DescontoIncondicionadoSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.DescontoIncondicionado;
                }

                if (orig_valores.DescontoCondicionadoSpecified)
                {
                    dest_valores.ValorLiquidoNfse -= orig_valores.DescontoCondicionado;
                }

                // Discounts are emitted only when greater than zero, whatever the source's
                // Specified flag said.
                dest_valores.DescontoCondicionado = orig_valores.DescontoCondicionado;
                dest_valores.DescontoCondicionadoSpecified = orig_valores.DescontoCondicionado > 0;
                dest_valores.DescontoIncondicionado = orig_valores.DescontoIncondicionado;
                dest_valores.DescontoIncondicionadoSpecified = orig_valores.DescontoIncondicionado > 0;
                dDadosServico.ItemListaServico = oDadosServico.ItemListaServico;
                dDadosServico.CodigoCnaeSpecified = oDadosServico.CodigoCnaeSpecified;
                dDadosServico.CodigoCnae = oDadosServico.CodigoCnae;
                dDadosServico.CodigoTributacaoMunicipio = oDadosServico.CodigoTributacaoMunicipio;
                dDadosServico.Discriminacao = oDadosServico.Discriminacao;
                // The service municipality is copied as is. It is also compared with 4101408 below
                // when deciding whether to send the customer's municipal registration.
                dDadosServico.CodigoMunicipio = oDadosServico.CodigoMunicipio;

                dInfRps.Prestador = new tcIdentificacaoPrestador();
                // The provider identifier goes into Cnpj even when the source choice was a CPF.
                // This value is also the key for the configuration lookup below.
                dInfRps.Prestador.Cnpj = oInf.Prestador.CpfCnpj.Item;
                dInfRps.Prestador.InscricaoMunicipal = oInf.Prestador.InscricaoMunicipal;

                //Buscando campo para informar se manda estas tags zeradas ou nao.
                string campo = Funcoes.FunGenericas.BuscaComplementosConfigurador(dInfRps.Prestador.Cnpj, "TagImpostosFederaisZeradas");
                // The municipality tested is the provider's address from the lot complement, not
                // the service's. When the condition holds, all seven tax fields are serialized,
                // with zero values when unset.
                if ((envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == ELDORADO_DO_SUL) || (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == MEDIANEIRA) || (campo.ToUpper().Equals("SIM")))
                {
                    dest_valores.ValorDeducoesSpecified = true;
                    dest_valores.ValorPisSpecified = true;
                    dest_valores.ValorCofinsSpecified = true;
                    dest_valores.ValorInssSpecified = true;
                    dest_valores.ValorIrSpecified = true;
                    dest_valores.ValorCsllSpecified = true;
                    dest_valores.OutrasRetencoesSpecified = true;
                }

                // With no customer in the source, Tomador is left unset and omitted from the RPS.
                if (oInf.Tomador != null)
                {
                    dInfRps.Tomador = new nfse_governancabrasil.tcDadosTomador();

                    tcDadosTomador dTomador = dInfRps.Tomador;
                    nfsetipos.tcDadosTomador oTomador = oInf.Tomador;

                    if (oInf.Tomador != null)
                    {
                        if (oTomador.IdentificacaoTomador != null)
                        {
                            dTomador.IdentificacaoTomador = new nfse_governancabrasil.tcIdentificacaoTomador();
                        
                            if (oTomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                dTomador.IdentificacaoTomador.CpfCnpj = new nfse_governancabrasil.tcCpfCnpj();
                                // Only a Cnpj choice maps to Cnpj. Every other source choice is
                                // sent as Cpf.
                                dTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (oTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_governancabrasil.ItemChoiceType.Cnpj : nfse_governancabrasil.ItemChoiceType.Cpf;
                                dTomador.IdentificacaoTomador.CpfCnpj.Item = oTomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
 
                            // Excessão Vitória Cnpj incluido econforme rejeição 046. Acertado com consultoria em 13/02/2017
                            if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == 4101408)
                            {
                                // For a provider in municipality 4101408, the customer's municipal
                                // registration is sent only when the service or the customer's
                                // address is also in 4101408.
                                if (orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio == 4101408 || (oTomador.Endereco != null && oTomador.Endereco.CodigoMunicipio == 4101408))
                                {
                                    dTomador.IdentificacaoTomador.InscricaoMunicipal = oTomador.IdentificacaoTomador.InscricaoMunicipal;
                                }   
                            }
                            else
                            {
                                // Providers elsewhere always pass the customer's municipal
                                // registration through, even when it is empty or null.
                                dTomador.IdentificacaoTomador.InscricaoMunicipal = oTomador.IdentificacaoTomador.InscricaoMunicipal;
                            }
                        }

                        dTomador.RazaoSocial = oTomador.RazaoSocial;

                        if (oTomador.Endereco != null)
                        {
                            dTomador.Endereco = new tcEndereco();
                            dTomador.Endereco.Endereco = oTomador.Endereco.Endereco;
                            dTomador.Endereco.Numero = oTomador.Endereco.Numero;
                            dTomador.Endereco.Complemento = oTomador.Endereco.Complemento;
                            dTomador.Endereco.Bairro = oTomador.Endereco.Bairro;
                            dTomador.Endereco.CodigoMunicipioSpecified = oTomador.Endereco.CodigoMunicipioSpecified;
                            dTomador.Endereco.CodigoMunicipio = oTomador.Endereco.CodigoMunicipio;
                            dTomador.Endereco.Uf = oTomador.Endereco.Uf;
                            // The CEP is always marked as specified, so it is emitted even when
                            // the source value is zero.
                            dTomador.Endereco.CepSpecified = true;
                            dTomador.Endereco.Cep = oTomador.Endereco.Cep;
                        }

                        if (oTomador.Contato != null)
                        {
                            dTomador.Contato = new tcContato();
                            dTomador.Contato.Telefone = oTomador.Contato.Telefone;
                            dTomador.Contato.Email = oTomador.Contato.Email;
                        }
                    }
                }



                // Intermediary data is never sent, whatever the source contains.
                dInfRps.IntermediarioServico = null;
            }
            return dest;
        }

        /// <summary>
        /// Chooses the integrator Situacao from the runtime type of the reply item. A message list
        /// gives 3, a ListaNfse without CompNfse gives 2, and a non-empty ListaNfse gives 4 with
        /// each NFS-e converted. Any other item type returns Situacao at its default with no Item.
        /// A null Item throws on the logging line.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_governancabrasil.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            nfsecomum.Log.WriteLine("" + orig.Item.GetType());

            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ListaMensagemRetorno))
            {
                dest.Situacao = 3; //Processado com Erro

                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ConsultarLoteRpsRespostaListaNfse))
            {
                nfse_governancabrasil.ConsultarLoteRpsRespostaListaNfse oRetorno = (nfse_governancabrasil.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                // An empty or missing CompNfse array returns early with no Item, which the caller
                // treats as "not processed".
                if (oRetorno.CompNfse == null || oRetorno.CompNfse.Length == 0)
                {
                    dest.Situacao = 2; //Nao Processado
                    return dest;
                }
                else
                {
                    dest.Situacao = 4; //Processado com Sucesso
                    dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                    // One integrator CompNfse per municipal entry, each tagged versao 2.00 before
                    // ConverteNfse fills InfNfse.
                    nfsetipos.tcCompNfse[] dCompNfse = new nfsetipos.tcCompNfse[oRetorno.CompNfse.Length];
                    for (int i = 0; i < dCompNfse.Length; i++)
                    {
                        dCompNfse[i] = new nfsetipos.tcCompNfse();
                        dCompNfse[i].Nfse = new nfsetipos.tcNfse();
                        dCompNfse[i].Nfse.versao = "2.00";
                        dCompNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                        nfse_governancabrasil.tcInfNfse oNfseOrig = oRetorno.CompNfse[i].Nfse.InfNfse;
                        nfsetipos.tcInfNfse oNfseDest = dCompNfse[i].Nfse.InfNfse;
                        ConverteNfse(oNfseOrig, oNfseDest);
                    }

                    ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = dCompNfse;
                }

            }
            return dest;
        }

        /// <summary>
        /// Fills an integrator tcInfNfse from a municipal tcInfNfse. Identification fields,
        /// provider and customer data, and ValorServicos with IssRetido are copied. Most optional
        /// value fields are marked unspecified, so they are omitted from the integrator XML.
        /// ValorLiquidoNfse is recomputed from the services value and the federal taxes.
        /// </summary>
        private void ConverteNfse(nfse_governancabrasil.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;

            // This first assignment only feeds the log line. Both configuration branches below
            // overwrite Numero.
            nfseDest.Numero = nfseOrig.Numero;
            nfsecomum.Log.WriteLine(nfseDest.Numero);
            string sNFseSubstituida = "";

            //Parametrizacao especifica
            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj))
            {   //O Sistema da Prefeitura esta enviando o numero completo, esta parametrizacao é para nao tratar o numero e utiliza-lo como esta na prefeitura
                // When the per-CNPJ parameter is set, the number and the replaced number are kept
                // exactly as the municipality sent them.
                nfseDest.Numero = nfseOrig.Numero;
                if (nfseOrig.NfseSubstituida != null)
                    sNFseSubstituida = nfseOrig.NfseSubstituida;
            }
            else
            {
                // Otherwise both numbers pass through retornaNumeroNfse. A null replaced number
                // leaves sNFseSubstituida empty, so the field is later set to null.
                nfseDest.Numero = Funcoes.FunGenericas.retornaNumeroNfse(nfseOrig.Numero);

                if (nfseOrig.NfseSubstituida != null)
                    sNFseSubstituida = Funcoes.FunGenericas.retornaNumeroNfse(nfseOrig.NfseSubstituida);
            }
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // 16/10/2020 Só envia caso tenha conteudo no campo
            if (!sNFseSubstituida.Equals(""))
                nfseDest.NfseSubstituida = sNFseSubstituida;
            else
                nfseDest.NfseSubstituida = null;
            // OutrasInformacoes is always cleared and never copied from the reply.
            nfseDest.OutrasInformacoes = null;

            // Only ValorLiquidoNfse is filled. It is recomputed as the services value minus the
            // specified PIS, COFINS, INSS, IR and CSLL, without ISS or discounts. Example: 1000 -
            // 6.5 - 30 = 963.5.
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                                                       - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                                                       - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                                                       - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                                                       - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                                                       - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // The CEP is converted with ToString because the integrator address type stores it
                // as a string.
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            //DeclaracaoPrestacaoServico
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico dInf = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            dInf.Rps = new nfsetipos.tcInfRps();
            if (nfseOrig.IdentificacaoRps != null)
            {
                dInf.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dInf.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                dInf.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                dInf.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            // The RPS status is always reported as 1 and no replaced RPS is given, whatever the
            // municipal reply contains.
            dInf.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            dInf.Rps.Status = 1;
            dInf.Rps.RpsSubstituido = null;

            dInf.Competencia = nfseOrig.Competencia;

            dInf.Servico = new nfsetipos.tcDadosServico();
            // Servico is dereferenced here without the null check used above, so a reply without
            // Servico throws from this point on.
            nfse_governancabrasil.tcDadosServico oSer = nfseOrig.Servico;
            nfsetipos.tcDadosServico dSer = dInf.Servico;

            if (oSer.Valores != null)
            {
                dInf.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_governancabrasil.tcValores oVal = oSer.Valores;
                nfsetipos.tcValoresDeclaracaoServico dVal = dSer.Valores;

                // Only ValorServicos and IssRetido come back. Every other value tag is marked
                // unspecified and omitted from the integrator XML.
                dVal.ValorServicos = oVal.ValorServicos;
                dVal.ValorDeducoesSpecified = false;
                dVal.ValorPisSpecified = false;
                dVal.ValorCofinsSpecified = false;
                dVal.ValorInssSpecified = false;
                dVal.ValorIrSpecified = false;
                dVal.ValorCsllSpecified = false;
                dVal.OutrasRetencoesSpecified = false;
                dVal.ValorIssSpecified = false;
                dVal.AliquotaSpecified = false;
                dVal.DescontoIncondicionadoSpecified = false;
                dVal.DescontoCondicionadoSpecified = false;
                dSer.IssRetido = oSer.Valores.IssRetido;
            }
            dSer.ResponsavelRetencaoSpecified = false;



            dSer.ItemListaServico = oSer.ItemListaServico;
            dSer.CodigoCnaeSpecified = oSer.CodigoCnaeSpecified;
            dSer.CodigoCnae = oSer.CodigoCnae;
            dSer.CodigoTributacaoMunicipio = oSer.CodigoTributacaoMunicipio;
            dSer.Discriminacao = oSer.Discriminacao;
            dSer.CodigoMunicipio = oSer.CodigoMunicipio;
            // The country code is a fixed string and is not read from the reply.
            dSer.CodigoPais = "1058";
            // Inverse of the NaturezaOperacao mapping used when sending: 1 and 2 give 1, 3 gives
            // 3, 4 gives 5, 5 gives 6, and 6 gives 7. Values outside 1 to 6 leave ExigibilidadeISS
            // unassigned.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1:
                case 2: dSer.ExigibilidadeISS = 1; break;
                case 3: dSer.ExigibilidadeISS = 3; break;
                case 4: dSer.ExigibilidadeISS = 5; break;
                case 5: dSer.ExigibilidadeISS = 6; break;
                case 6: dSer.ExigibilidadeISS = 7; break;
            }

            dSer.MunicipioIncidenciaSpecified = false;
            dSer.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                dInf.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dInf.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider is always reported as a CNPJ because the municipal type holds only
                // a Cnpj field.
                dInf.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                dInf.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                dInf.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            if (nfseOrig.TomadorServico != null)
            {
                dInf.Tomador = new nfsetipos.tcDadosTomador();
                dInf.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                dInf.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // A Cnpj choice maps to Cnpj and everything else becomes Cpf, mirroring the
                // customer mapping used when sending.
                dInf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_governancabrasil.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                dInf.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                dInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                dInf.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;

                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    dInf.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dInf.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    dInf.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    dInf.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    dInf.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    dInf.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    dInf.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    dInf.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    dInf.Tomador.Endereco.CodigoPaisSpecified = false;
                    dInf.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    dInf.Tomador.Contato = new nfsetipos.tcContato();
                    dInf.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    dInf.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }

            if (nfseOrig.IntermediarioServico != null)
            {
                dInf.Intermediario = new nfsetipos.tcDadosIntermediario();
                dInf.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                dInf.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dInf.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_governancabrasil.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
                dInf.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                dInf.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                dInf.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            // Construction data and the special regime are never returned. The Simples Nacional
            // flag is copied, and IncentivoFiscal takes the municipal IncentivadorCultural value.
            dInf.ConstrucaoCivil = null;
            dInf.RegimeEspecialTributacaoSpecified = false;
            dInf.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            dInf.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// Copies each message's code, text and correction in order. An empty array returns early
        /// and leaves dest.MensagemRetorno null, while a null source array throws.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_governancabrasil.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Copies the parallel Items and ItemsElementName choice arrays index by index. Scalar
        /// items are reused as they are and message lists are converted. An item of any other kind
        /// leaves a null entry with the enum's default name at that index.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_governancabrasil.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_governancabrasil.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_governancabrasil.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_governancabrasil.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_governancabrasil.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_governancabrasil.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }
            return dest;
        }

        /// <summary>
        /// Builds the municipal lot query. The CPF/CNPJ item goes into Cnpj together with the
        /// municipal registration and protocol.
        /// </summary>
        public nfse_governancabrasil.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_governancabrasil.ConsultarLoteRpsEnvio dest = new nfse_governancabrasil.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_governancabrasil.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Builds the municipal cancellation request.
        /// </summary>
        public nfse_governancabrasil.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_governancabrasil.CancelarNfseEnvio dest = new nfse_governancabrasil.CancelarNfseEnvio();
            dest.Pedido = new nfse_governancabrasil.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_governancabrasil.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_governancabrasil.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            // A non-blank per-CNPJ "CodigoCancelamento" setting overrides the code sent by the
            // integrator. Otherwise the integrator's numeric code is sent as a string.
            string CodigoCancelamento = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CodigoCancelamento");
            if (CodigoCancelamento.Trim() != "")
            {
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = CodigoCancelamento;
            }
            else
            {
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            }
            return dest;
        }

        /// <summary>
        /// Maps a typed cancellation reply to the integrator format. A message list is converted
        /// directly. A confirmation becomes a single NfseCancelamento with versao 2.00 and a mapped
        /// pedido, number and timestamp.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_governancabrasil.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_governancabrasil.tcCancelamentoNfse))
            {
                nfsetipos.RetCancelamento dRetCancelamento = new nfsetipos.RetCancelamento();
                dRetCancelamento.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                dRetCancelamento.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                dRetCancelamento.NfseCancelamento[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento dConf = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_governancabrasil.tcCancelamentoNfse oNfseCancelamento = (tcCancelamentoNfse)orig.Item;
                nfse_governancabrasil.tcConfirmacaoCancelamento oConf = oNfseCancelamento.Confirmacao;
                dConf.Pedido = new nfsetipos.tcPedidoCancelamento();
                dConf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                dConf.Pedido.InfPedidoCancelamento.Id = oConf.Pedido.InfPedidoCancelamento.id;
                // For ELDORADO_DO_SUL the returned code is fixed to 2. Otherwise the string is
                // parsed as sbyte, which throws when it is not an integer in the range -128 to
                // 127.
                if (oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == ELDORADO_DO_SUL)
                {
                    dConf.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;   // erro de codigo enviado na espécie, no 38 esta sendo longo
                }else
                    dConf.Pedido.InfPedidoCancelamento.CodigoCancelamento = sbyte.Parse(oConf.Pedido.InfPedidoCancelamento.CodigoCancelamento);

                // The code is always marked specified because both branches assign it.
                dConf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                // 25/07/2020 - Verifica configuração de numero da NFS-e da prefeitura para NÃO fazer tratamento/remoção de zeros a esquerda
                if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj))
                    dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                else
                    // Esta convertendo e retornando tudo sem zeros a esquerda para gerenciador
                    dConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Funcoes.FunGenericas.retornaNumeroNfse(oConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

                // The cancellation timestamp is copied without conversion.
                dConf.DataHora = oConf.DataHoraCancelamento;
                dRetCancelamento.NfseCancelamento[0].Confirmacao = dConf;

                dest.Item = dRetCancelamento;
            }
            return dest;
        }

        /// <summary>
        /// Only the provider and NumeroNfseInicial are sent. The end of the integrator's range is
        /// ignored, so a range query returns at most the first note.
        /// </summary>
        public nfse_governancabrasil.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_governancabrasil.ConsultarNfseEnvio dest = new nfse_governancabrasil.ConsultarNfseEnvio();
            dest.Prestador = new nfse_governancabrasil.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.NumeroNfse = orig.Faixa.NumeroNfseInicial;
            return dest;
        }

        /// <summary>
        /// Converts a message list, or only the first CompNfse of a returned list, into the
        /// integrator's range response. Further notes in the reply are dropped, and an empty
        /// CompNfse array throws on index 0.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_governancabrasil.ConsultarNfseResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ConsultarNfseRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                nfsetipos.tcCompNfse[] dCompNfse = new nfsetipos.tcCompNfse[1];
                dCompNfse[0] = new nfsetipos.tcCompNfse();
                nfse_governancabrasil.ConsultarNfseRespostaListaNfse oCompNfse = (nfse_governancabrasil.ConsultarNfseRespostaListaNfse)orig.Item;
                dCompNfse[0].Nfse = new nfsetipos.tcNfse();
                dCompNfse[0].Nfse.versao = "2.00";
                dCompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_governancabrasil.tcInfNfse oNfseOrig = oCompNfse.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse oNfseDest = dCompNfse[0].Nfse.InfNfse;
                ConverteNfse(oNfseOrig, oNfseDest);

                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = dCompNfse;
            }
            return dest;
        }

        /// <summary>
        /// Copies the provider, with the CPF/CNPJ item placed in Cnpj, and the RPS number, series
        /// and type into the municipal by-RPS query.
        /// </summary>
        public nfse_governancabrasil.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_governancabrasil.ConsultarNfseRpsEnvio dest = new nfse_governancabrasil.ConsultarNfseRpsEnvio();

            dest.Prestador = new nfse_governancabrasil.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            dest.IdentificacaoRps = new nfse_governancabrasil.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Maps the by-RPS reply. A message list is converted, and a single tcCompNfse is converted
        /// through ConverteNfse. Unlike the lot and range conversions, Nfse.versao is not set here.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_governancabrasil.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_governancabrasil.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_governancabrasil.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_governancabrasil.tcCompNfse))
            {
                nfsetipos.tcCompNfse dCompNfse = new nfsetipos.tcCompNfse();
                dCompNfse.Nfse = new nfsetipos.tcNfse();
                dCompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_governancabrasil.tcInfNfse oNfseOrig = ((nfse_governancabrasil.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse oNfseDest = dCompNfse.Nfse.InfNfse;
                ConverteNfse(oNfseOrig, oNfseDest);

                dest.Item = dCompNfse;
            }
            return dest;
        }

        /// <summary>
        /// Parses with decimal.TryParse under the current culture, which RetornaValor has already
        /// set to en-US. Failure is logged and returns 0, and callers treat 0 as "no value".
        /// </summary>
        private decimal ValidaValor(string psValor)
        {
            decimal iRetorno = 0;

            if (decimal.TryParse(psValor, out iRetorno))
            {
                return iRetorno;
            }
            else
            {
                nfsecomum.Log.WriteLine("ERRO: conversão complemento de RPS, valor: " + psValor);
                return 0;
            }
        }

        /// <summary>
        /// Accepts amounts written with either '.' or ',' as the decimal separator. The last
        /// separator found is taken as the decimal one, the text is rewritten into en-US form, and
        /// ValidaValor parses it under en-US.
        /// </summary>
        private decimal RetornaValor(string psValor)
        {
            char cSeparadorInteiro = ' ';
            int iPosicaoSeparador = 0;

            psValor = psValor.Trim();

            // encontra o último separador na string
            for (int i = (psValor.Length - 1); i >= 0; i--)
            {
                // Scans from the right, so in "1.234,56" the comma at index 5 is the separator. A
                // string without '.' or ',' keeps the space marker and is parsed unchanged.
                if (psValor[i] == '.' || psValor[i] == ',')
                {
                    cSeparadorInteiro = psValor[i];
                    iPosicaoSeparador = i;
                    break;
                }
            }

            nfsecomum.Log.WriteLine("CurrentCulture => " + System.Globalization.CultureInfo.CurrentCulture.DisplayName);
            // The thread's original culture is saved so the finally block can restore it even when
            // parsing throws. Other threads are unaffected.
            System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo novaCultura = new System.Globalization.CultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentCulture = novaCultura;
                // Example: "1.234,56" first becomes "1,234,56", then the comma at index 5 becomes
                // a dot, giving "1,234.56", which en-US parses as 1234.56. With a dot as the last
                // separator, "1,234.56" is passed through unchanged.
                if (cSeparadorInteiro == ',')
                {
                    psValor = psValor.Replace(".", ",");
                    StringBuilder sb = new StringBuilder(psValor);
                    sb.Remove(iPosicaoSeparador, 1).Insert(iPosicaoSeparador, ".");
                    psValor = sb.ToString();
                }
                return ValidaValor(psValor);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
    }
}
