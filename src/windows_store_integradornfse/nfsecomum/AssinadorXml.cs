/*
 * Signs an XML document in place with a certificate's private key. Each element carrying the given
 * tag gets its own RSA-SHA1 signature whose reference points at that element's id attribute. The
 * signature is appended either to the element's parent or to the destination element with the same
 * index.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        // Assina (XMLDSig, RSA-SHA1) cada elemento "tag" pela referencia ao seu atributo id e
        // acrescenta a Signature ao elemento pai. Nulos, atributoId vale "id" e tagDestino o pai do elemento.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagDestino, ref XmlDocument xml)
        {
            XmlNodeList elementos = xml.GetElementsByTagName(tag);
            // The i-th signature goes to the i-th tagDestino element, so the document needs at
            // least as many of those elements as of tag; otherwise indexing yields null.
            for (int i = 0; i < elementos.Count; i++)
            {
                XmlElement elemento = (XmlElement)elementos[i];
                SignedXml assinatura = new SignedXml(xml);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId ?? "id"));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                // The enveloped transform leaves any Signature inside the referenced subtree out
                // of the digest.
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.KeyInfo = keyInfo;
                assinatura.ComputeSignature();

                XmlNode destino = tagDestino == null ? elemento.ParentNode : xml.GetElementsByTagName(tagDestino)[i];
                // ImportNode is needed because AppendChild only accepts nodes owned by xml.
                destino.AppendChild(xml.ImportNode(assinatura.GetXml(), true));
            }
        }
    }
}
