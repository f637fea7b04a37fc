/*
 * Posts picked lines and stock counts into the ERP through the Eticadata engine, and returns
 * errors in sMsg instead of throwing them. pInitAPI opens cMotorEticadata, and the other members
 * use its Motor until pDisposeAPI closes the company. pTipoDocIntegrar classifies a type, and the
 * caller then picks a pDoc* entry point. Each entry point hands pDocumento a module letter and
 * says whether lines link to their source document. pDocumento saves the document first and marks
 * the lines integrated only after that. Counts go through cErpComum.pInventario, or go straight to
 * GravaContagem for a count that already exists in the ERP.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ErpComum;
using ErpStubCore;
using EticadataApi;
using KappsUtils;

namespace Eticadata19
{
    public static class Eticadata19
    {
        public static bool pInitAPI(string sServidor, string sBDSistema, string sUtilizadorSQL, string sPasswordSQL, string sUtilizadorERP, string sPasswordERP, string sEmpresa, out string sMsg)
        {
            sMsg = "";
            try
            {
                return cMotorEticadata.Abre(sServidor, sBDSistema, sUtilizadorSQL, sPasswordSQL, sUtilizadorERP, sPasswordERP, sEmpresa, out sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        public static void pDisposeAPI()
        {
            // Nothing catches an exception here, so a failure to close reaches the caller.
            cMotorEticadata.Motor.FechaEmpresa();
        }

        /// <summary>
        /// Classifies a document type from its definition in the ERP: sales C, purchases F, stock
        /// and transfers S (MainWindow sends a TRANSF process's stock document to pDocTRANSF2P).
        /// </summary>
        public static void pTipoDocIntegrar(string sTipoDoc, out string sCFType, out bool bVendas, out bool bEncomendas, out bool bCompras, out bool bStock, out string sMsg)
        {
            sCFType = "";
            sMsg = "";
            bVendas = bEncomendas = bCompras = bStock = false;

            cTipoDoc oTipo = cMotorEticadata.Motor.TipoDoc(sTipoDoc);
            // A type the engine does not know maps to "" and falls to default, so it gives the
            // message rather than a null reference.
            switch (oTipo == null ? "" : oTipo.Modulo)
            {
                case "V":
                case "C":
                    // For example, a non-order "V" type gives "C" with bVendas set, and a "C"
                    // order gives "F" with only bEncomendas set.
                    cErpComum.pTipoComercial(oTipo, out sCFType, out bVendas, out bEncomendas, out bCompras);
                    break;
                // Stock and transfer types get the same result here, and nothing in this method
                // sets a flag that tells them apart.
                case "S":
                case "T":
                    sCFType = "S";
                    bStock = true;
                    break;
                default:
                    sMsg = "Tipo de documento '" + sTipoDoc + "' não existe no ERP ou não é integrável";
                    break;
            }
        }

        public static void pDocVenda(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, bool bIsAvulso, out string sMsg)
        {
            // The flag is inverted: when bIsAvulso is true, lines keep no StampBo/StampBi link to
            // a source document.
            pDocumento("V", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, !bIsAvulso, out sMsg);
        }

        public static void pDocEncomendaCliente(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, bool bIsAvulso, out string sMsg)
        {
            // "EV" and "EC" reach the engine unchanged; pDocumento only tests for S and T, so
            // orders still get entity fields.
            pDocumento("EV", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, !bIsAvulso, out sMsg);
        }

        public static void pDocCompra(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, bool bIsAvulso, out string sMsg)
        {
            pDocumento("C", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, !bIsAvulso, out sMsg);
        }

        public static void pDocEncomendaFornecedor(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, bool bIsAvulso, out string sMsg)
        {
            pDocumento("EC", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, !bIsAvulso, out sMsg);
        }

        public static void pDocStock(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, out string sMsg)
        {
            // Stock documents always link a line to its source when the line has a StampBi.
            pDocumento("S", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, true, out sMsg);
        }

        /// <summary>
        /// Transfer from WarehouseOut/LocationOut to Warehouse/Location.
        /// </summary>
        public static void pDocTRANSF2P(DataTable dtLinhas, string sCabField1, string sCabField2, string sCabField3, string sLinField1, string sLinField2, string sLinField3, string sCabType1, string sCabType2, string sCabType3, string sLinType1, string sLinType2, string sLinType3, out string sMsg)
        {
            pDocumento("T", dtLinhas, new[] { sCabField1, sCabField2, sCabField3, sLinField1, sLinField2, sLinField3 }, new[] { sCabType1, sCabType2, sCabType3, sLinType1, sLinType2, sLinType3 }, true, out sMsg);
        }

        /// <summary>
        /// Zeroes the pending quantities of the source document "section*type*exercise*number".
        /// MainWindow takes no result, so a failure is written to the log.
        /// </summary>
        public static void AnularQuantidadesPendentes(string sDocumento)
        {
            string sMsg = "";
            try
            {
                // The key splits on '*'. For example, "S1*TD*EX*15" gives section S1, type TD,
                // exercise EX and number 15; AnulaPendentes takes them in the order type,
                // exercise, section, number.
                string[] aChave = sDocumento.Split('*');
                // A key without exactly four parts skips the call, and the message is then just
                // "Documento key: ". A non-numeric number throws and is caught below.
                if (aChave.Length != 4 || !cMotorEticadata.AnulaPendentes(aChave[1], aChave[2], aChave[0], int.Parse(aChave[3], CultureInfo.InvariantCulture), out sMsg))
                    sMsg = "Documento " + sDocumento + ": " + sMsg;
            }
            catch (Exception ex)
            {
                sMsg = "Documento " + sDocumento + ": " + ex.Message;
            }
            // An empty sMsg means success; only a failure writes a log line.
            if (sMsg != "") cAppUtils.pWriteLog("Erro a anular as quantidades pendentes - " + sMsg);
        }

        /// <summary>
        /// Posts one count document of type sTipoDoc a header row, then marks the count's lines as
        /// synchronised.
        /// </summary>
        public static void pInventario(DataTable dtCab, DataTable dtLin, string sTipoDoc, int iTipoContagem, ref string sMsg)
        {
            // The series is cAppUtils.sSeccao, and the header carries only Exercicio = CODEXER.
            cErpComum.pInventario(cMotorEticadata.Motor, dtCab, dtLin, sTipoDoc, cAppUtils.sSeccao, new Dictionary<string, string> { { "Exercicio", cAppUtils.CODEXER } }, iTipoContagem, ref sMsg);
        }

        /// <summary>
        /// Posts count number iNumContagem of the ERP count document with the pending lines matched
        /// to it in Mov_InventarioCont_Lin (as MainWindow matches them), then marks them
        /// synchronised.
        /// </summary>
        public static void pInventarioAssistido(string sTipoDoc, string sExercicio, string sSeccao, int iNumero, int iNumContagem, out string sMsg)
        {
            try
            {
                // The condition selects only active ('A'), unsynchronised lines of this count that
                // match a line of the given count on warehouse, article, location and lot. A null
                // location or lot on the count side compares as empty.
                string sCondicao = "OrigStampHeader = ? AND Status = 'A' AND Syncr = 'N' AND EXISTS (SELECT 1 FROM Mov_InventarioCont_Lin lin "
                    + "WHERE lin.strCodSeccao = ? AND lin.strAbrevTpDoc = ? AND lin.strCodExercicio = ? AND lin.intNumero = ? AND lin.intNumContagem = ? "
                    + "AND lin.strCodArmazem = u_Kapps_StockLines.Warehouse AND COALESCE(lin.strCodLocalizacao, '') = COALESCE(u_Kapps_StockLines.Location, '') "
                    + "AND lin.strCodArtigo = u_Kapps_StockLines.Ref AND COALESCE(lin.strCodLote, '') = u_Kapps_StockLines.Lot)";
                // The values follow the order of the ? marks. The first is the count's key, built
                // as section*type*exercise*number, for example "S1*INV*EX*7".
                object[] aValores = { sSeccao + "*" + sTipoDoc + "*" + sExercicio + "*" + iNumero, sSeccao, sTipoDoc, sExercicio, iNumero, iNumContagem };

                // The columns are the ones pLinhasContagem reads.
                DataTable dtLin = cDatabase.ERP_RunQryWithParams("SELECT Ref, Warehouse, Location, Lot, SerialNumber, Validade, Qty FROM u_Kapps_StockLines WHERE " + sCondicao, out sMsg, aValores);
                if (sMsg != "") return;

                // If the save fails, the lines stay Syncr 'N', so a later run picks them up again.
                if (!cMotorEticadata.GravaContagem(sTipoDoc, sExercicio, sSeccao, iNumero, iNumContagem, cErpComum.pLinhasContagem(dtLin), out sMsg)) return;

                // The update reuses the same condition and values as the SELECT, not a list of the
                // rows that were read.
                cDatabase.ERP_RunQryWithParams("UPDATE u_Kapps_StockLines SET Syncr = 'S' WHERE " + sCondicao, out sMsg, aValores);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// One document of type sTipoDoc, section sSeccao and exercise CODEXER through the given
        /// module's API, then the lines are marked integrated. aCampos and aTipos hold the three
        /// header and three line user fields; line fields are named by their index (1 to 10).
        /// </summary>
        private static void pDocumento(string sModulo, DataTable dtLinhas, string[] aCampos, string[] aTipos, bool bLigaOrigem, out string sMsg)
        {
            sMsg = "";
            try
            {
                // An empty table throws here, and the catch turns that into sMsg.
                DataRow drCab = dtLinhas.Rows[0];
                // Every header value comes from the first row, and the type comes from
                // cAppUtils.sTipoDoc.
                cDocumento oDoc = new cDocumento { Modulo = sModulo, Tipo = cAppUtils.sTipoDoc, Serie = cAppUtils.sSeccao, DocExterno = drCab["ExternalDocNum"].ToString() };
                oDoc.Cabecalho["Exercicio"] = cAppUtils.CODEXER;
                // Stock and transfer documents carry no entity.
                if (sModulo != "S" && sModulo != "T")
                {
                    oDoc.TipoEntidade = drCab["EntityType"].ToString();
                    oDoc.Entidade = drCab["EntityNumber"].ToString();
                }
                for (int i = 0; i < 3; i++)
                {
                    // Header field i is read from CabUserField1..3; an empty name skips the
                    // column, so an unconfigured column need not exist.
                    if (aCampos[i] != "") oDoc.CamposUtil[aCampos[i]] = pConverte(drCab["CabUserField" + (i + 1)], aTipos[i]);
                }

                foreach (DataRow dr in dtLinhas.Rows)
                {
                    cLinha oLinha = cErpComum.pLinha(dr, bLigaOrigem);
                    for (int i = 3; i < 6; i++)
                    {
                        // Slots 3 to 5 map to LinUserField1..3. For example, i = 3 reads
                        // LinUserField1 and converts it with aTipos[3].
                        if (aCampos[i] != "") oLinha.CamposUtil[aCampos[i]] = pConverte(dr["LinUserField" + (i - 2)], aTipos[i]);
                    }
                    oDoc.Linhas.Add(oLinha);
                }

                // If the save fails, the method returns with the engine's message and no line is
                // marked.
                if (!cMotorEticadata.Motor.Grava(oDoc, out sMsg)) return;

                // Marking stops at the first failed update, which leaves the document saved but
                // some of its lines unmarked.
                cErpComum.pMarcaIntegradas(dtLinhas, out sMsg);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// A user field's value in the type configured for it (lower case): int, decimal or date;
        /// any other type keeps the text.
        /// </summary>
        private static object pConverte(object oValor, string sTipo)
        {
            // DBNull becomes "". An int, decimal or date field that is empty then throws, and
            // pDocumento aborts before saving.
            string sValor = Convert.ToString(oValor, CultureInfo.InvariantCulture);
            // The match is case-sensitive, so "Int" keeps the text.
            switch (sTipo)
            {
                case "int":
                    return int.Parse(sValor, CultureInfo.InvariantCulture);
                case "decimal":
                    return decimal.Parse(sValor, CultureInfo.InvariantCulture);
                case "date":
                    // The text is parsed with the invariant culture, so the machine's regional
                    // date order plays no part.
                    return DateTime.Parse(sValor, CultureInfo.InvariantCulture);
                default:
                    return sValor;
            }
        }
    }
}
