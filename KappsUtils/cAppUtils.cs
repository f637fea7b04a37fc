using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace KappsUtils
{
    /// <summary>
    /// The driver's global state: the settings kept in the ini file beside the program, the values
    /// of the current run (from the command line or the form) and the log.
    /// </summary>
    public static class cAppUtils
    {
        /// <summary>
        /// The ERPs in the order of the ERP combo box; ERP holds the index as text.
        /// </summary>
        public enum ERPType { PHC, Mastersaf, Primavera, Sage100C, Sendys, Sage50C, Primavera10, Disabled, Eticadata }

        public static string sFicheiroIni = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver_GALDERO_V30.ini");
        public static string sFicheiroLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver_GALDERO_V30.log");

        // Settings, written and read by pSaveIni and pLoadIni under their own names.
        public static string ERP = "";
        public static string ODBC = "";
        public static string SERVIDOR = "";
        public static string BD = "";
        public static string UTILIZADOR_SQL = "";
        public static string PASSWORD_SQL = "";
        public static string PATH_API = "";
        public static string BDSISTEMA = "";
        public static string UTILIZADOR_ERP = "";
        public static string PASSWORD_ERP = "";
        public static string CODIGO_EMPRESA = "";
        public static int iPlataforma = 0;
        public static string CODEXER = "";
        public static string ServiceURL = "";
        public static string WebRequestVendas = "";
        public static string SoapVendas = "";
        public static string WebRequestCompras = "";
        public static string SoapCompras = "";
        public static string WebRequestInventario = "";
        public static string SoapInventario = "";
        public static string WebRequestEntradaStock = "";
        public static string SoapEntradaStock = "";
        public static string WebRequestTransferenciaStock = "";
        public static string SoapTransferenciaStock = "";
        public static bool SendysIntegraUnidade = false;
        public static bool bFazTempos = false;

        private static readonly string[] aChavesIni = { "ERP", "ODBC", "SERVIDOR", "BD", "UTILIZADOR_SQL", "PASSWORD_SQL", "PATH_API", "BDSISTEMA", "UTILIZADOR_ERP", "PASSWORD_ERP", "CODIGO_EMPRESA", "iPlataforma", "CODEXER", "ServiceURL", "WebRequestVendas", "SoapVendas", "WebRequestCompras", "SoapCompras", "WebRequestInventario", "SoapInventario", "WebRequestEntradaStock", "SoapEntradaStock", "WebRequestTransferenciaStock", "SoapTransferenciaStock", "SendysIntegraUnidade", "bFazTempos" };

        // Run state: command-line positions, document classification and process parameters.
        public static string sDocTipo = "";
        public static string sInternalStamp = "";
        public static string sTipoDoc = "";
        public static string sFecha = "";
        public static string sSeccao = "";
        public static string sTerminalID = "";
        public static string sModulo = "";
        public static string sUserIntegracao = "";
        public static string sProcessIDSelecionado = "";
        public static string ImprimeDoc = "";
        public static string sTipoContagem = "";
        public static string sCFType = "";
        public static string sNomeReport = "";
        public static bool bVendas = false;
        public static bool bEncomendas = false;
        public static bool bCompras = false;
        public static bool bInternos = false;
        public static bool bStock = false;
        public static bool bTransf = false;
        public static bool bContinua_AT_Error = false;
        public static bool bNumerosSerieGrelha = false;
        public static bool bLinhaEspecial = false;
        public static bool bLinhaComentario = false;
        public static bool bLinhaPortes = false;
        public static bool bPermiteStocksNegativos = true;
        public static bool bIgnoraMargemMinima = false;
        public static short iNumeroCopias = 0;
        public static short iImprimeDocumento = 0;
        public static int tblNUM = 0;
        public static DataTable dtklinhas = null;
        public static DataTable dtkCabInventarios = null;
        public static DataTable dtkLinInventarios = null;

        /// <summary>
        /// Reads the settings from the ini file (KEY=VALUE lines). A missing file or key leaves the
        /// setting empty, false or 0.
        /// </summary>
        public static void pLoadIni()
        {
            Dictionary<string, string> dValores = new Dictionary<string, string>();
            if (File.Exists(sFicheiroIni))
            {
                foreach (string sLinha in File.ReadAllLines(sFicheiroIni))
                {
                    int iIgual = sLinha.IndexOf('=');
                    if (iIgual > 0) dValores[sLinha.Substring(0, iIgual).Trim()] = sLinha.Substring(iIgual + 1);
                }
            }

            foreach (string sChave in aChavesIni)
            {
                FieldInfo oCampo = typeof(cAppUtils).GetField(sChave);
                string sValor;
                bool bValor;
                if (!dValores.TryGetValue(sChave, out sValor)) sValor = "";

                if (oCampo.FieldType == typeof(bool))
                    oCampo.SetValue(null, bool.TryParse(sValor, out bValor) && bValor);
                else if (oCampo.FieldType == typeof(int))
                    oCampo.SetValue(null, cConversions.sysStringToInt(sValor));
                else
                    oCampo.SetValue(null, sValor);
            }
        }

        /// <summary>
        /// Writes every setting to the ini file, replacing what was there.
        /// </summary>
        public static void pSaveIni()
        {
            List<string> lLinhas = new List<string>();
            foreach (string sChave in aChavesIni)
            {
                lLinhas.Add(sChave + "=" + Convert.ToString(typeof(cAppUtils).GetField(sChave).GetValue(null), CultureInfo.InvariantCulture));
            }
            File.WriteAllLines(sFicheiroIni, lLinhas);
        }

        /// <summary>
        /// Appends one dated line to the log file.
        /// </summary>
        public static void pWriteLog(string sTexto)
        {
            File.AppendAllText(sFicheiroLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + sTexto + Environment.NewLine);
        }

        /// <summary>
        /// Logs one entry of category iTipo and appends it to sLogError. The detail (often a whole
        /// query) is written only with the detailed debug setting on. The three flags are passed by
        /// every caller and change nothing.
        /// </summary>
        public static void AddLog(string sMensagem, string sDetalhe, int iTipo, ref string sLogError, bool bOpcao1, bool bOpcao2, bool bOpcao3)
        {
            string sEntrada = "[" + iTipo.ToString(CultureInfo.InvariantCulture) + "] " + sMensagem;
            if (bFazTempos && !string.IsNullOrEmpty(sDetalhe)) sEntrada += " - " + sDetalhe;

            pWriteLog(sEntrada);
            sLogError += sEntrada + Environment.NewLine;
        }
    }
}
