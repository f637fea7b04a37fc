using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ErpComum;
using ErpStubCore;
using KappsUtils;
using Sage100cApi;

namespace Sage100c
{
    public static class Sage100c
    {
        /// <summary>
        /// Opens company CODIGO_EMPRESA with the ERP user. The ERP allows one open session: a second
        /// one fails with code -1.
        /// </summary>
        public static bool pInitAPI(out string sMsg)
        {
            sMsg = "";
            try
            {
                int iCodigo = cMotorSage100c.AbreSessao(cAppUtils.CODIGO_EMPRESA, cAppUtils.UTILIZADOR_ERP, cAppUtils.PASSWORD_ERP);
                if (iCodigo != 0) sMsg = "Erro a inicializar API (" + iCodigo + ")";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            return sMsg == "";
        }

        public static void pDisposeAPI()
        {
            cMotorSage100c.Motor.FechaEmpresa();
        }

        /// <summary>
        /// Classifies cAppUtils.sTipoDoc from its definition in the ERP: sales C, purchases F,
        /// stock S, transfers T (stock and transfers both set bStock).
        /// </summary>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bInternos, out bool bStock, out string sMsg)
        {
            sCFType = "";
            sMsg = "";
            bVendas = bEncomendas = bCompras = bInternos = bStock = false;

            cTipoDoc oTipo = cMotorSage100c.Motor.TipoDoc(cAppUtils.sTipoDoc);
            switch (oTipo == null ? "" : oTipo.Modulo)
            {
                case "V":
                case "C":
                    cErpComum.pTipoComercial(oTipo, out sCFType, out bVendas, out bEncomendas, out bCompras);
                    break;
                case "S":
                case "T":
                    sCFType = oTipo.Modulo;
                    bStock = true;
                    break;
                default:
                    sMsg = "Tipo de documento '" + cAppUtils.sTipoDoc + "' não existe no ERP ou não é integrável";
                    break;
            }
        }

        /// <summary>
        /// The origin of a document type in the ERP: 1 when its movement is reversed.
        /// </summary>
        public static void pORIGEM(string sTipoDoc, string sSeccao, out int iAF, out string sMsg)
        {
            cTipoDoc oTipo = cMotorSage100c.Motor.TipoDoc(sTipoDoc);
            iAF = oTipo == null ? 0 : oTipo.Origem;
            sMsg = oTipo == null ? "Tipo de documento '" + sTipoDoc + "' (série " + sSeccao + ") não existe no ERP" : "";
        }

        /// <summary>
        /// Posts the lines as one document of kind iTipo (1 purchases, 2 sales, 3 stock,
        /// 4 transfer) in direction iDirecao (0 reversed movement), with sector and currency on
        /// the header, then marks the lines integrated.
        /// </summary>
        public static void pDocs(DataTable dtLinhas, string sSetor, string sMoeda, int iDirecao, int iTipo, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, out string sMsg)
        {
            sMsg = "";
            try
            {
                string[] aCampos = { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 };
                DataRow drCab = dtLinhas.Rows[0];
                cDocumento oDoc = new cDocumento { Modulo = "CVST".Substring(iTipo - 1, 1), Tipo = cAppUtils.sTipoDoc, Serie = cAppUtils.sSeccao, DocExterno = drCab["ExternalDocNum"].ToString() };
                oDoc.Cabecalho["Setor"] = sSetor;
                oDoc.Cabecalho["Moeda"] = sMoeda;
                oDoc.Cabecalho["Direcao"] = iDirecao.ToString(CultureInfo.InvariantCulture);
                if (iTipo <= 2)
                {
                    oDoc.TipoEntidade = drCab["EntityType"].ToString();
                    oDoc.Entidade = drCab["EntityNumber"].ToString();
                }
                for (int i = 0; i < 3; i++)
                {
                    if (aCampos[i] != "") oDoc.CamposUtil[aCampos[i]] = drCab["CabUserField" + (i + 1)];
                }

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    cLinha oLinha = cErpComum.pLinha(dr, true);
                    for (int i = 3; i < 6; i++)
                    {
                        if (aCampos[i] != "") oLinha.CamposUtil[aCampos[i]] = dr["LinUserField" + (i - 2)];
                    }
                    oDoc.Linhas.Add(oLinha);
                }

                if (!cMotorSage100c.Motor.Grava(oDoc, out sMsg)) return;

                cErpComum.pMarcaIntegradas(dtLinhas, out sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// Posts one count document of type sTipoDoc a header row, with sector, currency and VAT
        /// regime on the header, then marks the count's lines as synchronised.
        /// </summary>
        public static void pInventario(DataTable dtCab, DataTable dtLin, string sSetor, string sMoeda, string sTipoDoc, string sRegimeIva, int iTipoContagem, ref string sMsg)
        {
            cErpComum.pInventario(cMotorSage100c.Motor, dtCab, dtLin, sTipoDoc, cAppUtils.sSeccao, new Dictionary<string, string> { { "Setor", sSetor }, { "Moeda", sMoeda }, { "RegimeIva", sRegimeIva } }, iTipoContagem, ref sMsg);
        }
    }
}
