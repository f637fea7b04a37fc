using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ErpComum;
using ErpStubCore;
using KappsUtils;
using Sage50cApi;

namespace Sage50c
{
    public static class Sage50c
    {
        /// <summary>
        /// Opens company CODIGO_EMPRESA on platform iPlataforma; Sage 50c takes no ERP user.
        /// </summary>
        public static bool pInitAPI(out string sMsg)
        {
            sMsg = "";
            try
            {
                return cMotorSage50c.Abre(cAppUtils.CODIGO_EMPRESA, cAppUtils.iPlataforma, out sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        public static void pDisposeAPI()
        {
            cMotorSage50c.Motor.FechaEmpresa();
        }

        /// <summary>
        /// Classifies cAppUtils.sTipoDoc from its definition in the ERP: sales C, purchases F,
        /// stock S.
        /// </summary>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bCompras, out bool bStock, out string sMsg)
        {
            cTipoDoc oTipo = cMotorSage50c.Motor.TipoDoc(cAppUtils.sTipoDoc);
            string sModulo = oTipo == null ? "" : oTipo.Modulo;
            bVendas = sModulo == "V";
            bCompras = sModulo == "C";
            bStock = sModulo == "S";
            sCFType = bVendas ? "C" : bCompras ? "F" : bStock ? "S" : "";
            sMsg = sCFType == "" ? "Tipo de documento '" + cAppUtils.sTipoDoc + "' não existe no ERP ou não é integrável" : "";
        }

        /// <summary>
        /// Posts a customer or supplier document in series sLote; when the run closes its source
        /// documents (sFecha "F"), each one gets the state sEstadoFecharDoc.
        /// </summary>
        public static void pDocumentos(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sMoeda, string sLote, string sEstadoFecharDoc, out string sMsg)
        {
            if (!pDocumento(cAppUtils.sCFType.ToUpper() == "F" ? "C" : "V", dtLinhas, new[] { sCabField1, sCabField2, sCabField3 }, sMoeda, sLote, out sMsg) || cAppUtils.sFecha != "F") return;

            foreach (string sDocOrigem in dtLinhas.Rows.Cast<DataRow>().Select(dr => dr["StampBo"].ToString()).Where(s => s != "").Distinct())
            {
                cMotorSage50c.DefineEstado(sDocOrigem, sEstadoFecharDoc);
            }
        }

        public static void pDocStock(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sMoeda, string sLote, out string sMsg)
        {
            pDocumento("S", dtLinhas, new[] { sCabField1, sCabField2, sCabField3 }, sMoeda, sLote, out sMsg);
        }

        /// <summary>
        /// Posts one count document of type sTipoDoc a header row in series sSeccao (the COD_LOTE
        /// parameter), then marks the count's lines as synchronised.
        /// </summary>
        public static void pInventario(DataTable dtCab, DataTable dtLin, string sTipoDoc, string sMoeda, string sSeccao, int iTipoContagem, ref string sMsg)
        {
            cErpComum.pInventario(cMotorSage50c.Motor, dtCab, dtLin, sTipoDoc, sSeccao, new Dictionary<string, string> { { "Moeda", sMoeda } }, iTipoContagem, ref sMsg);
        }

        /// <summary>
        /// One document of type sTipoDoc in series sLote, with currency and header user fields,
        /// then the lines are marked integrated. False when anything failed.
        /// </summary>
        private static bool pDocumento(string sModulo, DataTable dtLinhas, string[] aCabFields, string sMoeda, string sLote, out string sMsg)
        {
            sMsg = "";
            try
            {
                DataRow drCab = dtLinhas.Rows[0];
                cDocumento oDoc = new cDocumento { Modulo = sModulo, Tipo = cAppUtils.sTipoDoc, Serie = sLote, DocExterno = drCab["ExternalDocNum"].ToString() };
                oDoc.Cabecalho["Moeda"] = sMoeda;
                if (sModulo != "S")
                {
                    oDoc.TipoEntidade = drCab["EntityType"].ToString();
                    oDoc.Entidade = drCab["EntityNumber"].ToString();
                }
                for (int i = 0; i < 3; i++)
                {
                    if (aCabFields[i] != "") oDoc.CamposUtil[aCabFields[i]] = drCab["CabUserField" + (i + 1)];
                }

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    oDoc.Linhas.Add(cErpComum.pLinha(dr, true));
                }

                if (!cMotorSage50c.Motor.Grava(oDoc, out sMsg)) return false;

                cErpComum.pMarcaIntegradas(dtLinhas, out sMsg);
                return sMsg == "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }
    }
}
