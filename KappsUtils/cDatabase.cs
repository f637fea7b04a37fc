using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;

namespace KappsUtils
{
    /// <summary>
    /// The one connection to the ERP database for the run: through an ODBC DSN when one is set,
    /// otherwise straight to SQL Server.
    /// </summary>
    public static class cDatabase
    {
        private static DbConnection oLigacao = null;

        public static bool ERP_Connected
        {
            get { return oLigacao != null && oLigacao.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Opens the connection from the settings, closing any earlier one first.
        /// </summary>
        public static bool ERP_Connect(ref string sMsg)
        {
            string sErro;
            ERP_Disconnect(out sErro);
            oLigacao = pNovaLigacao(cAppUtils.SERVIDOR, cAppUtils.UTILIZADOR_SQL, cAppUtils.PASSWORD_SQL, cAppUtils.ODBC, cAppUtils.BD);
            return pAbre(oLigacao, ref sMsg);
        }

        /// <summary>
        /// Opens and closes a separate connection built from the values given.
        /// </summary>
        public static bool ERP_ConnectTest(string sServidor, string sUtilizador, string sPassword, string sODBC, string sBD, ref string sMsg)
        {
            using (DbConnection oTeste = pNovaLigacao(sServidor, sUtilizador, sPassword, sODBC, sBD))
            {
                return pAbre(oTeste, ref sMsg);
            }
        }

        public static bool ERP_Disconnect(out string sMsg)
        {
            sMsg = "";
            try
            {
                if (oLigacao != null) oLigacao.Dispose();
                oLigacao = null;
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        public static DataTable ERP_RunQryWithResult(string sSQL, out string sMsg)
        {
            return ERP_RunQryWithParams(sSQL, out sMsg);
        }

        /// <summary>
        /// Runs a statement whose values stand as ? in the text, in the order given. Returns the rows
        /// read (none for a statement that returns none), or null with the error in sMsg.
        /// </summary>
        public static DataTable ERP_RunQryWithParams(string sSQL, out string sMsg, params object[] aValores)
        {
            sMsg = "";
            try
            {
                if (!ERP_Connected) throw new InvalidOperationException("Sem ligação à base de dados do ERP");

                using (DbCommand oComando = oLigacao.CreateCommand())
                {
                    // ODBC binds ? by position; SQL Server needs named parameters in their place, but only
                    // when values are given: a statement without values runs exactly as written.
                    if (oLigacao is SqlConnection && aValores.Length > 0)
                    {
                        string[] aPartes = sSQL.Split('?');
                        sSQL = aPartes[0];
                        for (int i = 1; i < aPartes.Length; i++) sSQL += "@p" + (i - 1) + aPartes[i];
                    }
                    oComando.CommandText = sSQL;

                    for (int i = 0; i < aValores.Length; i++)
                    {
                        DbParameter oParametro = oComando.CreateParameter();
                        oParametro.ParameterName = "@p" + i;
                        oParametro.Value = aValores[i] ?? DBNull.Value;
                        oComando.Parameters.Add(oParametro);
                    }

                    DataTable dtResultado = new DataTable();
                    using (DbDataReader oLeitor = oComando.ExecuteReader())
                    {
                        dtResultado.Load(oLeitor);
                    }
                    return dtResultado;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }

        private static DbConnection pNovaLigacao(string sServidor, string sUtilizador, string sPassword, string sODBC, string sBD)
        {
            if (sODBC != "")
            {
                OdbcConnectionStringBuilder oOdbc = new OdbcConnectionStringBuilder();
                oOdbc["DSN"] = sODBC;
                if (sUtilizador != "")
                {
                    oOdbc["UID"] = sUtilizador;
                    oOdbc["PWD"] = sPassword;
                }
                return new OdbcConnection(oOdbc.ConnectionString);
            }

            SqlConnectionStringBuilder oSql = new SqlConnectionStringBuilder();
            oSql.DataSource = sServidor;
            oSql.InitialCatalog = sBD;
            if (sUtilizador != "")
            {
                oSql.UserID = sUtilizador;
                oSql.Password = sPassword;
            }
            else
                oSql.IntegratedSecurity = true;
            return new SqlConnection(oSql.ConnectionString);
        }

        private static bool pAbre(DbConnection oLigacaoAbrir, ref string sMsg)
        {
            try
            {
                oLigacaoAbrir.Open();
                sMsg = "";
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }
    }
}
