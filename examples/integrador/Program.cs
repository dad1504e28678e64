/*
 * Command-line front end that creates one plugin and picks an operation from the first argument.
 * It reads the request envelope file named by the second argument into the matching nfsetipos
 * type, calls the plugin with the URL and an optional certificate, and prints the plugin's ref
 * resposta text to standard output. The argument count decides whether a certificate file and
 * password follow. Malformed calls go to Uso, which writes the syntax to standard error and
 * returns exit code 1.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace integrador
{
    // A parte do integrador: cria o plugin, le o envio padrao (envelope Beltaro*), chama a operacao e mostra a resposta
    public class Program
    {
        public static int Main(string[] args)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_governancabrasil();
            string resposta = "";
            // The two informational commands are checked before the argument-count rule below,
            // because they need no file, URL or certificate.
            if (args.Length == 1 && args[0] == "Versao")
            {
                string producao = "", homologacao = "";
                plugin.Versao(ref resposta);
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine(resposta + Environment.NewLine + producao + Environment.NewLine + homologacao);
                return 0;
            }
            if (args.Length == 2 && args[0] == "ConverteNumeroNfse")
            {
                Console.WriteLine(plugin.converteNumeroNfse(args[1]));
                return 0;
            }

            // no envio sincrono, tentativas e intervalo vem antes do certificado
            int posicaoCertificado = args.Length > 0 && args[0] == "EnviarLoteRpsSincrono" ? 5 : 3;
            if (args.Length != posicaoCertificado && args.Length != posicaoCertificado + 2)
                return Uso();
            // The certificate is opened only when the optional file and password pair is present;
            // otherwise null is passed to the operation. A wrong password or an unreadable file
            // throws while the certificate is being built.
            X509Certificate2 certificado = args.Length > posicaoCertificado ? new X509Certificate2(args[posicaoCertificado], args[posicaoCertificado + 1]) : null;
            string arquivo = args[1];
            string url = args[2];

            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // int.Parse throws FormatException on a non-numeric tentativas or intervalo,
                    // so the program ends with an unhandled exception rather than through Uso.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, int.Parse(args[3]), int.Parse(args[4]), ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta);
                    break;
                default:
                    return Uso();
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// The using block closes the file once the object is built. Malformed XML, or a root
        /// element that does not match T, makes Deserialize throw InvalidOperationException.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private static int Uso()
        {
            Console.Error.WriteLine("uso: integrador Versao");
            Console.Error.WriteLine("     integrador ConverteNumeroNfse <numero>");
            Console.Error.WriteLine("     integrador EnviarLoteRps|ConsultarLoteRps|CancelarNfse|ConsultarNfse|ConsultarNfseRps <envio.xml> <url> [certificado.pfx senha]");
            Console.Error.WriteLine("     integrador EnviarLoteRpsSincrono <envio.xml> <url> <tentativas> <intervalo> [certificado.pfx senha]");
            return 1;
        }
    }
}
