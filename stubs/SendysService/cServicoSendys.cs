// STAND-IN for the Sendys web services: not vendor code, written from the adapter's calls only. A
// small HTTP service on the address and port given to it. Each POST carries a SOAP envelope with
// one <Documento> (header values and <Linha> elements named as the fields of the core's documents
// and lines); it is kept in the in-memory core (stubs/ErpStubCore) with its SOAPAction as module
// and its path as header value "Caminho", and answered with <Numero>, or with a SOAP fault when the
// core refuses it. Start: dotnet run --project stubs/SendysService -- ADDRESS PORT [TYPE ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ErpStubCore;

namespace SendysService
{
    public static class cServicoSendys
    {
        public static readonly cMotorErp Motor = new cMotorErp();
        private static readonly XNamespace xSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static HttpListener oOuvinte;

        public static void Main(string[] args)
        {
            foreach (string sTipo in args.Skip(2)) Motor.TiposDoc[sTipo] = new cTipoDoc { Codigo = sTipo };
            Inicia(args[0], int.Parse(args[1]));
            Console.WriteLine("Serviço Sendys em http://" + args[0] + ":" + args[1] + "/ (Ctrl+C termina)");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Inicia(string sEndereco, int iPorta)
        {
            oOuvinte = new HttpListener();
            oOuvinte.Prefixes.Add("http://" + sEndereco + ":" + iPorta + "/");
            oOuvinte.Start();
            new Thread(pAtende) { IsBackground = true }.Start();
        }

        private static void pAtende()
        {
            while (true)
            {
                HttpListenerContext oContexto = oOuvinte.GetContext();
                XElement xResposta;
                try
                {
                    XElement xDoc = XDocument.Load(oContexto.Request.InputStream).Descendants("Documento").Single();
                    cDocumento oDoc = new cDocumento { Modulo = oContexto.Request.Headers["SOAPAction"] ?? "" };
                    oDoc.Cabecalho["Caminho"] = oContexto.Request.Url.AbsolutePath;
                    pPreenche(oDoc, xDoc, oDoc.Cabecalho);
                    foreach (XElement xLinha in xDoc.Elements("Linha"))
                    {
                        cLinha oLinha = new cLinha();
                        pPreenche(oLinha, xLinha, null);
                        oDoc.Linhas.Add(oLinha);
                    }

                    string sErro;
                    lock (Motor)
                    {
                        if (!Motor.Grava(oDoc, out sErro)) throw new InvalidOperationException(sErro);
                    }
                    xResposta = new XElement("Resultado", new XElement("Numero", oDoc.Numero));
                }
                catch (Exception ex)
                {
                    oContexto.Response.StatusCode = 500;
                    xResposta = new XElement(xSoap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
                }

                byte[] aCorpo = Encoding.UTF8.GetBytes(new XElement(xSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", xSoap), new XElement(xSoap + "Body", xResposta)).ToString());
                oContexto.Response.ContentType = "text/xml; charset=utf-8";
                oContexto.Response.OutputStream.Write(aCorpo, 0, aCorpo.Length);
                oContexto.Response.Close();
            }
        }

        /// <summary>
        /// Sets each field named by a child element; other values go to dOutros.
        /// </summary>
        private static void pPreenche(object oAlvo, XElement xOrigem, Dictionary<string, string> dOutros)
        {
            foreach (XElement xCampo in xOrigem.Elements().Where(x => x.Name != "Linha"))
            {
                FieldInfo oCampo = oAlvo.GetType().GetField(xCampo.Name.LocalName);
                if (oCampo == null) dOutros[xCampo.Name.LocalName] = xCampo.Value;
                else if (oCampo.FieldType == typeof(double)) oCampo.SetValue(oAlvo, XmlConvert.ToDouble(xCampo.Value));
                else oCampo.SetValue(oAlvo, xCampo.Value);
            }
        }
    }
}
