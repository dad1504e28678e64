using System;
using System.IO;
using System.Xml.Linq;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Valor do campo configurado para o prestador (CNPJ) no integrador.config, "" quando nao ha
        public static string BuscaComplementosConfigurador(string cnpj, string campo)
        {
            XDocument config = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.config"));
            foreach (XElement prestador in config.Root.Elements("Prestador"))
            {
                if ((string)prestador.Attribute("Cnpj") == cnpj && prestador.Element(campo) != null)
                    return prestador.Element(campo).Value;
            }
            return "";
        }

        // Indica se o numero da NFS-e deve ser mantido como a Prefeitura o envia
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").Trim().ToUpper().Equals("SIM");
        }

        // Numero da NFS-e sem zeros a esquerda e, quando tem mais de 11 digitos, sem o ano que o precede
        public static string retornaNumeroNfse(string numero)
        {
            numero = numero.Trim();
            return long.Parse(numero.Length > 11 ? numero.Substring(4) : numero).ToString();
        }

        // Valor do campo do complemento da RPS informada, "" quando nao ha
        public static string BuscaCampoComplementoRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, sbyte tipo)
        {
            if (envio.ComplementoLote.ComplementoRps == null)
                return "";
            foreach (nfsetipos.tcComplementoRps complemento in envio.ComplementoLote.ComplementoRps)
            {
                nfsetipos.tcIdentificacaoRps rps = complemento.IdentificacaoRps;
                if (rps.Numero == numero && rps.Serie == serie && rps.Tipo == tipo && complemento.Campo != null)
                {
                    foreach (nfsetipos.tcCampoComplemento item in complemento.Campo)
                    {
                        if (item.Nome == campo)
                            return item.Valor;
                    }
                }
            }
            return "";
        }
    }
}
