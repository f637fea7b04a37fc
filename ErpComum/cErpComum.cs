using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ErpStubCore;
using KappsUtils;

namespace ErpComum
{
    /// <summary>
    /// What the API adapters (Primavera V9/V10, Eticadata 19, Sage 100c, Sage 50c) do alike, linked
    /// into each of them: API lines from the lines MainWindow reads, and marking what was posted.
    /// </summary>
    internal static class cErpComum
    {
        /// <summary>
        /// One API line a picked line. A line with a StampBi is linked to that line of source
        /// document StampBo when bLigaOrigem; WarehouseOut/LocationOut are where a transfer leaves.
        /// </summary>
        public static cLinha pLinha(DataRow dr, bool bLigaOrigem)
        {
            cLinha oLinha = new cLinha { Artigo = dr["Ref"].ToString(), Descricao = dr["Description"].ToString(), Quantidade = pNumero(dr["Qty"]), Unidade = dr["QtyUM"].ToString(), Armazem = dr["Warehouse"].ToString(), Localizacao = dr["Location"].ToString(), ArmazemOrigem = dr["WarehouseOut"].ToString(), LocalizacaoOrigem = dr["LocationOut"].ToString(), Lote = dr["Lot"].ToString(), NumSerie = dr["Serial"].ToString(), Validade = dr["Validade"].ToString(), Preco = pNumero(dr["UnitPrice"]) };
            if (bLigaOrigem && dr["StampBi"].ToString() != "")
            {
                oLinha.DocOrigem = dr["StampBo"].ToString();
                oLinha.LinhaOrigem = dr["StampBi"].ToString();
            }
            return oLinha;
        }

        /// <summary>
        /// A sales (V) or purchase (C) type: letter C or F, with orders apart from the rest.
        /// </summary>
        public static void pTipoComercial(cTipoDoc oTipo, out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras)
        {
            sCFType = oTipo.Modulo == "V" ? "C" : "F";
            bEncomendas = oTipo.Encomenda;
            bVendas = sCFType == "C" && !oTipo.Encomenda;
            bCompras = sCFType == "F" && !oTipo.Encomenda;
        }

        public static List<cLinha> pLinhasContagem(DataTable dtLin)
        {
            List<cLinha> lLinhas = new List<cLinha>();
            foreach (DataRow dr in dtLin.Rows)
            {
                lLinhas.Add(new cLinha { Artigo = dr["Ref"].ToString(), Armazem = dr["Warehouse"].ToString(), Localizacao = dr["Location"].ToString(), Lote = dr["Lot"].ToString(), NumSerie = dr["SerialNumber"].ToString(), Validade = dr["Validade"].ToString(), Quantidade = pNumero(dr["Qty"]) });
            }
            return lLinhas;
        }

        public static void pMarcaIntegradas(DataTable dtLinhas, out string sMsg)
        {
            sMsg = "";
            foreach (DataRow dr in dtLinhas.Rows)
            {
                cDatabase.ERP_RunQryWithParams("UPDATE u_Kapps_DossierLin SET Integrada = 'S' WHERE StampLin = ?", out sMsg, dr["StampLin"].ToString());
                if (sMsg != "") return;
            }
        }

        /// <summary>
        /// Posts one count document a header row, of type sTipoDoc in series sSerie with the header
        /// values given, then marks the count's lines synchronised: count type 1 lines hang on the
        /// header's CabKey, the others on its Stamp.
        /// </summary>
        public static void pInventario(cMotorErp oMotor, DataTable dtCab, DataTable dtLin, string sTipoDoc, string sSerie, Dictionary<string, string> dCabecalho, int iTipoContagem, ref string sMsg)
        {
            try
            {
                foreach (DataRow drCab in dtCab.Rows)
                {
                    cDocumento oDoc = new cDocumento { Modulo = "S", Tipo = sTipoDoc, Serie = sSerie, Armazem = drCab["Warehouse"].ToString(), Data = drCab["DocDate"].ToString(), Cabecalho = new Dictionary<string, string>(dCabecalho) };
                    oDoc.Linhas.AddRange(pLinhasContagem(dtLin));
                    if (!oMotor.Grava(oDoc, out sMsg)) return;

                    cDatabase.ERP_RunQryWithParams("UPDATE u_Kapps_StockLines SET Syncr = 'S' WHERE " + (iTipoContagem == 1 ? "OrigStampHeader" : "InternalStampDoc") + " = ? AND Syncr <> 'S'", out sMsg, drCab[iTipoContagem == 1 ? "CabKey" : "Stamp"].ToString());
                    if (sMsg != "") return;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        public static double pNumero(object oValor)
        {
            return oValor == DBNull.Value ? 0 : Convert.ToDouble(oValor, CultureInfo.InvariantCulture);
        }
    }
}
