using System;
using System.Collections.Generic;
using System.Data;
using ErpComum;
using ErpStubCore;
using KappsUtils;
#if V10
using PrimaveraV10Api;
#else
using PrimaveraV9Api;
#endif

// One source for both Primavera adapters: built as Primavera9 on the V9 API and, with V10
// defined, as Primavera10 on the V10 API. MainWindow calls both with the same members.
#if V10
namespace Primavera10
{
    public static class Primavera10
#else
namespace Primavera9
{
    public static class Primavera9
#endif
    {
        /// <summary>
        /// Opens company CODIGO_EMPRESA of instance BDSISTEMA with the ERP user, on platform
        /// iPlataforma.
        /// </summary>
        public static bool pInitAPI(out string sMsg)
        {
            sMsg = "";
            try
            {
                return cMotorPrimavera.AbreEmpresa(cAppUtils.BDSISTEMA, cAppUtils.CODIGO_EMPRESA, cAppUtils.UTILIZADOR_ERP, cAppUtils.PASSWORD_ERP, cAppUtils.iPlataforma, out sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        public static void pDisposeAPI()
        {
            cMotorPrimavera.Motor.FechaEmpresa();
        }

        /// <summary>
        /// Classifies cAppUtils.sTipoDoc from its definition in the ERP: sales C, purchases F,
        /// stock S; internal documents I, or C / F when the type names that kind of entity.
        /// </summary>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bInternos, out bool bStock, out string sMsg)
        {
            sCFType = "";
            sMsg = "";
            bVendas = bEncomendas = bCompras = bInternos = bStock = false;

            cTipoDoc oTipo = cMotorPrimavera.Motor.TipoDoc(cAppUtils.sTipoDoc);
            switch (oTipo == null ? "" : oTipo.Modulo)
            {
                case "V":
                case "C":
                    cErpComum.pTipoComercial(oTipo, out sCFType, out bVendas, out bEncomendas, out bCompras);
                    break;
                case "S":
                    sCFType = "S";
                    bStock = true;
                    break;
                case "I":
                    sCFType = oTipo.TipoEntidade == "C" || oTipo.TipoEntidade == "F" ? oTipo.TipoEntidade : "I";
                    bInternos = true;
                    break;
                default:
                    sMsg = "Tipo de documento '" + cAppUtils.sTipoDoc + "' não existe no ERP ou não é integrável";
                    break;
            }
        }

        public static void pDocVendas(DataTable dtLinhas, string sQtyReserva, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, out string sMsg)
        {
            pDocumento("V", dtLinhas, sQtyReserva, new[] { sCabField1, sCabField2, sCabField3 }, new[] { sLinField1, sLinField2, sLinField3 }, out sMsg);
        }

        public static void pDocCompras(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, out string sMsg)
        {
            pDocumento("C", dtLinhas, null, new[] { sCabField1, sCabField2, sCabField3 }, new[] { sLinField1, sLinField2, sLinField3 }, out sMsg);
        }

        public static void pDocStock(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, out string sMsg)
        {
            pDocumento("S", dtLinhas, null, new[] { sCabField1, sCabField2, sCabField3 }, new[] { sLinField1, sLinField2, sLinField3 }, out sMsg);
        }

        public static void PDocInternos(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, out string sMsg)
        {
            pDocumento("I", dtLinhas, null, new[] { sCabField1, sCabField2, sCabField3 }, new[] { sLinField1, sLinField2, sLinField3 }, out sMsg);
        }

        /// <summary>
        /// Posts one count document a header row, of the user's TIPO_DOC_CONTAGENS type, then marks
        /// the count's lines as synchronised.
        /// </summary>
        public static void pInventario(DataTable dtCab, DataTable dtLin, int iTipoContagem, ref string sMsg)
        {
            DataTable dtTipo = cDatabase.ERP_RunQryWithParams("SELECT ParameterValue FROM u_Kapps_Parameters WHERE ParameterID = 'TIPO_DOC_CONTAGENS' AND ParameterType = 'USR' AND ParameterGroup = ? AND APPCODE = 'SYT'", out sMsg, cAppUtils.sUserIntegracao);
            if (sMsg != "") return;

            cErpComum.pInventario(cMotorPrimavera.Motor, dtCab, dtLin, dtTipo.Rows.Count > 0 ? dtTipo.Rows[0][0].ToString() : "", cAppUtils.sSeccao, new Dictionary<string, string>(), iTipoContagem, ref sMsg);
        }

        /// <summary>
        /// Prints a document, opening the API for the call when it is not open.
        /// </summary>
        public static void Imprime(string sTipoDoc, string sSerie, int iNumero, string sFilial, short iCopias, string sReport, ref string sMsg)
        {
            bool bAbre = cMotorPrimavera.Motor.EmpresaAberta == "";
            if (bAbre && !pInitAPI(out sMsg)) return;

            cMotorPrimavera.Motor.Imprime(new cImpressao { Tipo = sTipoDoc, Serie = sSerie, Numero = iNumero, Filial = sFilial, Copias = iCopias, Report = sReport }, out sMsg);
            if (bAbre) pDisposeAPI();
        }

        /// <summary>
        /// Turns the lines into one document of type sTipoDoc and series sSeccao in the given
        /// module, marks them integrated and prints the new document when PRINT_DOCUMENT is 1.
        /// </summary>
        private static void pDocumento(string sModulo, DataTable dtLinhas, string sQtyReserva, string[] aCabFields, string[] aLinFields, out string sMsg)
        {
            sMsg = "";
            try
            {
                DataRow drCab = dtLinhas.Rows[0];
                cDocumento oDoc = new cDocumento { Modulo = sModulo, Tipo = cAppUtils.sTipoDoc, Serie = cAppUtils.sSeccao, DocExterno = drCab["ExternalDocNum"].ToString() };
                if (sModulo != "S")
                {
                    oDoc.TipoEntidade = drCab["EntityType"].ToString();
                    oDoc.Entidade = drCab["EntityNumber"].ToString();
                }
                if (sQtyReserva != null) oDoc.Cabecalho["ReservaQuantidades"] = sQtyReserva;
                pCamposUtil(oDoc.CamposUtil, drCab, "CabUserField", aCabFields);

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    cLinha oLinha = cErpComum.pLinha(dr, true);
                    pCamposUtil(oLinha.CamposUtil, dr, "LinUserField", aLinFields);
                    oDoc.Linhas.Add(oLinha);
                }

                if (!cMotorPrimavera.Motor.Grava(oDoc, out sMsg)) return;

                cErpComum.pMarcaIntegradas(dtLinhas, out sMsg);
                if (sMsg != "") return;

                // After a posting the document is printed at the company's main branch, "000".
                if (cAppUtils.iImprimeDocumento == 1)
                {
                    Imprime(oDoc.Tipo, oDoc.Serie, oDoc.Numero, "000", cAppUtils.iNumeroCopias, cAppUtils.sNomeReport, ref sMsg);
                    if (sMsg != "") sMsg = "Documento " + oDoc.Tipo + " " + oDoc.Serie + "/" + oDoc.Numero + " integrado, erro a imprimir: " + sMsg;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// Copies each user field that has an ERP field name from its column (prefix + 1..3); the
        /// column is read only then, as it is missing otherwise.
        /// </summary>
        private static void pCamposUtil(Dictionary<string, object> dCampos, DataRow dr, string sPrefixo, string[] aNomes)
        {
            for (int i = 0; i < aNomes.Length; i++)
            {
                if (aNomes[i] != "") dCampos[aNomes[i]] = dr[sPrefixo + (i + 1)];
            }
        }
    }
}
