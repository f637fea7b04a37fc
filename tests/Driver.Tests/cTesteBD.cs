using System.Data;
using KappsUtils;
using Xunit;

// cAppUtils and cDatabase are global state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Driver.Tests
{
    /// <summary>
    /// Test database: SQLite through the DSN KappsTeste of tests/odbc.ini (ODBCINI), reached by
    /// cDatabase's own ODBC path.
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
    }
}
