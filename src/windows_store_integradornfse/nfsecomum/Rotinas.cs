/*
 * Two builders return ready-made XML responses as plain strings, each holding a single
 * MensagemRetorno with a code, a message and a correction.
 */
namespace nfsecomum
{
    // Respostas padrao do integrador
    public static class Rotinas
    {
        public static string LoteNaoProcessado()
        {
            return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo><Mensagem>Lote ainda não processado pela Prefeitura.</Mensagem><Correcao>Consulte o lote novamente mais tarde.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }

        /// <summary>
        /// operacao names the root element, so "CancelarNfse" yields CancelarNfseResposta. It is
        /// concatenated unescaped, so it must be a valid element name.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem><Correcao>Realize a operação no site da Prefeitura.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
