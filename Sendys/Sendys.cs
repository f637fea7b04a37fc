using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using KappsUtils;

namespace Sendys
{
    /// <summary>
    /// Sendys has no API: document types are read from its database (table TiposDocumento) and
    /// each document is posted as a SOAP request to the URL and SOAPAction of its kind.
    /// </summary>
    public static class Sendys
    {
        private static readonly XNamespace xSoap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>
        /// Classifies cAppUtils.sTipoDoc from its row in TiposDocumento: Tipo C, F, S or TA and
        /// Encomenda 1 for orders.
        /// </summary>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bInternos, out bool bStock, out bool bTransf, out string sMsg)
        {
            DataTable dtTipo = cDatabase.ERP_RunQryWithParams("SELECT Tipo, Encomenda FROM TiposDocumento WHERE Codigo = ?", out sMsg, cAppUtils.sTipoDoc);
            sCFType = dtTipo != null && dtTipo.Rows.Count > 0 ? dtTipo.Rows[0]["Tipo"].ToString().Trim().ToUpper() : "";
            bool bEncomenda = sCFType != "" && dtTipo.Rows[0]["Encomenda"].ToString() == "1";
            bEncomendas = (sCFType == "C" || sCFType == "F") && bEncomenda;
            bVendas = sCFType == "C" && !bEncomenda;
            bCompras = sCFType == "F" && !bEncomenda;
            bInternos = false;
            bStock = sCFType == "S";
            bTransf = sCFType == "TA";
            if (sMsg == "" && !bEncomendas && !bVendas && !bCompras && !bStock && !bTransf)
                sMsg = "Tipo de documento '" + cAppUtils.sTipoDoc + "' não existe no Sendys ou não é integrável";
        }

        public static void pDocVendas(DataTable dtLinhas, string sMoeda, string sRegimeIva, out string sMsg)
        {
            pDocumento(cAppUtils.WebRequestVendas, cAppUtils.SoapVendas, dtLinhas, sMoeda, sRegimeIva, out sMsg);
        }

        public static void pDocCompras(DataTable dtLinhas, string sMoeda, string sRegimeIva, out string sMsg)
        {
            pDocumento(cAppUtils.WebRequestCompras, cAppUtils.SoapCompras, dtLinhas, sMoeda, sRegimeIva, out sMsg);
        }

        public static void pEntradaStock(DataTable dtLinhas, string sMoeda, out string sMsg)
        {
            pDocumento(cAppUtils.WebRequestEntradaStock, cAppUtils.SoapEntradaStock, dtLinhas, sMoeda, null, out sMsg);
        }

        /// <summary>
        /// Transfer from WarehouseOut/LocationOut (sent on every line) to Warehouse/Location.
        /// </summary>
        public static void pTransferencia(DataTable dtLinhas, string sMoeda, out string sMsg)
        {
            pDocumento(cAppUtils.WebRequestTransferenciaStock, cAppUtils.SoapTransferenciaStock, dtLinhas, sMoeda, null, out sMsg);
        }

