// Substituto do web service de NFS-e Governança Brasil (ABRASF 1.0) para testes e ensaios.
// Não é o serviço real: guarda lotes e NFS-e em memória, cada servidor iniciado com o seu estado.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace stub_governancabrasil
{
    public static class Servidor
    {
        public static HttpListener Inicia(string url, double atrasoSegundos)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
            ouvinte.Start();
            Estado estado = new Estado { Atraso = atrasoSegundos };
            Thread laco = new Thread(() =>
            {
                try
                {
                    while (ouvinte.IsListening)
                    {
                        HttpListenerContext contexto = ouvinte.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => estado.Atende(contexto));
                    }
                }
                catch (Exception)
                {
                    // Stop ou Close do ouvinte
                }
            });
            laco.IsBackground = true;
            laco.Start();
            return ouvinte;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: governancabrasil.exe URL [ATRASO_SEGUNDOS], ex.: http://127.0.0.1:8085/NFSEWS/Services.svc 5");
                return;
            }
            double atraso = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            Inicia(args[0], atraso);
            Console.WriteLine("Substituto do Governança Brasil ouvindo em " + args[0] + ", lotes processados após " + atraso.ToString(CultureInfo.InvariantCulture) + " s");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    class Lote
    {
        public string Protocolo, NumeroLote, Cnpj;
        public DateTime Recebido;
        public XElement LoteRps;
        public bool Processado;
        public List<XElement> Erros = new List<XElement>();
        public List<Nota> Notas = new List<Nota>();
    }

    class Nota
    {
        public string Numero, Cnpj, Chave;
        public XElement CompNfse;
        public bool Cancelada;
    }

    class Estado
    {
        static readonly XNamespace NS = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace TEMPURI = "http://tempuri.org/";
        public double Atraso;
        readonly List<Lote> lotes = new List<Lote>();
        readonly List<Nota> notas = new List<Nota>();
        int ultimoProtocolo;
        long ultimaNota;

        public void Atende(HttpListenerContext contexto)
        {
            int status = 500;
            XElement corpo;
            try
            {
                XElement operacao = XDocument.Load(contexto.Request.InputStream).Descendants(SOAP + "Body").Elements().First();
                string nome = operacao.Name.LocalName;
                string envio = (string)operacao.Elements().FirstOrDefault(e => e.Name.LocalName == "xmlEnvio") ?? "";
                XElement resposta;
                lock (lotes)
                {
                    resposta = Executa(nome, envio);
                }
                corpo = resposta == null ? Falha("Client", "Operação desconhecida: " + nome)
                    : new XElement(TEMPURI + (nome + "Response"), new XElement(TEMPURI + (nome + "Result"), resposta.ToString(SaveOptions.DisableFormatting)));
                if (resposta != null)
                    status = 200;
            }
            catch (Exception ex)
            {
                corpo = Falha("Server", ex.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "s", SOAP), new XElement(SOAP + "Body", corpo)).ToString(SaveOptions.DisableFormatting));
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
            catch (Exception)
            {
                // o cliente desistiu da conexão
            }
        }

        static XElement Falha(string codigo, string mensagem)
        {
            return new XElement(SOAP + "Fault", new XElement("faultcode", "s:" + codigo), new XElement("faultstring", mensagem));
        }

        XElement Executa(string operacao, string texto)
        {
            foreach (Lote lote in lotes.Where(l => !l.Processado && (DateTime.Now - l.Recebido).TotalSeconds >= Atraso))
                Processa(lote);
            switch (operacao)
            {
                case "RecepcionarLoteRps": return Recepciona(texto);
                case "CancelarNfse": return Cancela(texto);
                case "ConsultarSituacaoLoteRps": return ConsultaLote(XElement.Parse(texto), true);
                case "ConsultarLoteRps": return ConsultaLote(XElement.Parse(texto), false);
                case "ConsultarNfse": return ConsultaNfse(XElement.Parse(texto));
                case "ConsultarNfsePorRps": return ConsultaPorRps(XElement.Parse(texto));
                default: return null;
            }
        }

        XElement Recepciona(string texto)
        {
            const string R = "EnviarLoteRpsResposta";
            XElement lote = F(XElement.Parse(texto), "LoteRps");
            if (V(lote, "Cnpj") == "")
                return Erro(R, "E46", "CNPJ do prestador não informado.", "Informe o CNPJ do prestador.");
            if (V(lote, "InscricaoMunicipal") == "")
                return Erro(R, "E50", "Inscrição Municipal do prestador não informada.", "Informe a Inscrição Municipal do prestador.");
            if (!AssinaturaValida(texto))
                return ErroAssinatura(R);
            Lote novo = new Lote { Protocolo = (++ultimoProtocolo).ToString(), NumeroLote = V(lote, "NumeroLote"), Cnpj = V(lote, "Cnpj"), Recebido = DateTime.Now, LoteRps = lote };
            lotes.Add(novo);
            return new XElement(NS + R, new XElement(NS + "NumeroLote", novo.NumeroLote),
                new XElement(NS + "DataRecebimento", Data(novo.Recebido)), new XElement(NS + "Protocolo", novo.Protocolo));
        }

        void Processa(Lote lote)
        {
            lote.Processado = true;
            List<XElement> infs = lote.LoteRps.Descendants().Where(e => e.Name.LocalName == "InfRps").ToList();
            HashSet<string> chaves = new HashSet<string>();
            foreach (XElement inf in infs)
            {
                XElement rps = F(inf, "IdentificacaoRps");
                string chave = Chave(lote.Cnpj, rps);
                if (!chaves.Add(chave) || notas.Any(n => n.Chave == chave))
                    lote.Erros.Add(Mensagem("E10", "RPS já informado. RPS número " + V(rps, "Numero") + ", série " + V(rps, "Serie") + ", tipo " + V(rps, "Tipo") + ".",
                        "Já existe um RPS do prestador com o mesmo número, série e tipo."));
            }
            if (lote.Erros.Count > 0)
                return;
            foreach (XElement inf in infs)
            {
                string numero = DateTime.Now.Year.ToString("D4") + (++ultimaNota).ToString("D11");
                string dataRps = V(inf, "DataEmissao");
                dataRps = dataRps.Length > 19 ? dataRps.Substring(0, 19) : dataRps;
                XElement infNfse = new XElement(NS + "InfNfse", new XAttribute("id", "nfse" + numero),
                    new XElement(NS + "Numero", numero),
                    new XElement(NS + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()),
                    new XElement(NS + "DataEmissao", Data(DateTime.Now)),
                    Copia(F(inf, "IdentificacaoRps")),
                    new XElement(NS + "DataEmissaoRps", dataRps),
                    Copia(F(inf, "NaturezaOperacao")),
                    Copia(F(inf, "OptanteSimplesNacional")),
                    Copia(F(inf, "IncentivadorCultural")),
                    new XElement(NS + "Competencia", dataRps),
                    Copia(F(inf, "Servico")),
                    new XElement(NS + "PrestadorServico", Copia(F(inf, "Prestador"), "IdentificacaoPrestador")),
                    Copia(F(inf, "Tomador"), "TomadorServico"));
                Nota nota = new Nota { Numero = numero, Cnpj = lote.Cnpj, Chave = Chave(lote.Cnpj, F(inf, "IdentificacaoRps")), CompNfse = new XElement(NS + "CompNfse", new XElement(NS + "Nfse", infNfse)) };
                notas.Add(nota);
                lote.Notas.Add(nota);
            }
        }

        XElement ConsultaLote(XElement envio, bool situacao)
        {
            string R = situacao ? "ConsultarSituacaoLoteRpsResposta" : "ConsultarLoteRpsResposta";
            Lote lote = lotes.FirstOrDefault(l => l.Protocolo == V(envio, "Protocolo") && l.Cnpj == V(envio, "Prestador", "Cnpj"));
            if (lote == null)
                return Erro(R, "E86", "Protocolo de recebimento do lote inexistente na base de dados.", "Informe o protocolo correto do lote enviado.");
            if (situacao)
                return new XElement(NS + R, new XElement(NS + "NumeroLote", lote.NumeroLote),
                    new XElement(NS + "Situacao", !lote.Processado ? 2 : lote.Erros.Count > 0 ? 3 : 4));
            if (!lote.Processado)
                return Erro(R, "CE95", "Lote aguardando processamento", "O lote foi recebido, mas ainda não foi processado.");
            if (lote.Erros.Count > 0)
                return new XElement(NS + R, new XElement(NS + "ListaMensagemRetorno", lote.Erros.Select(e => new XElement(e))));
            return new XElement(NS + R, new XElement(NS + "ListaNfse", lote.Notas.Select(n => new XElement(n.CompNfse))));
        }

        XElement ConsultaPorRps(XElement envio)
        {
            string chave = Chave(V(envio, "Prestador", "Cnpj"), F(envio, "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.Chave == chave);
            if (nota == null)
                return Erro("ConsultarNfseRpsResposta", "E4", "Esse RPS não existe na base de dados.", "Envie o RPS para conversão em NFS-e.");
            return new XElement(NS + "ConsultarNfseRpsResposta", new XElement(nota.CompNfse));
        }

        XElement ConsultaNfse(XElement envio)
        {
            string cnpj = V(envio, "Prestador", "Cnpj");
            string numero = V(envio, "NumeroNfse");
            if (cnpj == "")
                return Erro("ConsultarNfseResposta", "E46", "CNPJ do prestador não informado.", "Informe o CNPJ do prestador.");
            return new XElement(NS + "ConsultarNfseResposta", new XElement(NS + "ListaNfse",
                notas.Where(n => n.Cnpj == cnpj && MesmoNumero(n.Numero, numero)).Select(n => new XElement(n.CompNfse))));
        }

        XElement Cancela(string texto)
        {
            const string R = "CancelarNfseResposta";
            XElement inf = F(XElement.Parse(texto), "Pedido", "InfPedidoCancelamento");
            XElement nfse = F(inf, "IdentificacaoNfse");
            if (!AssinaturaValida(texto))
                return ErroAssinatura(R);
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == V(nfse, "Cnpj") && MesmoNumero(n.Numero, V(nfse, "Numero")));
            if (nota == null)
                return Erro(R, "E78", "NFS-e inexistente na base de dados para o prestador.", "Confira o número da NFS-e e o CNPJ do prestador.");
            if (nota.Cancelada)
                return Erro(R, "E79", "Essa NFS-e já está cancelada.", "Confira o número da NFS-e a cancelar.");
            nota.Cancelada = true;
            return new XElement(NS + R, new XElement(NS + "Cancelamento", new XElement(NS + "Confirmacao",
                new XElement(NS + "Pedido", new XElement(NS + "InfPedidoCancelamento", inf.Attribute("id"),
                    new XElement(NS + "IdentificacaoNfse", new XElement(NS + "Numero", nota.Numero),
                        Copia(F(nfse, "Cnpj")), Copia(F(nfse, "InscricaoMunicipal")), Copia(F(nfse, "CodigoMunicipio"))),
                    Copia(F(inf, "CodigoCancelamento")))),
                new XElement(NS + "DataHora", Data(DateTime.Now)))));
        }

        // Confere toda assinatura XMLDSig do documento (a do LoteRps ou a do pedido de cancelamento).
        static bool AssinaturaValida(string texto)
        {
            try
            {
                XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
                documento.LoadXml(texto);
                foreach (XmlElement assinatura in documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
                {
                    SignedXml assinado = new SignedXml(documento);
                    assinado.LoadXml(assinatura);
                    if (!assinado.CheckSignature())
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static XElement ErroAssinatura(string raiz)
        {
            return Erro(raiz, "E170", "Assinatura digital inválida.", "Assine o XML com um certificado válido e não o altere depois.");
        }

        static string Chave(string cnpj, XElement rps)
        {
            return cnpj + "|" + V(rps, "Numero") + "|" + V(rps, "Serie") + "|" + V(rps, "Tipo");
        }

        // O número pedido vem completo (ano + 11 dígitos) ou curto, sem o ano.
        static bool MesmoNumero(string completo, string pedido)
        {
            long curto;
            return pedido == completo || (pedido.Length <= 11 && long.TryParse(pedido, out curto) && curto == long.Parse(completo.Substring(4)));
        }

        static string Data(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(NS + "MensagemRetorno", new XElement(NS + "Codigo", codigo),
                new XElement(NS + "Mensagem", mensagem), new XElement(NS + "Correcao", correcao));
        }

        static XElement Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(NS + raiz, new XElement(NS + "ListaMensagemRetorno", Mensagem(codigo, mensagem, correcao)));
        }

        static XElement F(XElement elemento, params string[] nomes)
        {
            foreach (string nome in nomes)
                elemento = elemento?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);
            return elemento;
        }

        static string V(XElement elemento, params string[] nomes)
        {
            XElement achado = F(elemento, nomes);
            return achado == null ? "" : achado.Value.Trim();
        }

        // Copia um elemento recebido (sem namespace) para o namespace do serviço.
        static XElement Copia(XElement elemento, string nome = null)
        {
            if (elemento == null)
                return null;
            return new XElement(NS + (nome ?? elemento.Name.LocalName), elemento.Attributes().Where(a => !a.IsNamespaceDeclaration),
                elemento.Nodes().Select(n => n is XElement filho ? Copia(filho) : n));
        }
    }
}
