using System.Data;
using System.Linq;
using ErpStubCore;
using KappsUtils;
using Xunit;

// cAppUtils and cDatabase are global state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Driver.Tests
{
    /// <summary>
    /// Test database: SQLite through the DSN KappsTeste of tests/odbc.ini (ODBCINI), reached by
    /// cDatabase's own ODBC path; and the data the adapter tests share.
    /// </summary>
    internal static class cTesteBD
    {
        /// <summary>
        /// Connects and creates each table given as "name(column, column, ...)" anew, empty.
        /// </summary>
        public static void pLigar(params string[] aTabelas)
        {
            string sMsg = "";
            cAppUtils.ODBC = "KappsTeste";
            cAppUtils.UTILIZADOR_SQL = "";
            Assert.True(cDatabase.ERP_Connect(ref sMsg), sMsg);
            foreach (string sTabela in aTabelas)
            {
                pExecutar("DROP TABLE IF EXISTS " + sTabela.Substring(0, sTabela.IndexOf('(')));
                pExecutar("CREATE TABLE " + sTabela);
            }
        }

        public static DataTable pExecutar(string sSQL, params object[] aValores)
        {
            string sMsg;
            DataTable dt = cDatabase.ERP_RunQryWithParams(sSQL, out sMsg, aValores);
            Assert.Equal("", sMsg);
            return dt;
        }

        public static string pValor(string sSQL, params object[] aValores)
        {
            return pExecutar(sSQL, aValores).Rows[0][0].ToString();
        }

        /// <summary>
        /// Picked lines L1 and L2 of document D1 (L2 linked to source line B1 of BO1) and L3 of
        /// D2; returns D1's lines with the columns MainWindow reads.
        /// </summary>
        public static DataTable pDossier()
        {
            pLigar("u_Kapps_DossierLin(StampLin, StampBo, StampBi, Ref, Description, Qty, Lot, Serial, Validade, Warehouse, Location, WarehouseOut, LocationOut, ExternalDocNum, EntityType, EntityNumber, UnitPrice, QtyUM, CabUserField1, LinUserField1, InternalStampDoc, Integrada)",
                "u_Kapps_Parameters(ParameterID, ParameterValue, ParameterType, ParameterGroup, APPCODE)");
            pExecutar("INSERT INTO u_Kapps_DossierLin VALUES ('L1', 'BO1', '', 'A1', 'Artigo 1', 2, 'LT1', '', '2027-01-31', 'A1', 'L01', 'A9', 'L99', 'EXT1', 'C', 'CLI1', 1.5, 'UN', '7', '12', 'D1', 'N'), "
                + "('L2', 'BO1', 'B1', 'A2', 'Artigo 2', 3, '', 'SN2', '', 'A1', '', 'A9', '', 'EXT1', 'C', 'CLI1', 2, 'KG', '7', '3', 'D1', 'N'), "
                + "('L3', 'BO2', '', 'A3', 'Artigo 3', 1, '', '', '', 'A1', '', '', '', 'EXT2', 'C', 'CLI2', 0, 'UN', '8', '4', 'D2', 'N')");
            return pExecutar("SELECT * FROM u_Kapps_DossierLin WHERE InternalStampDoc = 'D1' ORDER BY StampLin");
        }

        /// <summary>
        /// Count lines of count C1 (two) and C2 (one), none synchronised; returns C1's header, with
        /// the key of count type 2, and its lines.
        /// </summary>
        public static DataTable[] pContagem()
        {
            pLigar("u_Kapps_StockLines(Ref, Description, Warehouse, Location, Qty, Lot, Validade, SerialNumber, OrigStampHeader, InternalStampDoc, Status, Syncr)");
            pExecutar("INSERT INTO u_Kapps_StockLines VALUES ('A1', 'Artigo 1', 'A1', 'L01', 5, 'LT1', '', '', 'C1', 'C1', 'A', 'N'), ('A2', 'Artigo 2', 'A1', '', 4, '', '', 'SN9', 'C1', 'C1', 'A', 'N'), ('A1', 'Artigo 1', 'A1', 'L01', 7, 'LT1', '', '', 'C2', 'C2', 'A', 'N')");
            DataTable dtCab = pExecutar("SELECT 'C1' AS Stamp, 'A1' AS Warehouse, '2026-12-01' AS DocDate");
            return new[] { dtCab, pExecutar("SELECT * FROM u_Kapps_StockLines WHERE InternalStampDoc = 'C1'") };
        }

        public static string pMarcadas(string sSQL)
        {
            return string.Join(",", pExecutar(sSQL).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }

        public static string pIntegradas()
        {
            return pMarcadas("SELECT StampLin FROM u_Kapps_DossierLin WHERE Integrada = 'S' ORDER BY StampLin");
        }

        public static string pSincronizadas()
        {
            return pMarcadas("SELECT InternalStampDoc || ':' || Qty FROM u_Kapps_StockLines WHERE Syncr = 'S' ORDER BY InternalStampDoc, Qty");
        }

        /// <summary>
        /// Empties a stand-in and gives it company EMP1 and the document types the tests use.
        /// </summary>
        public static void pPreparaMotor(cMotorErp oMotor)
        {
            oMotor.Empresas.Clear();
            oMotor.TiposDoc.Clear();
            oMotor.Documentos.Clear();
            oMotor.Impressoes.Clear();
            oMotor.FechaEmpresa();
            oMotor.Empresas.Add("EMP1");
            foreach (cTipoDoc oTipo in new[] {
                new cTipoDoc { Codigo = "FA", Modulo = "V" }, new cTipoDoc { Codigo = "ECL", Modulo = "V", Encomenda = true },
                new cTipoDoc { Codigo = "DEV", Modulo = "V", Origem = 1 }, new cTipoDoc { Codigo = "VFA", Modulo = "C" },
                new cTipoDoc { Codigo = "ECF", Modulo = "C", Encomenda = true }, new cTipoDoc { Codigo = "SAI", Modulo = "S" },
                new cTipoDoc { Codigo = "TRF", Modulo = "T" }, new cTipoDoc { Codigo = "GR", Modulo = "I", TipoEntidade = "C" },
                new cTipoDoc { Codigo = "INT", Modulo = "I" }, new cTipoDoc { Codigo = "INV", Modulo = "S" } })
            {
                oMotor.TiposDoc[oTipo.Codigo] = oTipo;
            }
        }
    }
}