        /// <summary>
        /// Posts one count document of type sTipoDoc a header row, then marks the count's lines as
        /// synchronised.
        /// </summary>
        public static void pInventario(DataTable dtCab, DataTable dtLin, string sMoeda, string sTipoDoc, int iTipoContagem, ref string sMsg)
        {
            try
            {
                foreach (DataRow drCab in dtCab.Rows)
                {
                    XElement xDoc = new XElement("Documento", new XElement("Tipo", sTipoDoc), new XElement("Serie", cAppUtils.sSeccao), new XElement("Armazem", drCab["Warehouse"]), new XElement("Data", drCab["DocDate"]), new XElement("Moeda", sMoeda));
                    foreach (DataRow dr in dtLin.Rows)
                    {
                        xDoc.Add(new XElement("Linha", new XElement("Artigo", dr["Ref"]), new XElement("Armazem", dr["Warehouse"]), new XElement("Localizacao", dr["Location"]), new XElement("Lote", dr["Lot"]), new XElement("NumSerie", dr["SerialNumber"]), new XElement("Validade", dr["Validade"]), new XElement("Quantidade", pNumero(dr["Qty"]))));
                    }
                    pEnvia(cAppUtils.WebRequestInventario, cAppUtils.SoapInventario, xDoc, out sMsg);
                    if (sMsg != "") return;

                    // Count type 1 lines hang on the header's CabKey, the others on its Stamp.
                    cDatabase.ERP_RunQryWithParams("UPDATE u_Kapps_StockLines SET Syncr = 'S' WHERE " + (iTipoContagem == 1 ? "OrigStampHeader" : "InternalStampDoc") + " = ? AND Syncr <> 'S'", out sMsg, drCab[iTipoContagem == 1 ? "CabKey" : "Stamp"].ToString());
                    if (sMsg != "") return;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// One document of type sTipoDoc and series sSeccao, with currency and, for customer and
        /// supplier documents, entity and VAT regime; the unit goes with each line only when
        /// SendysIntegraUnidade is on. The lines are marked integrated once the service answers.
        /// </summary>
        private static void pDocumento(string sUrl, string sSoapAction, DataTable dtLinhas, string sMoeda, string sRegimeIva, out string sMsg)
        {
            sMsg = "";
            try
            {
                DataRow drCab = dtLinhas.Rows[0];
                XElement xDoc = new XElement("Documento", new XElement("Tipo", cAppUtils.sTipoDoc), new XElement("Serie", cAppUtils.sSeccao), new XElement("DocExterno", drCab["ExternalDocNum"]), new XElement("Moeda", sMoeda));
                if (sRegimeIva != null) xDoc.Add(new XElement("TipoEntidade", drCab["EntityType"]), new XElement("Entidade", drCab["EntityNumber"]), new XElement("RegimeIva", sRegimeIva));

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    XElement xLinha = new XElement("Linha", new XElement("Artigo", dr["Ref"]), new XElement("Descricao", dr["Description"]), new XElement("Quantidade", pNumero(dr["Qty"])), new XElement("Armazem", dr["Warehouse"]), new XElement("Localizacao", dr["Location"]), new XElement("ArmazemOrigem", dr["WarehouseOut"]), new XElement("LocalizacaoOrigem", dr["LocationOut"]), new XElement("Lote", dr["Lot"]), new XElement("NumSerie", dr["Serial"]), new XElement("Validade", dr["Validade"]), new XElement("Preco", pNumero(dr["UnitPrice"])));
                    if (cAppUtils.SendysIntegraUnidade) xLinha.Add(new XElement("Unidade", dr["QtyUM"]));
                    if (dr["StampBi"].ToString() != "") xLinha.Add(new XElement("DocOrigem", dr["StampBo"]), new XElement("LinhaOrigem", dr["StampBi"]));
                    xDoc.Add(xLinha);
                }

                pEnvia(sUrl, sSoapAction, xDoc, out sMsg);
                if (sMsg != "") return;

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    cDatabase.ERP_RunQryWithParams("UPDATE u_Kapps_DossierLin SET Integrada = 'S' WHERE StampLin = ?", out sMsg, dr["StampLin"].ToString());
                    if (sMsg != "") return;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// Posts the document in a SOAP envelope; the service answers with the document's number.
        /// A SOAP fault, or a service that does not answer, leaves its reason in sMsg.
        /// </summary>
        private static void pEnvia(string sUrl, string sSoapAction, XElement xDocumento, out string sMsg)
        {
            HttpWebRequest oPedido = (HttpWebRequest)WebRequest.Create(sUrl);
            oPedido.Method = "POST";
            oPedido.ContentType = "text/xml; charset=utf-8";
            oPedido.Headers.Add("SOAPAction", sSoapAction);
            byte[] aCorpo = Encoding.UTF8.GetBytes(new XElement(xSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", xSoap), new XElement(xSoap + "Body", xDocumento)).ToString());
            using (Stream oCorpo = oPedido.GetRequestStream())
            {
                oCorpo.Write(aCorpo, 0, aCorpo.Length);
            }

            WebResponse oResposta;
            try
            {
                oResposta = oPedido.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A SOAP fault comes with an HTTP error status.
                oResposta = ex.Response;
            }

            XDocument xResposta;
            using (oResposta)
            using (Stream oLeitura = oResposta.GetResponseStream())
            {
                xResposta = XDocument.Load(oLeitura);
            }

            XElement xFalha = xResposta.Descendants(xSoap + "Fault").FirstOrDefault();
            if (xFalha != null) sMsg = "Erro do serviço Sendys: " + (string)xFalha.Element("faultstring");
            else sMsg = xResposta.Descendants("Numero").Any() ? "" : "Resposta do serviço Sendys sem número de documento";
        }

        private static double pNumero(object oValor)
        {
            return oValor == DBNull.Value ? 0 : Convert.ToDouble(oValor, CultureInfo.InvariantCulture);
        }
    }
}
