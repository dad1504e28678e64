/*
 * SOAP client proxies built on SoapHttpClientProtocol, which handles the HTTP request and the
 * envelope. Two binding classes split the remote operations: lot reception and cancellation go
 * through basic_INFSEGeracao, and the queries go through basic_INFSEConsultas. Each method sends
 * one string argument and returns the service's string result. The inherited Url property is the
 * endpoint, and it must be set before any call.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

// Proxies SOAP do web service Governança Brasil, como os gera uma referência web:
// cada operação recebe o XML do envio e devolve o XML da resposta, ambos como string.
namespace proxy_governancabrasil
{
    public static class Servico
    {
        /// <summary>
        /// Each SOAPAction is this prefix plus the contract and operation names, for example
        /// GERACAO + "RecepcionarLoteRps".
        /// </summary>
        public const string NAMESPACE = "http://tempuri.org/";
        public const string GERACAO = NAMESPACE + "INFSEGeracao/";
        public const string CONSULTAS = NAMESPACE + "INFSEConsultas/";
    }

    [WebServiceBinding(Name = "basic_INFSEGeracao", Namespace = Servico.NAMESPACE)]
    public class basic_INFSEGeracao : SoapHttpClientProtocol
    {
        [SoapDocumentMethod(Servico.GERACAO + "RecepcionarLoteRps", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string RecepcionarLoteRps(string xmlEnvio)
        {
            // Invoke finds the method by the name it is given, so the string must equal the C#
            // method name. Element 0 of the returned array is the return value, and a SOAP fault
            // surfaces as a SoapException.
            return (string)Invoke("RecepcionarLoteRps", new object[] { xmlEnvio })[0];
        }

        [SoapDocumentMethod(Servico.GERACAO + "CancelarNfse", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string CancelarNfse(string xmlEnvio)
        {
            return (string)Invoke("CancelarNfse", new object[] { xmlEnvio })[0];
        }
    }

    [WebServiceBinding(Name = "basic_INFSEConsultas", Namespace = Servico.NAMESPACE)]
    public class basic_INFSEConsultas : SoapHttpClientProtocol
    {
        [SoapDocumentMethod(Servico.CONSULTAS + "ConsultarSituacaoLoteRps", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string ConsultarSituacaoLoteRps(string xmlEnvio)
        {
            return (string)Invoke("ConsultarSituacaoLoteRps", new object[] { xmlEnvio })[0];
        }

        [SoapDocumentMethod(Servico.CONSULTAS + "ConsultarLoteRps", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string ConsultarLoteRps(string xmlEnvio)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { xmlEnvio })[0];
        }

        [SoapDocumentMethod(Servico.CONSULTAS + "ConsultarNfse", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string ConsultarNfse(string xmlEnvio)
        {
            return (string)Invoke("ConsultarNfse", new object[] { xmlEnvio })[0];
        }

        /// <summary>
        /// The remote operation is named ConsultarNfsePorRps, while the matching request type is
        /// ConsultarNfseRpsEnvio.
        /// </summary>
        [SoapDocumentMethod(Servico.CONSULTAS + "ConsultarNfsePorRps", RequestNamespace = Servico.NAMESPACE, ResponseNamespace = Servico.NAMESPACE)]
        public string ConsultarNfsePorRps(string xmlEnvio)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { xmlEnvio })[0];
        }
    }
}
