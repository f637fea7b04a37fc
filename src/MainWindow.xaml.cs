/*
 * Runs as both a command-line integration driver and a settings form for it. The constructor calls
 * pStartProcess. That method reads the command-line arguments into static cAppUtils fields, loads
 * the ini settings, connects to the ERP database and fills the form. It then either prints one
 * document (/IMPDOC) or calls IntegraDocumento. IntegraDocumento reads user parameters and the
 * pending stock-count or document lines from u_Kapps tables, using SQL built from quoted or parsed
 * values. It hands those lines to the module of the ERP chosen in cAppUtils.ERP. In automatic mode
 * every outcome ends in pEndProcess, which disconnects and calls Environment.Exit with an exit
 * code; from the buttons the outcome is shown in a message box instead. The static cAppUtils
 * fields carry arguments, settings, flags and data tables between these calls. The two
 * AssemblyResolve handlers must be attached before any ERP module is first touched.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using Eticadata19;
using KappsUtils;
using MSSDUtils;
using Primavera10;
using Primavera9;
using Sage100c;
using Sage50c;
using Sendys;

namespace Driver_GALDERO_V30
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once at the start of pStartProcess from the current time through
        /// cConversions.sysDateToStringStamp. Nothing else in this window assigns it.
        /// </summary>
        private string sLogStamp;
        /// <summary>
        /// Every AddLog call in this window receives this field by reference, so it is the one
        /// buffer shared by all log calls in a run. pStartProcess clears it to an empty string
        /// before the first step logs anything.
        /// </summary>
        private string sLogError; 

        [DllImport("GlobalCriticalSection", EntryPoint = "MyEnterCriticalSection")]
        static extern int MyEnterCriticalSection(IntPtr CriticalSectionName);

        [DllImport("GlobalCriticalSection", EntryPoint = "MyLeaveCriticalSection")]
        static extern int MyLeaveCriticalSection(int CriticalSectionHandle);

        /// <summary>
        /// With the default of true, a command-line run keeps the window minimized.
        /// IntegraDocumento receives this value as bAuto, so it ends the process with an exit code
        /// instead of showing message boxes. If it is false, the window is shown and results are
        /// reported on screen.
        /// </summary>
        public bool TerminarProcesso = true;

        /// <summary>
        /// All work starts here. pStartProcess runs synchronously inside the constructor, so in
        /// command-line mode the process can exit through Environment.Exit before the window is
        /// ever shown.
        /// </summary>
        public MainWindow()
        {
            // This must come first, because pStartProcess writes into the named XAML controls, and
            // those exist only after InitializeComponent has run.
            InitializeComponent();
            pStartProcess();
        }

        /// <summary>
        /// Doubles every apostrophe so the value can sit inside a SQL string literal built by
        /// concatenation. For example, O'Brien becomes O''Brien. A null input stays null, so
        /// concatenating it adds nothing between the quotes.
        /// </summary>
        private static string pSqlText(string sValor)
        {
            return sValor == null ? null : sValor.Replace("'", "''");
        }

        /// <summary>
        /// Turns a comma-separated list of stamps into a quoted SQL IN list. Each item is trimmed
        /// of spaces and of its own surrounding apostrophes, then escaped with pSqlText and quoted
        /// again, so a bare list and an already quoted list give the same output. For example,
        /// "'A1', B2,,C'3" becomes 'A1','B2','C''3'. The empty entry between the two commas is
        /// dropped. A whitespace-only entry survives the split, though, and becomes ''. A null or
        /// empty input returns an empty string.
        /// </summary>
        private static string pSqlInList(string sValores)
        {
            string[] aValores = (sValores ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(",", aValores.Select(s => "'" + pSqlText(s.Trim().Trim('\'')) + "'"));
        }

        /// <summary>
        /// Accepts only an integer that fits in a long, read with the invariant culture, and writes
        /// it back in canonical form. For example, " 042 " becomes "42" and "-7" stays "-7". The
        /// output can hold only digits and an optional minus sign, so callers splice it into SQL
        /// unquoted. A null, empty, non-numeric or out-of-range value throws FormatException or
        /// OverflowException. Inside IntegraDocumento that exception ends the run through its
        /// catch.
        /// </summary>
        private static string pSqlNumber(string sValor)
        {
            return long.Parse((sValor ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drives a command-line run from start to end. It parses the arguments, loads and shows
        /// the settings, checks the argument count, and then either prints or integrates. A failure
        /// caught here leaves through pEndProcess with the exit code collected in iErrorLevel. When
        /// no document type or stamp is given, nothing is integrated and the form simply stays open
        /// for configuration.
        /// </summary>
        private void pStartProcess() 
        {
            // This is the exit code handed to pEndProcess. If it is still 0 when the outer catch
            // runs, the catch changes it to 3 and logs the exception; any other value set earlier
            // is kept as the exit code.
            int iErrorLevel = 0;
            string sMsg = "";
            // This empties the log buffer shared by all AddLog calls, so nothing from before this
            // run is carried into it.
            sLogError = "";

            try 
            {
                // Environment.GetCommandLineArgs puts the executable path at index 0. That is why
                // the positional switch below starts its useful cases at 2.
                string[] args = Environment.GetCommandLineArgs();

                try
                {
                    sLogStamp = cConversions.sysDateToStringStamp(DateTime.Now, false);

                    // Only with at least one real argument are the fields assigned and the window
                    // state changed. Started with no arguments, the program keeps the default
                    // window state and behaves as a settings form.
                    if (args.Count() > 1) 
                    {
                        // The counter is 1-based and includes the executable path. For example,
                        // with "prog.exe DCO S1 FT F A 3 PIC U1 P1", DCO (counter 2) goes to
                        // sDocTipo, S1 to sInternalStamp, FT to sTipoDoc, F to sFecha and A to
                        // sSeccao. The value 3 (counter 7) goes to sTerminalID, PIC to sModulo, U1
                        // to sUserIntegracao and P1 to sProcessIDSelecionado. Arguments past the
                        // eleventh position are ignored.
                        int i = 0;
                        foreach (string s in args)
                        {
                            i += 1;
                            switch (i)
                            {
                                case 2:
                                    // tipoDoc
                                    cAppUtils.sDocTipo = s;
                                    break;
                                case 3:
                                    // In the /IMPDOC print mode this same slot carries the
                                    // document series rather than a stamp, as read back further
                                    // down.
                                    cAppUtils.sInternalStamp = s;
                                    break;
                                case 4:
                                    // In print mode this slot holds the document number, which is
                                    // later converted with cConversions.sysStringToInt.
                                    cAppUtils.sTipoDoc = s;
                                    break;
                                case 5:
                                    // The value "F" in this slot later asks the Eticadata path to
                                    // zero the pending quantities of the source documents after a
                                    // DCO integration for customers or suppliers.
                                    cAppUtils.sFecha = s;
                                    break;
                                case 6:
                                    // In print mode this slot carries the number of copies. In
                                    // other runs it holds the series or section that the ERP
                                    // modules and pORIGEM read from cAppUtils.
                                    cAppUtils.sSeccao = s;
                                    break;
                                case 7:
                                    // The terminal number is later passed through pSqlNumber. A
                                    // non-numeric value therefore makes the document queries
                                    // throw, and the run ends with code 3.
                                    cAppUtils.sTerminalID = s;
                                    break;
                                case 8:
                                    // For document runs, this module code picks the ORDER BY of
                                    // the line query. For INV runs, it is copied below into
                                    // sTipoContagem. In print mode it carries the report name.
                                    cAppUtils.sModulo = s;
                                    break;
                                case 9: 
                                    cAppUtils.sUserIntegracao = s;
                                    break;
                                case 10:
                                    cAppUtils.sProcessIDSelecionado = s;
                                    break;
                                case 11:
                                    // Only the exact text "/IMPDOC" in this tenth user argument
                                    // switches the run into print mode. Any other value leaves the
                                    // normal integration flow.
                                    cAppUtils.ImprimeDoc = s;
                                    break;
                            }
                        }

                        // For stock counts, the module argument holds the count type.
                        // IntegraDocumento reads that type from sTipoContagem: 1 selects the
                        // v_Kapps_Stock_Documents source, and any other value selects
                        // u_Kapps_StockDocs.
                        if (KappsUtils.cAppUtils.sDocTipo == "INV")
                        {
                            cAppUtils.sTipoContagem = cAppUtils.sModulo;
                        }

                        // The window state is set while still inside the constructor. A minimized
                        // run therefore never takes focus, while a non-terminating run is raised
                        // and activated so its message boxes have a visible owner.
                        if (TerminarProcesso)
                        {
                            this.WindowState = WindowState.Minimized;
                        } else {
                            this.WindowState = WindowState.Normal;
                            this.Activate();
                            this.Show();
                        }
                    }
                } catch (Exception) 
                {
                    // Code 15 records a failure while reading the arguments. Execution continues,
                    // and if a later step throws, the outer catch keeps 15 instead of replacing it
                    // with 3.
                    iErrorLevel = 15;
                }
                
                // The ini settings must be loaded before the form is filled below, since every
                // control is read from cAppUtils. The boolean result is not tested here, so the
                // form is filled even when the connection failed; that failure is written only to
                // the log.
                pConnectAndLoadConfigurations();

                
                // An empty ERP setting defaults to Disabled, the "Nenhum" entry in ERPCB, so
                // int.Parse below always gets a number. Setting SelectedIndex also fires
                // ERPCB_SelectionChanged, which shows or hides the fields for that ERP.
                if (cAppUtils.ERP == "") cAppUtils.ERP = ((int)cAppUtils.ERPType.Disabled).ToString();
                ERPCB.SelectedIndex = int.Parse(cAppUtils.ERP);

                // A non-empty ODBC name takes precedence over the server name. Index 0 of
                // ConnectionTypeCB stands for ODBC and index 1 for a direct server, and ServerTB
                // shows whichever value applies. ActualizarVariaveisGlobais reverses this mapping
                // when the form is saved.
                if (cAppUtils.ODBC != "")
                {
                    ConnectionTypeCB.SelectedIndex = 0;
                    ServerTB.Text = cAppUtils.ODBC;
                }
                else
                {
                    ConnectionTypeCB.SelectedIndex = 1;
                    ServerTB.Text = cAppUtils.SERVIDOR;
                }

                // The SQL and ERP passwords go into PasswordBox controls. They are read back later
                // through the Password property in ActualizarVariaveisGlobais and
                // TestERPBtn_Click.
                UserTB.Text = cAppUtils.UTILIZADOR_SQL;
                PassordTB.Password = cAppUtils.PASSWORD_SQL;
                DatabaseTB.Text = cAppUtils.BD;
                TBPath.Text = KappsUtils.cAppUtils.PATH_API;
                TBSistena.Text = KappsUtils.cAppUtils.BDSISTEMA;
                UserEticadataTB.Text = cAppUtils.UTILIZADOR_ERP;
                PassEticadataTB.Password = cAppUtils.PASSWORD_ERP;
                CodigoEmpresaTB.Text = KappsUtils.cAppUtils.CODIGO_EMPRESA;
                // Only the value 2 checks the Empresarial radio button. For any other value,
                // neither radio button is changed here and the XAML default stands.
                if (cAppUtils.iPlataforma == 2) RBPRIEmpresarial.IsChecked = true;
                TBCodExer.Text = KappsUtils.cAppUtils.CODEXER;
                TBServiceUrl.Text = KappsUtils.cAppUtils.ServiceURL;
                WebRequestVendasText.Text = KappsUtils.cAppUtils.WebRequestVendas;
                SoapVendasText.Text = KappsUtils.cAppUtils.SoapVendas;
                WebRequestComprasText.Text = KappsUtils.cAppUtils.WebRequestCompras;
                SoapComprasText.Text = KappsUtils.cAppUtils.SoapCompras;
                WebRequestInventarioText.Text = KappsUtils.cAppUtils.WebRequestInventario;
                SoapInventarioText.Text = KappsUtils.cAppUtils.SoapInventario;
                WebRequestEntradaText.Text = KappsUtils.cAppUtils.WebRequestEntradaStock;
                SoapEntradaStockText.Text = KappsUtils.cAppUtils.SoapEntradaStock;
                WebRequestTransferenciaText.Text = KappsUtils.cAppUtils.WebRequestTransferenciaStock;
                SoapTransferenciaText.Text = KappsUtils.cAppUtils.SoapTransferenciaStock;
                CBIntegraUnidade.IsChecked = KappsUtils.cAppUtils.SendysIntegraUnidade;

                // The print-test controls appear only when the working directory equals one fixed
                // folder, compared case-insensitively, or when the first eight characters of the
                // current timestamp equal a fixed value. In every other case all six controls stay
                // hidden.
                if (Environment.CurrentDirectory.ToLower() == @"I:\Software\Logistica v3.0\Driver\Driver_GALDERO_V30\bin\Debug".ToLower() || cStrings.sysLeft(cConversions.sysDateToStringStamp(System.DateTime.Now, false), 8) == "20210811")
                {
                    Imprimir.Visibility = Visibility.Visible;
                    Report.Visibility = Visibility.Visible;
                    TipoDoc.Visibility = Visibility.Visible;
                    Serie.Visibility = Visibility.Visible;
                    Numero.Visibility = Visibility.Visible;
                    Filial.Visibility = Visibility.Visible;
                    Report.Visibility = Visibility.Visible;
                } else
                {
                    Imprimir.Visibility = Visibility.Hidden;
                    Report.Visibility = Visibility.Hidden;
                    TipoDoc.Visibility = Visibility.Hidden;
                    Serie.Visibility = Visibility.Hidden;
                    Numero.Visibility = Visibility.Hidden;
                    Filial.Visibility = Visibility.Hidden;
                    Report.Visibility = Visibility.Hidden;
                }
                // This reflects the bFazTempos setting. ActualizarVariaveisGlobais later reads the
                // checkbox back through bool.Parse.
                DebugDetalhado.IsChecked = KappsUtils.cAppUtils.bFazTempos;

                // IMPORTANTE o número da tabela com que te queres ligar tem que ser sempre limpo no inicio da aplicação, caso contrário pode estar a apontar para a base de dados errada
                cAppUtils.tblNUM = 0;

                // Rejects document runs that supplied some but not all arguments. For example,
                // five user arguments give an args count of 6, which lies between 2 and 10, so the
                // run stops with this message. INV runs and runs with an empty document type are
                // exempt, and a run with only the document type (args count 2) passes the test.
                if (KappsUtils.cAppUtils.sDocTipo != "INV" && KappsUtils.cAppUtils.sDocTipo != "" && args.Count() > 2 && args.Count() < 10)
                {
                    sMsg = "Parâmetros insuficientes, verificar se está definida a série de integração nos parâmetros ERP ";
                    // The level is left at 0 on purpose: the outer catch then sets code 3 and
                    // writes the message to the log.
                    iErrorLevel = 0;
                    throw new Exception(sMsg);
                }

                // Print mode reuses the integration argument slots: document type, series, number,
                // branch, copies and report name, in that order. For example, "prog.exe FA A 120
                // 000 2 x x RPT1 x x /IMPDOC" prints document FA A/120 from branch 000, two
                // copies, with report RPT1.
                if (cAppUtils.ImprimeDoc == "/IMPDOC")
                {
                    string sTipoDoc = cAppUtils.sDocTipo;
                    string sSerie = cAppUtils.sInternalStamp;
                    // sysStringToInt converts the number text. The copies value below is narrowed
                    // to short, because the Imprime methods take that type.
                    int iNumero = cConversions.sysStringToInt(cAppUtils.sTipoDoc);
                    string sFilial = cAppUtils.sFecha;
                    short iCopias = (short)cConversions.sysStringToInt(cAppUtils.sSeccao);
                    string sReport = cAppUtils.sModulo;


                    // The ERP client assemblies are loaded from the configured API path, so the
                    // resolve handlers must be attached before the first call into an ERP module.
                    // Any earlier copies are detached first, so each handler is attached once.
                    AppDomain currentDomain = AppDomain.CurrentDomain;
                    currentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
                    currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);
                    currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
                    currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);

                    // Only Primavera V9 and V10 support printing; other ERP values do
                    // nothing and still exit with 0.
                    switch (int.Parse(cAppUtils.ERP))
                    {
                        case (int)cAppUtils.ERPType.Primavera:
                            Primavera9.Primavera9.Imprime(sTipoDoc, sSerie, iNumero, sFilial, iCopias, sReport, ref sMsg);
                            break;
                        case (int)cAppUtils.ERPType.Primavera10:
                            Primavera10.Primavera10.Imprime(sTipoDoc, sSerie, iNumero, sFilial, iCopias, sReport, ref sMsg);
                            break;
                    }
                    // pEndProcess always ends the process. The integration test that follows is
                    // therefore never reached in print mode, whatever the printer returned in
                    // sMsg.
                    cAppUtils.sDocTipo = null;
                    pEndProcess(0);
                }

                // The && binds tighter than ||, so integration starts either for an INV run or
                // whenever sTipoDoc is non-empty. A command line that only names a document type
                // without a target type stays in the form.
                if ((cAppUtils.sDocTipo != null && cAppUtils.sDocTipo == "INV") || cAppUtils.sTipoDoc != null && cAppUtils.sTipoDoc != "")
                    IntegraDocumento(ref sMsg, TerminarProcesso);
            }
            catch (Exception ex)
            {
                // Only failures that set no level of their own are logged here as a general error.
                // Steps that set a level, such as the argument parse with 15, have already been
                // handled and keep their code.
                if (iErrorLevel == 0)
                {
                    iErrorLevel = 3;
                    cAppUtils.AddLog("Erro Geral", ex.Message, 1, ref sLogError, false, false, false);
                }

                pEndProcess(iErrorLevel);
            }
        }

        /// <summary>
        /// Integrates one stock count (sDocTipo "INV") or one set of picked document lines into the
        /// configured ERP. All inputs come from the static cAppUtils fields set by pStartProcess or
        /// IntegraBtn_Click. With bAuto true, each outcome ends the process with an exit code. With
        /// bAuto false, the outcome is shown in a message box, and on error sMsg holds the
        /// exception text for the caller.
        /// </summary>
        private void IntegraDocumento(ref string sMsg, bool bAuto = true)
        {
            // Stays 0 on success. Each failure sets its own code before throwing: 2 or 3 for
            // posting errors, 4 for a count without lines, 5 for a failed count number, 11 for an
            // unrecognised document type, 12 or 14 when an ERP API fails to start, and 15 for a
            // bad user-field index. The catch turns any code still at 0 into 3.
            int iErrorLevel = 0;

            // sysStringToInt converts the count type, and the type is only ever tested against 1
            // and 2. Any other value, including an empty one, takes the branches for "not 1" and
            // "not 2".
            int iTipoContagem = cConversions.sysStringToInt(cAppUtils.sTipoContagem);

            // The ERP assemblies live in the configured API folder, so both resolvers must be
            // attached before the first ERP type is touched. Removing them first means repeated
            // calls from the button never leave the same handler attached twice.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);

            try
            {
                // An empty document type with an empty stamp does nothing. If only one of the two
                // is empty, the else branch at the end reports a missing stamp.
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() != "" && KappsUtils.cAppUtils.sInternalStamp != "")
                {
                    string sSQLCab = "";
                    string sSQLLin = "";
                    
                    if (KappsUtils.cAppUtils.sDocTipo.ToUpper().TrimEnd() == "INV")
                    {
                        string sCampo1, sCampo2;

                        // Count type 1 reads from v_Kapps_Stock_Documents: the header is keyed by
                        // CabKey, the lines by OrigStampHeader, and the ERP count fields EXR, SEC,
                        // TPD and NDC are included. Any other type reads u_Kapps_StockDocs: the
                        // header is keyed by Stamp, the lines by InternalStampDoc, and those four
                        // columns are filled with empty strings, so every consumer sees the same
                        // header shape.
                        if (iTipoContagem == 1)
                        {
                            sCampo1 = "CabKey";
                            sCampo2 = "OrigStampHeader";
                            sSQLCab = "SELECT " + sCampo1 + ", Warehouse, Date as DocDate, DocumentName, EXR, SEC, TPD, NDC FROM v_Kapps_Stock_Documents WITH(NOLOCK) ";
                        } else
                        {
                            sCampo1 = "Stamp";
                            sCampo2 = "InternalStampDoc";
                            sSQLCab = "SELECT " + sCampo1 + ", Warehouse, DocDate, Name as DocumentName, '' as EXR, '' as SEC, '' as TPD, '' as NDC  FROM u_Kapps_StockDocs WITH(NOLOCK) ";
                        }

                        // The stamp is right-trimmed for the header key before it is escaped and
                        // quoted.
                        sSQLCab += "WHERE " + sCampo1 + " = '" + pSqlText(KappsUtils.cAppUtils.sInternalStamp.TrimEnd()) + "'";

                        // Lines already synchronised (Syncr = 'S') are left out, so running the
                        // same count again posts only what is still pending.
                        sSQLLin = "SELECT Ref, Description, Warehouse, Location, Qty, Lot, Validade, ProductionDate, SerialNumber, MovDate FROM u_Kapps_StockLines WITH(NOLOCK) WHERE " + sCampo2 + " = '" + pSqlText(KappsUtils.cAppUtils.sInternalStamp) + "' and Syncr<>'S'";

                        // For Eticadata and Primavera V9, identical lines are summed into
                        // one row per article, location, lot, dates and serial. Each row carries
                        // the latest MovDate of its group through the correlated TOP 1 subquery.
                        // There is no space between the Syncr test and GROUP BY.
                        if (int.Parse(KappsUtils.cAppUtils.ERP) == (int)cAppUtils.ERPType.Eticadata || int.Parse(KappsUtils.cAppUtils.ERP) == (int)cAppUtils.ERPType.Primavera)
                        {
                            sSQLLin = "SELECT lin.Ref, lin.Description, lin.Warehouse, lin.Location, SUM(Qty) as Qty, lin.Lot, lin.Validade, lin.ProductionDate, lin.SerialNumber";
                            sSQLLin += ", (SELECT TOP 1 MovDate FROM u_Kapps_StockLines temp WHERE temp." + sCampo2 + " = '" + pSqlText(KappsUtils.cAppUtils.sInternalStamp) + "' and temp.Syncr<>'S' ";
                            sSQLLin += "and temp.Ref=lin.Ref and temp.Description=lin.Description and temp.Warehouse=lin.Warehouse and temp.Location=lin.Location and temp.Lot=lin.Lot and temp.Validade=lin.Validade and temp.ProductionDate=lin.ProductionDate and temp.SerialNumber=lin.SerialNumber ";
                            sSQLLin += "ORDER BY temp.MovDate DESC) as MovDate ";
                            sSQLLin += "FROM u_Kapps_StockLines lin WITH(NOLOCK) ";
                            sSQLLin += "WHERE lin." + sCampo2 + " = '" + pSqlText(KappsUtils.cAppUtils.sInternalStamp) + "' and lin.Syncr<>'S'";
                            sSQLLin += "GROUP BY lin.Ref, lin.Description, lin.Warehouse, lin.Location, lin.Lot, lin.Validade, lin.ProductionDate, lin.SerialNumber ";
                        }
                        
                        // The header query text is logged before it runs, so a run that fails
                        // afterwards still leaves the exact SQL in the log.
                        KappsUtils.cAppUtils.AddLog("A listar os dados para integrar a contagem", sSQLCab, 1, ref sLogError, true, false, false);
                        // The header table is kept in the static cAppUtils field, and each ERP
                        // module receives it as its first argument.
                        KappsUtils.cAppUtils.dtkCabInventarios = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLCab, out sMsg);
                        // ERP_RunQryWithResult reports failure through a non-empty sMsg rather
                        // than by throwing. Each such check turns that message into an exception,
                        // so the catch ends the run.
                        if (sMsg != "")
                        {
                            KappsUtils.cAppUtils.AddLog("Erro a  listar os dados para integrar", sSQLCab, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }

                        // A missing or empty header table means the stamp matched no count
                        // document. The else branch at the end of this block then reports
                        // "Documento não encontrado!".
                        if (KappsUtils.cAppUtils.dtkCabInventarios != null && KappsUtils.cAppUtils.dtkCabInventarios.Rows.Count > 0)
                        {
                            // For every ERP except Eticadata, the lines are read here, before
                            // parameters are loaded. Eticadata reads them later only for count
                            // type 2, because its type 1 path posts counts already stored in the
                            // ERP and never uses these lines.
                            if (int.Parse(KappsUtils.cAppUtils.ERP) != (int)cAppUtils.ERPType.Eticadata)
                            {
                                KappsUtils.cAppUtils.dtkLinInventarios = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLLin, out sMsg);
                                if (sMsg != "")
                                {
                                    KappsUtils.cAppUtils.AddLog("Erro a  listar os dados para integrar", sSQLLin, 1, ref sLogError, true, false, false);
                                    throw new Exception(sMsg);
                                }
                            }

                            string sSetorAtividade = "";
                            string sMoeda = "";
                            string sTDInventario = "";
                            string sRegimeIva = "";
                            string sSeccao = "";

                            // Only parameters of type USR, in the group named by the integration
                            // user and with APPCODE 'SYT', are read. A different user argument
                            // therefore gives a different sector, currency, count document type
                            // and VAT regime.
                            string t_sqlparam = "SELECT par.ParameterValue, par.ParameterID ";
                            t_sqlparam += "FROM u_Kapps_Parameters par ";
                            t_sqlparam += "WHERE par.ParameterID IN('SETOR','MOEDA','TIPO_DOC_CONTAGENS','REGIME_IVA','COD_LOTE','IGNORE_PROFIT_MARGIN') ";
                            t_sqlparam += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                            t_sqlparam += "and par.APPCODE = 'SYT'";

                            DataTable dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(t_sqlparam, out sMsg);
                            if (sMsg != "")
                            {
                                KappsUtils.cAppUtils.AddLog("Erro a  verificar o parâmetro de reserva de quantidade!", t_sqlparam, 1, ref sLogError, true, false, false);
                                throw new Exception(sMsg);
                            }

                            // If a parameter ID appears more than once, the last row read wins.
                            // IDs not in the switch are ignored.
                            foreach (DataRow row in dttparams.Rows)
                            {
                                switch (row[1].ToString())
                                {
                                    case "SETOR":
                                        sSetorAtividade = row[0].ToString();
                                        break;
                                    case "MOEDA":
                                        sMoeda = row[0].ToString();
                                        break;
                                    case "TIPO_DOC_CONTAGENS":
                                        sTDInventario = row[0].ToString();
                                        break;
                                    case "REGIME_IVA":
                                        sRegimeIva = row[0].ToString();
                                        break;
                                    case "COD_LOTE":
                                        sSeccao = row[0].ToString();
                                        break;
                                    case "IGNORE_PROFIT_MARGIN":
                                        // This only ever turns the flag on. A value other than "1"
                                        // leaves bIgnoraMargemMinima as it already was in
                                        // cAppUtils.
                                        if (row[0].ToString() == "1") KappsUtils.cAppUtils.bIgnoraMargemMinima = true;
                                        break;
                                }
                            }

                            // The count document type is required by every ERP path below, so a
                            // missing TIPO_DOC_CONTAGENS stops the run before any API is started.
                            if (sTDInventario == "")
                            {
                                throw new Exception("Código de inventário não está definido nos parâmetros do utilizador");
                            }

                            // Each case starts its API, posts the count, releases the API and ends
                            // the run. An ERP value that matches no case posts nothing and calls
                            // no pEndProcess, so control goes back to the caller.
                            switch (int.Parse(KappsUtils.cAppUtils.ERP))
                            {
                                // Eticadata count. Type 2 posts the lines directly; type 1 posts
                                // each count number already recorded in the ERP for the source
                                // document. On error the API is released in the catch below.
                                case (int)cAppUtils.ERPType.Eticadata:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 9, ref sLogError, true, false, false);

                                    // Eticadata is the only ERP that takes explicit connection
                                    // data: the server, the system database, the SQL and ERP
                                    // credentials, and the company code from the settings.
                                    if (Eticadata19.Eticadata19.pInitAPI(KappsUtils.cAppUtils.SERVIDOR, KappsUtils.cAppUtils.BDSISTEMA, KappsUtils.cAppUtils.UTILIZADOR_SQL, KappsUtils.cAppUtils.PASSWORD_SQL, KappsUtils.cAppUtils.UTILIZADOR_ERP, KappsUtils.cAppUtils.PASSWORD_ERP, KappsUtils.cAppUtils.CODIGO_EMPRESA, out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 9, ref sLogError, true, false, false);

                                        // For count type 2, the lines are read now and posted
                                        // together with the header in one pInventario call.
                                        if (iTipoContagem == 2)
                                        {
                                            KappsUtils.cAppUtils.dtkLinInventarios = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLLin, out sMsg);
                                            if (sMsg != "")
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro a  listar os dados para integrar", sSQLLin, 1, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }

                                            Eticadata19.Eticadata19.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, sTDInventario, iTipoContagem, ref sMsg);
                                        } else
                                        {
                                            // These are filled from the header row and identify
                                            // the ERP count document: exercise, section and
                                            // number. The number starts at 1 only as a placeholder
                                            // until each count number is read.
                                            string sSQLNumContagem = "";
                                            string sODLEXR = "";
                                            string sODLSEC = "";
                                            int iODLNDC = 0;
                                            int iNumContagem = 1;

                                            // Each header row overwrites the three values, so with
                                            // several rows the last one read is used.
                                            foreach (DataRow dr in KappsUtils.cAppUtils.dtkCabInventarios.Rows)
                                            {
                                                sODLEXR = dr["EXR"].ToString();
                                                sODLSEC = dr["SEC"].ToString();
                                                // int.Parse throws on an empty or non-numeric NDC.
                                                // The run then ends with code 3 through the catch.
                                                iODLNDC = int.Parse(dr["NDC"].ToString());
                                            }

                                            // Finds the distinct count numbers that the ERP
                                            // already holds for the pending lines of this
                                            // document. A line matches on warehouse, article,
                                            // location and lot, and NULL locations and lots are
                                            // treated as empty strings.
                                            sSQLNumContagem = "SELECT lin.intNumContagem ";
                                            sSQLNumContagem += "FROM u_Kapps_StockLines con WITH(NOLOCK) ";
                                            sSQLNumContagem += "LEFT JOIN Mov_InventarioCont_Lin lin WITH(NOLOCK) on ";
                                            sSQLNumContagem += "   lin.strCodSeccao='" + pSqlText(sODLSEC) + "' and lin.strAbrevTpDoc='" + pSqlText(sTDInventario) + "' ";
                                            sSQLNumContagem += "   and lin.strCodExercicio='" + pSqlText(sODLEXR) + "' and lin.intNumero=" + iODLNDC.ToString();
                                            sSQLNumContagem += "   and lin.strCodArmazem= con.Warehouse ";
                                            sSQLNumContagem += "   and ISNULL(lin.strCodLocalizacao,'')=ISNULL(con.Location,'') ";
                                            sSQLNumContagem += "   and lin.strCodArtigo=con.Ref ";
                                            sSQLNumContagem += "   and isnull(lin.strCodLote,'')=con.Lot ";
                                            // The source key is rebuilt as
                                            // section*type*exercise*number. For example, section
                                            // S1, count type INV, exercise E1 and number 7 give
                                            // the key 'S1*INV*E1*7'.
                                            sSQLNumContagem += "WHERE con.OrigStampHeader='" + pSqlText(sODLSEC) + "*" + pSqlText(sTDInventario) + "*" + pSqlText(sODLEXR) + "*" + iODLNDC.ToString() + "' ";
                                            // Only active, not yet synchronised lines that found a
                                            // matching ERP count line are counted. GROUP BY then
                                            // returns each count number once.
                                            sSQLNumContagem += "and con.Status='A' and con.Syncr='N' and lin.intNumContagem is not null ";
                                            sSQLNumContagem += "GROUP BY lin.intNumContagem";

                                            // The header table in cAppUtils is replaced by the
                                            // list of count numbers; the loop below reads it by
                                            // the intNumContagem column.
                                            KappsUtils.cAppUtils.dtkCabInventarios = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLNumContagem, out sMsg);
                                            if (sMsg != "")
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro a  listar os dados para integrar", sSQLNumContagem, 9, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }

                                            // No matching count number means nothing pending to
                                            // post. Code 4 tells this apart from API and posting
                                            // errors.
                                            if (KappsUtils.cAppUtils.dtkCabInventarios == null || KappsUtils.cAppUtils.dtkCabInventarios.Rows.Count == 0)
                                            {
                                                iErrorLevel = 4;
                                                sMsg = "Documento sem linhas";
                                                KappsUtils.cAppUtils.AddLog("Documento sem linhas", "", 9, ref sLogError, true, false, false);
                                                throw new System.Exception(sMsg);
                                            }

                                            // Each count number is posted in its own
                                            // pInventarioAssistido call. The first failure stops
                                            // the loop with code 5, so later numbers are not
                                            // posted.
                                            foreach (DataRow dr in KappsUtils.cAppUtils.dtkCabInventarios.Rows)
                                            {
                                                iNumContagem = int.Parse(dr["intNumContagem"].ToString());
                                                Eticadata19.Eticadata19.pInventarioAssistido(sTDInventario, sODLEXR, sODLSEC, iODLNDC, iNumContagem, out sMsg);
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 5;
                                                    KappsUtils.cAppUtils.AddLog(sMsg, sSQLNumContagem, 9, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                            }
                                        }

                                        // This check catches an error message returned by
                                        // pInventario in the type 2 path. In the type 1 path, any
                                        // failure has already thrown inside the loop.
                                        if (sMsg != "")
                                        {
                                            iErrorLevel = 2;
                                            KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 9, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        KappsUtils.cAppUtils.AddLog("Fim da integração", "", 9, ref sLogError, true, false, false);

                                        // The API is released here only on success. On failure,
                                        // the catch at the end of the method releases it.
                                        Eticadata19.Eticadata19.pDisposeAPI();
                                    }
                                    else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 9, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    // In automatic mode the process ends with the level reached,
                                    // which is 0 here because every failure threw. From the
                                    // button, the outcome is shown instead.
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                    {
                                        // At this point iErrorLevel is always 0, because failures
                                        // have already left through the catch, so the success text
                                        // is what the user sees.
                                        if (iErrorLevel == 0)
                                            MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                        else
                                            MSSDUtils.cUtils.ShowInfo(sMsg, "");
                                    }
                                    break;
                                // Primavera V9 count. The lines were read earlier already grouped
                                // by the query built for Primavera V9.
                                case (int)cAppUtils.ERPType.Primavera:
                                    // Primavera V9 takes no connection arguments here. Its lines
                                    // were read before the parameters, and for this ERP they come
                                    // from the grouped query with summed quantities.
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 4, ref sLogError, true, false, false);

                                    if (Primavera9.Primavera9.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 4, ref sLogError, true, false, false);
                                        // Only the header table, the line table and the count type
                                        // are passed. The user parameters read above are not used
                                        // by this ERP.
                                        Primavera9.Primavera9.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, iTipoContagem, ref sMsg);
                                        if (sMsg != "")
                                        {
                                            iErrorLevel = 2;
                                            KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 4, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        } else
                                            KappsUtils.cAppUtils.AddLog("Fim da integração", "", 4, ref sLogError, true, false, false);

                                        Primavera9.Primavera9.pDisposeAPI();
                                    } else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 4, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }

                                    // From the button the success message is shown
                                    // unconditionally, because any failure has already thrown.
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Sage 100c needs the most user parameters for counts: activity
                                // sector, currency, count document type and VAT regime, all read
                                // from the integration user's group.
                                case (int)cAppUtils.ERPType.Sage100C:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 5, ref sLogError, true, false, false);

                                    if (Sage100c.Sage100c.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 5, ref sLogError, true, false, false);

                                        Sage100c.Sage100c.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, sSetorAtividade, sMoeda, sTDInventario, sRegimeIva, iTipoContagem, ref sMsg);
                                        if (sMsg != "")
                                        {
                                            iErrorLevel = 2;
                                            KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 5, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        } else
                                            KappsUtils.cAppUtils.AddLog("Fim da integração", "", 5, ref sLogError, true, false, false);


                                        // The API is released only after a successful post. On
                                        // error, the catch releases it.
                                        Sage100c.Sage100c.pDisposeAPI();
                                    } else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 5, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }



                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Sendys has no API to start or release. Its module is called
                                // directly with the currency and the count document type.
                                case (int)cAppUtils.ERPType.Sendys:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 6, ref sLogError, true, false, false);
                                    Sendys.Sendys.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, sMoeda, sTDInventario, iTipoContagem, ref sMsg);
                                    if (sMsg != "")
                                    {
                                        iErrorLevel = 2;
                                        KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 6, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    } else
                                        KappsUtils.cAppUtils.AddLog("Fim da integração", "", 6, ref sLogError, true, false, false);


                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // For Sage 50c, the COD_LOTE parameter is what reaches the module,
                                // in the position of the section argument.
                                case (int)cAppUtils.ERPType.Sage50C:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 7, ref sLogError, true, false, false);

                                    if (Sage50c.Sage50c.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 7, ref sLogError, true, false, false);
                                        Sage50c.Sage50c.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, sTDInventario, sMoeda, sSeccao, iTipoContagem, ref sMsg);
                                        if (sMsg != "")
                                        {
                                            iErrorLevel = 2;
                                            KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 7, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        } else
                                            KappsUtils.cAppUtils.AddLog("Fim da integração", "", 7, ref sLogError, true, false, false);

                                        // This dispose runs only when pInventario returned no
                                        // message. Failures are released in the catch.
                                        Sage50c.Sage50c.pDisposeAPI();
                                    } else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 7, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Primavera V10 follows the same path as V9: start the API, post
                                // the header and lines with the count type, then release.
                                case (int)cAppUtils.ERPType.Primavera10:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 8, ref sLogError, true, false, false);
                                    if (Primavera10.Primavera10.pInitAPI(out sMsg))
                                    {

                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 8, ref sLogError, true, false, false);
                                        Primavera10.Primavera10.pInventario(KappsUtils.cAppUtils.dtkCabInventarios, KappsUtils.cAppUtils.dtkLinInventarios, iTipoContagem, ref sMsg);

                                        if (sMsg != "")
                                        {
                                            iErrorLevel = 2;
                                            KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 8, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        } else
                                            KappsUtils.cAppUtils.AddLog("Fim da integração", "", 8, ref sLogError, true, false, false);

                                        Primavera10.Primavera10.pDisposeAPI();
                                    } else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 8, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;
                            }
                        } else
                        {
                            // The count header was not found. The message and the header SQL are
                            // logged together, so the stamp can be checked.
                            sMsg = "Documento não encontrado!";
                            KappsUtils.cAppUtils.AddLog(sMsg, sSQLCab, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                    }
                    else
                    {
                        // This branch handles all non-INV document types, such as the DCO and DSO
                        // origins set by IntegraBtn_Click. It loads process settings, then the
                        // pending lines, then posts them through the chosen ERP.
                        string sSQL = "";
                        string sSQLCampos = "";

                        
                        // These build the user-field part of the line query. sField_cab1 goes into
                        // SELECT and sField_cab2 into GROUP BY. A field with an integration name
                        // adds its real column to both lists. A field without one adds a constant
                        // empty column only to SELECT, since a constant does not have to be
                        // grouped.
                        string sField_cab1 = "";
                        string sField_cab2 = "";

                        // The process settings are keyed by the process ID from the command line
                        // (or left over from the startup arguments when running from the button).
                        // They decide the user-field mapping, printing, error handling and line
                        // order.
                        sSQLCampos = "SELECT ParameterValue, ParameterID FROM u_Kapps_Parameters ";
                        sSQLCampos += "WHERE ParameterGroup = '" + pSqlText(cAppUtils.sProcessIDSelecionado) + "' ";
                        sSQLCampos += "AND ParameterID in ('CAB_USER_FIELD1_INTEGRATION_NAME','CAB_USER_FIELD2_INTEGRATION_NAME','CAB_USER_FIELD3_INTEGRATION_NAME','LIN_USER_FIELD1_INTEGRATION_NAME','LIN_USER_FIELD2_INTEGRATION_NAME','LIN_USER_FIELD3_INTEGRATION_NAME'";
                        sSQLCampos += ",'CAB_USER_FIELD1_TYPE','CAB_USER_FIELD2_TYPE','CAB_USER_FIELD3_TYPE','LIN_USER_FIELD1_TYPE','LIN_USER_FIELD2_TYPE','LIN_USER_FIELD3_TYPE'";
                        sSQLCampos += ",'REPORT_NAME','NUMBER_COPIES', 'PRINT_DOCUMENT', 'CONTINUE_AT_ERROR'";
                        sSQLCampos += ",'ORDER_INTEGRATION', 'GRIDFORSERIALNUMBERS')";

                        DataTable dttUserFields = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLCampos, out sMsg);
                        if (sMsg != "")
                        {
                            KappsUtils.cAppUtils.AddLog("Erro a listar os dados dos campos de utilizador", sSQLCampos, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }

                        string cab_user_field1_integration_name = "";
                        string cab_user_field2_integration_name = "";
                        string cab_user_field3_integration_name = "";
                        string lin_user_field1_integration_name = "";
                        string lin_user_field2_integration_name = "";
                        string lin_user_field3_integration_name = "";
                        string cab_user_field1_type = "";
                        string cab_user_field2_type = "";
                        string cab_user_field3_type = "";
                        string lin_user_field1_type = "";
                        string lin_user_field2_type = "";
                        string lin_user_field3_type = "";

                        string sOrdemIntegracao = "";

                        // An empty result means the process ID matched nothing. The else branch
                        // logs the query and stops the run.
                        if (dttUserFields != null && dttUserFields.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dttUserFields.Rows)
                            {
                                switch (dr[1].ToString())
                                {
                                    case "CAB_USER_FIELD1_INTEGRATION_NAME":
                                        cab_user_field1_integration_name = dr[0].ToString();
                                        if (cab_user_field1_integration_name != "")
                                        {
                                            // Example: if CAB_USER_FIELD1_INTEGRATION_NAME holds X
                                            // and CAB_USER_FIELD2_INTEGRATION_NAME is empty,
                                            // sField_cab1 becomes ",CabUserField1, CAST('' as
                                            // varchar(1)) as CabUserField2" and sField_cab2
                                            // becomes ",CabUserField1". The columns are added in
                                            // the order the parameter rows arrive.
                                            sField_cab1 += ",CabUserField1";
                                            sField_cab2 += ",CabUserField1";
                                        }
                                        else
                                        {
                                            // The constant column keeps the CabUserField1 name in
                                            // the result, so the ERP modules can read the column
                                            // by name whether or not the field is mapped.
                                            sField_cab1 += ", CAST('' as varchar(1)) as CabUserField1";
                                        }
                                        break;
                                    case "CAB_USER_FIELD2_INTEGRATION_NAME":
                                        cab_user_field2_integration_name = dr[0].ToString();
                                        if (cab_user_field2_integration_name != "")
                                        {
                                            sField_cab1 += ",CabUserField2";
                                            sField_cab2 += ",CabUserField2";
                                        }
                                        else
                                        {
                                            sField_cab1 += ", CAST('' as varchar(1)) as CabUserField2";
                                        }
                                        break;
                                    case "CAB_USER_FIELD3_INTEGRATION_NAME":
                                        cab_user_field3_integration_name = dr[0].ToString();
                                        if (cab_user_field3_integration_name != "")
                                        {
                                            sField_cab1 += ",CabUserField3";
                                            sField_cab2 += ",CabUserField3";
                                        }
                                        else
                                        {
                                            sField_cab1 += ", CAST('' as varchar(1)) as CabUserField3";
                                        }
                                        break;
                                    case "LIN_USER_FIELD1_INTEGRATION_NAME":
                                        lin_user_field1_integration_name = dr[0].ToString();
                                        if (lin_user_field1_integration_name != "")
                                        {
                                            sField_cab1 += ",LinUserField1";
                                            sField_cab2 += ",LinUserField1";
                                        }
                                        else
                                        {
                                            sField_cab1 += ", CAST('' as varchar(1)) as LinUserField1";
                                        }
                                        break;
                                    case "LIN_USER_FIELD2_INTEGRATION_NAME":
                                        lin_user_field2_integration_name = dr[0].ToString();
                                        if (lin_user_field2_integration_name != "")
                                        {
                                            sField_cab1 += ",LinUserField2";
                                            sField_cab2 += ",LinUserField2";
                                        }
                                        else
                                        {
                                            sField_cab1 += ", CAST('' as varchar(1)) as LinUserField2";
                                        }
                                        break;
                                    case "LIN_USER_FIELD3_INTEGRATION_NAME":
                                        lin_user_field3_integration_name = dr[0].ToString();
                                        if (lin_user_field3_integration_name != "")
                                        {
                                            sField_cab1 += ",LinUserField3";
                                            sField_cab2 += ",LinUserField3";
                                        }
                                        else
                                        {
                                            sField_cab1 += ", CAST('' as varchar(1)) as LinUserField3";
                                        }
                                        break;

                                    case "CAB_USER_FIELD1_TYPE":
                                        // Field types are lowercased here, so the comparisons in
                                        // the ERP modules see one case only.
                                        cab_user_field1_type = dr[0].ToString().ToLower();
                                        break;
                                    case "CAB_USER_FIELD2_TYPE":
                                        cab_user_field2_type = dr[0].ToString().ToLower();
                                        break;
                                    case "CAB_USER_FIELD3_TYPE":
                                        cab_user_field3_type = dr[0].ToString().ToLower();
                                        break;
                                    case "LIN_USER_FIELD1_TYPE":
                                        lin_user_field1_type = dr[0].ToString().ToLower();
                                        break;
                                    case "LIN_USER_FIELD2_TYPE":
                                        lin_user_field2_type = dr[0].ToString().ToLower();
                                        break;
                                    case "LIN_USER_FIELD3_TYPE":
                                        lin_user_field3_type = dr[0].ToString().ToLower();
                                        break;
                                    case "REPORT_NAME":
                                        cAppUtils.sNomeReport = dr[0].ToString();
                                        break;
                                    case "NUMBER_COPIES":
                                        // short.Parse throws on an empty or non-numeric copy
                                        // count. The run then ends with code 3 through the catch.
                                        cAppUtils.iNumeroCopias = short.Parse(dr[0].ToString());
                                        break;
                                    case "PRINT_DOCUMENT":
                                        cAppUtils.iImprimeDocumento = short.Parse(dr[0].ToString());
                                        break;
                                    case "CONTINUE_AT_ERROR":
                                        // Like the other flag parameters, this only switches the
                                        // global flag on. A value other than "1" leaves its
                                        // current state.
                                        if (dr[0].ToString() == "1") cAppUtils.bContinua_AT_Error = true;
                                        break;
                                    case "ORDER_INTEGRATION":
                                        sOrdemIntegracao = dr[0].ToString();
                                        break;
                                    case "GRIDFORSERIALNUMBERS":
                                        if (dr[0].ToString() == "1") cAppUtils.bNumerosSerieGrelha = true;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // The exception carries sMsg from the query, so the detail of this
                            // failure is in the logged SQL.
                            KappsUtils.cAppUtils.AddLog("Processo não encontrado!", sSQLCampos, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg); 
                        }

                        string sSQLParams;
                        
                        // The three line-kind flags are read for the integration user. The second
                        // half of the UNION ALL adds STOCK_CTRL, which is read without any group
                        // or type filter.
                        sSQLParams = "SELECT par.ParameterValue, par.ParameterID FROM u_Kapps_Parameters par WHERE par.ParameterID IN('LINHA_ESPECIAL','LINHA_COMENTARIO','LINHA_PORTES') ";
                        sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                        sSQLParams += "and par.APPCODE = 'SYT'";

                        sSQLParams += " UNION ALL ";

                        sSQLParams += "SELECT par.ParameterValue, par.ParameterID ";
                        sSQLParams += "FROM u_Kapps_Parameters par ";
                        // STOCK_CTRL has no ParameterGroup or APPCODE condition, so every row with
                        // this ID in the table is returned. The loop applies them in order.
                        sSQLParams += "WHERE par.ParameterID = 'STOCK_CTRL'";

                        DataTable dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                        if (sMsg != "")
                        {
                            KappsUtils.cAppUtils.AddLog("Erro a verificar os parâmetros do utilizador!", sSQLParams, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }

                        foreach (DataRow row in dttparams.Rows)
                        {
                            switch (row[1].ToString())
                            {
                                case "LINHA_ESPECIAL":
                                    if (row[0].ToString() == "1") KappsUtils.cAppUtils.bLinhaEspecial = true;
                                    break;
                                case "LINHA_COMENTARIO":
                                    if (row[0].ToString() == "1") KappsUtils.cAppUtils.bLinhaComentario = true;
                                    break;
                                case "LINHA_PORTES":
                                    if (row[0].ToString() == "1") KappsUtils.cAppUtils.bLinhaPortes = true;
                                    break;
                                case "STOCK_CTRL":
                                    // Only the value "0" turns off negative stock. Any other value
                                    // leaves bPermiteStocksNegativos as it already was.
                                    if (row[0].ToString() == "0") KappsUtils.cAppUtils.bPermiteStocksNegativos = false;
                                    break;
                            }
                        }

                        // A DCO run can cover several source documents. Its stamps are expanded by
                        // pSqlInList and matched against StampBo, and only active lines (Status
                        // 'A') are taken. Other origins are matched on the single
                        // InternalStampDoc.
                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                        {
                            // Quantities, second quantities and net weights are summed over
                            // identical lines, so repeated picks of the same line, lot, serial and
                            // time become one row. The user-field lists built above are inserted
                            // after LineClose in both SELECT and GROUP BY.
                            sSQL = "SELECT StampBo,StampBi,StampLin,Ref,Description,SUM(Qty) AS Qty,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,SUM(Qty2) AS Qty2,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab1 + ",DeliveryCustomer, DeliveryCode, ProductionDate ";
                            // UsaPeso and TipoNumeroSerie come from correlated subqueries on
                            // v_Kapps_Articles for each article. UsaPeso is 0 when UseWeight is
                            // NULL.
                            sSQL += ",SUM(NetWeight) as PesoTotal, (SELECT ISNULL(UseWeight,0) FROM v_Kapps_Articles WHERE code=u_Kapps_DossierLin.Ref) AS UsaPeso ";
                            sSQL += ",(SELECT UseSerialNumber FROM v_Kapps_Articles WHERE code = u_Kapps_DossierLin.Ref) AS TipoNumeroSerie ";
                            sSQL += "FROM u_Kapps_DossierLin (NOLOCK) ";
                            // The terminal number goes in unquoted after pSqlNumber. Only lines
                            // picked on the terminal given on the command line are integrated.
                            sSQL += "WHERE StampBo IN(" + pSqlInList(cAppUtils.sInternalStamp) + ") AND Status = 'A' AND Integrada = 'N'  AND StampBi <> '' and TerminalID = " + pSqlNumber(KappsUtils.cAppUtils.sTerminalID) + " ";
                            sSQL += "GROUP BY StampBo,StampBi,StampLin,Ref,Description,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab2 + ",DeliveryCustomer, DeliveryCode, ProductionDate ";
                            // The two halves differ only in the StampBi test: lines with a
                            // non-empty StampBi, then lines with an empty one. UNION ALL keeps
                            // both sets without removing duplicates.
                            sSQL += "UNION ALL ";
                            sSQL += "SELECT StampBo,StampBi,StampLin,Ref,Description,SUM(Qty) AS Qty,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,SUM(Qty2) AS Qty2,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab1 + ",DeliveryCustomer, DeliveryCode, ProductionDate ";
                            sSQL += ",SUM(NetWeight) as PesoTotal, (SELECT ISNULL(UseWeight,0) FROM v_Kapps_Articles WHERE code=u_Kapps_DossierLin.Ref) AS UsaPeso ";
                            sSQL += ",(SELECT UseSerialNumber FROM v_Kapps_Articles WHERE code = u_Kapps_DossierLin.Ref) AS TipoNumeroSerie ";
                            sSQL += "FROM u_Kapps_DossierLin (NOLOCK) ";
                            sSQL += "WHERE StampBo IN(" + pSqlInList(cAppUtils.sInternalStamp) + ") AND Status = 'A' AND Integrada = 'N'  AND StampBi = ''  and TerminalID = " + pSqlNumber(KappsUtils.cAppUtils.sTerminalID) + " ";
                            sSQL += "GROUP BY StampBo,StampBi,StampLin,Ref,Description,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab2 + ",DeliveryCustomer, DeliveryCode, ProductionDate ";
                        }
                        else
                        {
                            // The non-DCO query lists StampLin first and filters by a single
                            // document stamp without a Status test.
                            sSQL = "SELECT StampLin,StampBo,StampBi,Ref,Description,SUM(Qty) AS Qty,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,SUM(Qty2) AS Qty2,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab1;
                            sSQL += ",DeliveryCustomer, DeliveryCode, ProductionDate ,(SELECT UseSerialNumber FROM v_Kapps_Articles WHERE code=u_Kapps_DossierLin.Ref) AS TipoNumeroSerie ";
                            sSQL += ",SUM(NetWeight) as PesoTotal, (SELECT ISNULL(UseWeight,0) FROM v_Kapps_Articles WHERE code=u_Kapps_DossierLin.Ref) AS UsaPeso ";
                            sSQL += "FROM u_Kapps_DossierLin (NOLOCK) ";
                            sSQL += "WHERE InternalStampDoc = '" + pSqlText(cAppUtils.sInternalStamp) + "' AND Integrada = 'N'  and TerminalID = " + pSqlNumber(KappsUtils.cAppUtils.sTerminalID) + " ";
                            sSQL += "GROUP BY StampLin,StampBo,StampBi,Ref,Description,Lot,Serial,MovDate,DocType,DocNumber,Process,Validade,Warehouse,Location,ExternalDocNum,EntityType,EntityNumber,InternalStampDoc,UnitPrice,QtyUM,Qty2UM,WarehouseOut,LocationOut,MovTime,OriLineNumber,LineClose" + sField_cab2 + ",DeliveryCustomer,DeliveryCode,ProductionDate ";
                        }

                        // For the modules PIC, PAC, REC and OUT, ORDER_INTEGRATION chooses the
                        // order in which lines reach the ERP. The ORDER BY is appended after the
                        // last SELECT, so for a DCO union it sorts the combined result.
                        switch (cAppUtils.sModulo)
                        {
                            case "PIC":
                            case "PAC":
                            case "REC":
                            case "OUT":
                                // Values other than 0 to 3 add no ORDER BY, and the database then
                                // returns the rows in no guaranteed order.
                                switch (sOrdemIntegracao)
                                {
                                    case "0": //Ordem de picagem
                                        sSQL += "ORDER BY StampBo, MovDate,MovTime";
                                        break;
                                    case "1":
                                        sSQL += "ORDER BY StampBo, OriLineNumber, Lot, Serial, MovDate,MovTime";
                                        break;
                                    case "2": //Referencia>Lote>Nº serie
                                        sSQL += "ORDER BY StampBo, Ref, Lot, Serial, Location, MovDate, MovTime";
                                        break;
                                    case "3": //Descrição>Lote>Nº serie
                                        sSQL += "ORDER BY StampBo, Description, Lot, Serial, Location, MovDate, MovTime";
                                        break;
                                }
                                break;
                            // Other modules are sorted by movement date and time for Mastersaf,
                            // and by StampBo and StampLin for every other ERP.
                            default:
                                
                                // ERP holds the index as text, so it is compared with Mastersaf's
                                // index in text form.
                                if (KappsUtils.cAppUtils.ERP == ((int)KappsUtils.cAppUtils.ERPType.Mastersaf).ToString())
                                {
                                    sSQL += "ORDER BY StampBo, MovDate,MovTime";
                                } else sSQL += "ORDER BY StampBo, StampLin";
                                    break;
                        }

                        // The full line query is logged before it runs, so the logged SQL can be
                        // run by hand when no lines come back.
                        KappsUtils.cAppUtils.AddLog("A listar os dados para integrar", sSQL, 1, ref sLogError, true, false, false);
                        KappsUtils.cAppUtils.dtklinhas = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQL, out sMsg);

                        if (sMsg != "")
                        {
                            KappsUtils.cAppUtils.AddLog("Erro a  listar os dados para integrar", sSQL, 1, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        

                        // An empty result skips all ERP work and goes to the "Sem linhas para
                        // integrar" branch at the end, with exit code 1 in automatic mode.
                        if (KappsUtils.cAppUtils.dtklinhas != null && KappsUtils.cAppUtils.dtklinhas.Rows.Count > 0)
                        {
                            // Reservation setting for sales. It starts empty and is filled only by
                            // the Primavera and Sage 100c paths, from RESERVA_QUANTIDADES.
                            string sQtyReserva = "";


                            switch (int.Parse(KappsUtils.cAppUtils.ERP))
                            {

                                case (int)cAppUtils.ERPType.Eticadata:

                                    iErrorLevel = 0;

                                    // For Eticadata, the line user-field parameters must hold a
                                    // field index rather than a name. The short.Parse calls only
                                    // validate that; the values are not kept. Any text that is not
                                    // a number stops the run with code 15 before the API is
                                    // started.
                                    try{
                                        if (lin_user_field1_integration_name != "") short.Parse(lin_user_field1_integration_name);
                                        if (lin_user_field2_integration_name != "") short.Parse(lin_user_field2_integration_name);
                                        if (lin_user_field3_integration_name != "") short.Parse(lin_user_field3_integration_name);
                                    } catch (Exception t_ex) {
                                        iErrorLevel = 15;
                                        sMsg = "[Linha: Nome do campo de utilizador onde vai integrar] em vez do nome tem que indicar o index de 1 a 10" + Environment.NewLine + t_ex.Message;
                                        KappsUtils.cAppUtils.AddLog("Erro no Parâmetro", sMsg, 9, ref sLogError, true, false, false);
                                        throw new System.Exception(sMsg);
                                    }

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 9, ref sLogError, true, false, false);

                                    // The API is started with the stored connection settings. If
                                    // it fails, the else branch sets code 14, which in this path
                                    // stands apart from the 12 used by the other ERPs.
                                    if (Eticadata19.Eticadata19.pInitAPI(KappsUtils.cAppUtils.SERVIDOR, KappsUtils.cAppUtils.BDSISTEMA, KappsUtils.cAppUtils.UTILIZADOR_SQL, KappsUtils.cAppUtils.PASSWORD_SQL, KappsUtils.cAppUtils.UTILIZADOR_ERP, KappsUtils.cAppUtils.PASSWORD_ERP, KappsUtils.cAppUtils.CODIGO_EMPRESA,out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 9, ref sLogError, true, false, false);
                                        // The document type returned by Eticadata decides the
                                        // posting path: C customer, F supplier, S stock. Anything
                                        // else raises level 11 after the API was initialised; the
                                        // catch below releases it.
                                        Eticadata19.Eticadata19.pTipoDocIntegrar(KappsUtils.cAppUtils.sTipoDoc, out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bEncomendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bStock, out sMsg);

                                        // For DCO runs this becomes true when no open line
                                        // (LineClose = 0) is left pending for the source stamps on
                                        // this terminal, and every posting call receives it.
                                        bool bIsAvulso = false;

                                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                                        {
                                            // The COUNT query always returns exactly one row, so
                                            // Rows[0] exists whenever the table is not null.
                                            sSQL = "SELECT COUNT(Integrada) FROM u_KApps_DossierLin WHERE stampbo IN(" + pSqlInList(cAppUtils.sInternalStamp) + ") AND Integrada = 'N' and LineClose = 0 and TerminalID = " + pSqlNumber(KappsUtils.cAppUtils.sTerminalID);

                                            DataTable dttVerificaAvulso = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQL, out sMsg);

                                            if(dttVerificaAvulso != null)
                                            {
                                                // Example: if the three pending lines all have
                                                // LineClose set, the count is 0, so bIsAvulso
                                                // becomes true. A single open line keeps it false.
                                                if(cConversions.sysStringToInt(dttVerificaAvulso.Rows[0][0].ToString()) == 0) bIsAvulso = true;
                                            } 
                                            dttVerificaAvulso = null;
                                        }

                                        // Only C, F and S are accepted for Eticadata. Any other
                                        // type returned by pTipoDocIntegrar reaches the else
                                        // branch with code 11.
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                        {
                                            KappsUtils.cAppUtils.AddLog("A iniciar a integração", "", 9, ref sLogError, true, false, false);
                                            if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C")
                                            {
                                                
                                                // Orders take precedence over sales. If the document
                                                // type is neither, no call is made and the message
                                                // check below decides the outcome.
                                                if (KappsUtils.cAppUtils.bEncomendas)
                                                    Eticadata19.Eticadata19.pDocEncomendaCliente(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, bIsAvulso, out sMsg);
                                                else if (KappsUtils.cAppUtils.bVendas)
                                                {
                                                    Eticadata19.Eticadata19.pDocVenda(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, bIsAvulso, out sMsg);
                                                }

                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 9, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 9, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                            {
                                                if (KappsUtils.cAppUtils.bEncomendas)
                                                    Eticadata19.Eticadata19.pDocEncomendaFornecedor(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, bIsAvulso, out sMsg);

                                                else if (KappsUtils.cAppUtils.bCompras)
                                                    Eticadata19.Eticadata19.pDocCompra(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, bIsAvulso, out sMsg);

                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 9, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 9, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                            {
                                                // For stock documents, the process type decides the
                                                // call: TRANSF posts a transfer through
                                                // pDocTRANSF2P, and anything else goes to pDocStock.
                                                if (KappsUtils.cAppUtils.bStock)
                                                {
                                                    // The process type is read from u_Kapps_Processes by
                                                    // the process ID from the arguments.
                                                    string tSQLTypeProcess = " SELECT TypeID FROM u_Kapps_Processes WHERE ProcessId='" + pSqlText(cAppUtils.sProcessIDSelecionado) + "'";

                                                    DataTable dttTypeProcess = KappsUtils.cDatabase.ERP_RunQryWithResult(tSQLTypeProcess, out sMsg);
                                                    if (sMsg != "")
                                                    {
                                                        KappsUtils.cAppUtils.AddLog("Erro a  verificar o tipo de processo!", "", 1, ref sLogError, true, false, false);
                                                        throw new Exception(sMsg);
                                                    }

                                                    // If the process ID has no row in u_Kapps_Processes,
                                                    // Rows[0] throws, and the run ends through the catch
                                                    // with code 3.
                                                    string sTypeProcess = dttTypeProcess.Rows[0]["TypeID"].ToString();


                                                    if (sTypeProcess == "TRANSF")
                                                    {
                                                        Eticadata19.Eticadata19.pDocTRANSF2P(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, out sMsg);
                                                    } else
                                                    {
                                                        Eticadata19.Eticadata19.pDocStock(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, cab_user_field1_type, cab_user_field2_type, cab_user_field3_type, lin_user_field1_type, lin_user_field2_type, lin_user_field3_type, out sMsg);
                                                    }


                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 9, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 9, ref sLogError, true, false, false);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Erro na integração - Documento não autorizado", KappsUtils.cAppUtils.sCFType.ToUpper(), 9, ref sLogError, true, false, false);

                                            //Colocar as quantidades como pendentes a zero
                                            if (KappsUtils.cAppUtils.sFecha == "F" && KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO" && (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F"))
                                            {
                                                string sDocsIntegrados;
                                                // Pending quantities are zeroed for each source
                                                // stamp in turn. Example: "'B1','B2'" gives B1 and
                                                // then B2, with apostrophes removed before each
                                                // call. This step runs only for DCO closing runs
                                                // (sFecha "F") of customer or supplier documents.
                                                string[] stampDocs = KappsUtils.cAppUtils.sInternalStamp.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                                foreach (string n in stampDocs)
                                                {
                                                    sDocsIntegrados = n.Replace("'", "");
                                                    Eticadata19.Eticadata19.AnularQuantidadesPendentes(sDocsIntegrados);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Code 11 means the ERP returned no usable document
                                            // type. The API started above is released by the
                                            // catch.
                                            iErrorLevel = 11;
                                            KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 9, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        // Reached only when no exception was thrown; on error the
                                        // catch below releases the Eticadata API.
                                        Eticadata19.Eticadata19.pDisposeAPI();
                                    }
                                    else
                                    {
                                        // Code 14 marks an Eticadata API that failed to start
                                        // during document integration.
                                        iErrorLevel = 14;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 9, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    // In automatic mode this exit ends the process with code 0,
                                    // because every failure before it threw.
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;
                                case (int)cAppUtils.ERPType.Primavera:
                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 4, ref sLogError, true, false, false);

                                    if (Primavera9.Primavera9.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 4, ref sLogError, true, false, false);
                                        Primavera9.Primavera9.pTipoDocIntegrar(out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bEncomendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bInternos, out KappsUtils.cAppUtils.bStock, out sMsg);
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S" || KappsUtils.cAppUtils.sCFType.ToUpper() == "I")
                                        {
                                            KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " + KappsUtils.cAppUtils.sCFType.ToUpper(), "", 4, ref sLogError, true, false, false);

                                            if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C")
                                            {
                                                // Sales and customer orders both go through
                                                // pDocVendas, and only this path reads
                                                // RESERVA_QUANTIDADES for the integration user.
                                                if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bVendas) //Encomendas de Clientes / Vendas
                                                {
                                                    sSQLParams = "SELECT par.ParameterValue FROM u_Kapps_Parameters par WHERE par.ParameterID = 'RESERVA_QUANTIDADES' ";
                                                    sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                                                    sSQLParams += "and par.APPCODE = 'SYT'";

                                                    dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                                                    if (sMsg != "")
                                                    {
                                                        KappsUtils.cAppUtils.AddLog("Erro a  verificar o parâmetro de reserva de quantidade!", sSQLParams, 1, ref sLogError, true, false, false);
                                                        throw new Exception(sMsg);
                                                    }

                                                    // The first row's value is used. If the parameter is
                                                    // missing, sQtyReserva stays empty.
                                                    if (dttparams != null && dttparams.Rows.Count > 0) sQtyReserva = dttparams.Rows[0][0].ToString();
                                                    Primavera9.Primavera9.pDocVendas(KappsUtils.cAppUtils.dtklinhas, sQtyReserva, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                }

                                                else if (KappsUtils.cAppUtils.bInternos)
                                                    Primavera9.Primavera9.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                {
                                                    // When the document type has no matching flag, the
                                                    // run stops with a "Não detetou documento" log. The
                                                    // catch then assigns code 3.
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 2;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 4, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                            {
                                                // Supplier orders and purchases go to pDocCompras.
                                                // If neither flag is set, bInternos sends the lines
                                                // to PDocInternos.
                                                if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bCompras) //Encomendas de Fornecedores / Compras
                                                    Primavera9.Primavera9.pDocCompras(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else if (KappsUtils.cAppUtils.bInternos)
                                                    Primavera9.Primavera9.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 4, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                            {
                                                if (KappsUtils.cAppUtils.bStock) 
                                                    Primavera9.Primavera9.pDocStock(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 4, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "I")
                                            {
                                                if (KappsUtils.cAppUtils.bInternos)
                                                    Primavera9.Primavera9.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração - Documento não autorizado", KappsUtils.cAppUtils.sCFType.ToUpper(), 4, ref sLogError, true, false, false);
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 4, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 4, ref sLogError, true, false, false);
                                            }
                                        }
                                        else
                                        {
                                            iErrorLevel = 11;
                                            KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 4, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        // The Primavera V9 API is released only after a successful
                                        // post. Every throw above is released in the catch
                                        // instead.
                                        Primavera9.Primavera9.pDisposeAPI();
                                    }
                                    else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 4, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }

                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Sage 100c reads its sector, currency and reservation parameters
                                // only after the document type is known. It accepts T for
                                // transfers in addition to C, F and S.
                                case (int)cAppUtils.ERPType.Sage100C:

                                    iErrorLevel = 0;

                                    // These are local to this case. Sector and currency for counts
                                    // are read in the INV branch instead.
                                    string sMoeda = "";
                                    string sSetorAtividade = "";

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 5, ref sLogError, true, false, false);

                                    if (Sage100c.Sage100c.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 5, ref sLogError, true, false, false);
                                        Sage100c.Sage100c.pTipoDocIntegrar(out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bEncomendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bInternos, out KappsUtils.cAppUtils.bStock, out sMsg);
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S" || KappsUtils.cAppUtils.sCFType.ToUpper() == "T")
                                        {
                                            KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 5, ref sLogError, true, false, false);

                                            sSQLParams = "SELECT par.ParameterValue, par.ParameterID FROM u_Kapps_Parameters par WHERE par.ParameterID IN('RESERVA_QUANTIDADES','SETOR','MOEDA') ";
                                            sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                                            sSQLParams += "and par.APPCODE = 'SYT'";

                                            dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                                            if (sMsg != "")
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro a  verificar o parâmetro de reserva de quantidade!", sSQLParams, 1, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }

                                            // Unlike Primavera, this reads all three IDs in one
                                            // query. The last row for each ID wins.
                                            foreach (DataRow row in dttparams.Rows)
                                            {
                                                switch (row[1].ToString())
                                                {
                                                    case "RESERVA_QUANTIDADES":
                                                        sQtyReserva = row[0].ToString();
                                                        break;
                                                    case "SETOR":
                                                        sSetorAtividade = row[0].ToString();
                                                        break;
                                                    case "MOEDA":
                                                        sMoeda = row[0].ToString();
                                                        break;
                                                }
                                            }

                                            int i_devolucao = 0;
                                            int iAF = 0;
                                            
                                            // pORIGEM looks at the target document type and
                                            // series, and reports in iAF whether it is the normal
                                            // direction.
                                            Sage100c.Sage100c.pORIGEM(KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sSeccao, out iAF, out sMsg);
                                            // Only iAF = 1 gives i_devolucao 0. Every other value,
                                            // including 0, gives 1. The flag is passed only for
                                            // customer documents; the F, S and T calls below pass
                                            // a fixed 1.
                                            if (iAF == 1)
                                            {
                                                i_devolucao = 0;
                                            } else
                                            {
                                                i_devolucao = 1;
                                            }

                                            if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C")
                                            {
                                                if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bVendas) //Encomendas de Clientes / Vendas
                                                {
                                                    // The fifth argument tells pDocs the document
                                                    // family: 2 for customers here, 1 for suppliers, 3
                                                    // for stock and 4 for transfers in the branches
                                                    // below.
                                                    Sage100c.Sage100c.pDocs(KappsUtils.cAppUtils.dtklinhas, sSetorAtividade, sMoeda, i_devolucao, 2, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                }
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 5, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 2;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 5, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 5, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                            {
                                                //Fornecedores / Compras
                                                Sage100c.Sage100c.pDocs(KappsUtils.cAppUtils.dtklinhas, sSetorAtividade, sMoeda, 1, 1, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 5, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 5, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S" || KappsUtils.cAppUtils.sCFType.ToUpper() == "T")
                                            {
                                                // A stock or transfer type still needs bStock.
                                                // Without it the run stops with "Não detetou
                                                // documento".
                                                if (KappsUtils.cAppUtils.bStock && KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                                    Sage100c.Sage100c.pDocs(KappsUtils.cAppUtils.dtklinhas, sSetorAtividade, sMoeda, 1, 3, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else if (KappsUtils.cAppUtils.bStock && KappsUtils.cAppUtils.sCFType.ToUpper() == "T")
                                                    Sage100c.Sage100c.pDocs(KappsUtils.cAppUtils.dtklinhas, sSetorAtividade, sMoeda, 1, 4, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg); //Transferência
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 5, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 5, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 5, ref sLogError, true, false, false);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Erro na integração - Documento não autorizado", KappsUtils.cAppUtils.sCFType.ToUpper(), 5, ref sLogError, true, false, false);
                                        }
                                        else
                                        {
                                            // A type outside C, F, S and T ends with code 11 after
                                            // the Sage 100c API was started, and the catch
                                            // releases it.
                                            iErrorLevel = 11;
                                            KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 5, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        Sage100c.Sage100c.pDisposeAPI();
                                    }
                                    else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 5, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }

                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Sendys posts through its module without starting an API, so
                                // nothing needs releasing on success or in the catch.
                                case (int)cAppUtils.ERPType.Sendys:
                                    iErrorLevel = 0;

                                    string sRegimeIvaS = "";
                                    string sMoedaS = "";

                                    KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 6, ref sLogError, true, false, false);
                                    // Sendys returns a separate transfer flag; a document type not
                                    // matching C, F or S reaches the transfer branch only when
                                    // that flag is set.
                                    Sendys.Sendys.pTipoDocIntegrar(out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bEncomendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bInternos, out KappsUtils.cAppUtils.bStock, out KappsUtils.cAppUtils.bTransf, out sMsg);
                                    // TA is the fourth accepted type. It does not match C, F or S
                                    // below, so it reaches the transfer call only through bTransf.
                                    if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S" || KappsUtils.cAppUtils.sCFType.ToUpper() == "TA")
                                    {

                                        KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 6, ref sLogError, true, false, false);

                                        // Sendys needs only the currency and the VAT regime, both
                                        // read for the integration user.
                                        sSQLParams = "SELECT par.ParameterValue, par.ParameterID FROM u_kApps_Parameters par WHERE par.ParameterID IN('MOEDA','REGIME_IVA') ";
                                        sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                                        sSQLParams += "and par.APPCODE = 'SYT'";

                                        dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                                        if (sMsg != "")
                                        {
                                            KappsUtils.cAppUtils.AddLog("Erro a verificar parâmetros moeda e regime de iva!", sSQLParams, 1, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        foreach (DataRow row in dttparams.Rows)
                                        {
                                            switch (row[1].ToString())
                                            {
                                                case "MOEDA":
                                                    sMoedaS = row[0].ToString();
                                                    break;
                                                case "REGIME_IVA":
                                                    sRegimeIvaS = row[0].ToString();
                                                    break;
                                            }
                                        }

                                        // Sales and customer orders both use pDocVendas with the
                                        // currency and VAT regime. Without either flag, the run
                                        // stops.
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C")
                                        {
                                            //VENDAS
                                            if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bVendas)
                                                Sendys.Sendys.pDocVendas(KappsUtils.cAppUtils.dtklinhas, sMoedaS, sRegimeIvaS, out sMsg);
                                            else
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }

                                            if (sMsg != "")
                                            {
                                                iErrorLevel = 2;
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Fim da integração", "", 6, ref sLogError, true, false, false);
                                        }
                                        else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                        {
                                            //COMPRAS
                                            if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bCompras)
                                                Sendys.Sendys.pDocCompras(KappsUtils.cAppUtils.dtklinhas, sMoedaS, sRegimeIvaS, out sMsg);
                                            else
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            if (sMsg != "")
                                            {
                                                iErrorLevel = 3;
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Fim da integração", "", 6, ref sLogError, true, false, false);
                                        }
                                        else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                        {
                                            //STOCK
                                            if (KappsUtils.cAppUtils.bStock)
                                                Sendys.Sendys.pEntradaStock(KappsUtils.cAppUtils.dtklinhas, sMoedaS, out sMsg);
                                            else
                                            {
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            if (sMsg != "")
                                            {
                                                iErrorLevel = 3;
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Fim da integração", "", 6, ref sLogError, true, false, false);
                                        }
                                        else if (KappsUtils.cAppUtils.bTransf)
                                        {
                                            // The transfer takes only the lines and the currency.
                                            Sendys.Sendys.pTransferencia(KappsUtils.cAppUtils.dtklinhas, sMoedaS, out sMsg);
                                            if (sMsg != "")
                                            {
                                                iErrorLevel = 3;
                                                KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 6, ref sLogError, true, false, false);
                                                throw new Exception(sMsg);
                                            }
                                            else
                                                KappsUtils.cAppUtils.AddLog("Fim da integração", "", 6, ref sLogError, true, false, false);
                                        }
                                        else
                                            KappsUtils.cAppUtils.AddLog("Erro na integração - Documento não autorizado", KappsUtils.cAppUtils.sCFType.ToUpper(), 6, ref sLogError, true, false, false);
                                    }
                                    else
                                    {
                                        iErrorLevel = 11;
                                        KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 6, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;

                                // Sage 50c reads its parameters right after the API starts and
                                // before the document type check, because the closing state is
                                // mandatory.
                                case (int)cAppUtils.ERPType.Sage50C:

                                    iErrorLevel = 0;


                                    string sMoedaS50 = "";

                                    string sLoteS50 = "";

                                    string sEstadoFecharDoc = "";

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 7, ref sLogError, true, false, false);

                                    if (Sage50c.Sage50c.pInitAPI(out sMsg))
                                    {

                                        // COD_LOTE and DOC_CLOSE_COD are read alongside the
                                        // currency. DOC_CLOSE_COD is passed to pDocumentos as the
                                        // state used to close the documents.
                                        sSQLParams = "SELECT par.ParameterValue, par.ParameterID FROM u_Kapps_Parameters par WHERE par.ParameterID in ('MOEDA','COD_LOTE','DOC_CLOSE_COD') ";
                                        sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                                        sSQLParams += "and par.APPCODE = 'SYT'";

                                        dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                                        if (sMsg != "")
                                        {
                                            KappsUtils.cAppUtils.AddLog("Erro a verificar parâmetro moeda!", sSQLParams, 1, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        foreach (DataRow row in dttparams.Rows)
                                        {
                                            switch (row[1].ToString())
                                            {
                                                case "MOEDA":
                                                    sMoedaS50 = row[0].ToString();
                                                    break;
                                                case "COD_LOTE":
                                                    sLoteS50 = row[0].ToString();
                                                    break;
                                                    case "DOC_CLOSE_COD":
                                                    sEstadoFecharDoc = row[0].ToString();
                                                    break;
                                            }
                                        }

                                        // Without a closing state code, the run stops before any
                                        // document is posted. The missing parameter is named in
                                        // the log.
                                        if(sEstadoFecharDoc == "")
                                        {
                                            KappsUtils.cAppUtils.AddLog("Preencher o parametro no utilizador [Código do estado para fechar documento (Sage 50C)]", "Parâmetro não foi preenchido", 7, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 7, ref sLogError, true, false, false);
                                        // This call returns only the sales, purchases and stock
                                        // flags. The bEncomendas and bInternos fields are not
                                        // assigned by this call.
                                        Sage50c.Sage50c.pTipoDocIntegrar(out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bStock, out sMsg);
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                        {

                                            KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - " +  KappsUtils.cAppUtils.sCFType.ToUpper(), "", 7, ref sLogError, true, false, false);
                                            // Customer and supplier documents share pDocumentos.
                                            // Only the header user fields are passed, together
                                            // with the currency, the lot code and the closing
                                            // state.
                                            if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                            {
                                                if (KappsUtils.cAppUtils.bCompras || KappsUtils.cAppUtils.bVendas)
                                                {
                                                    Sage50c.Sage50c.pDocumentos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, sMoedaS50, sLoteS50, sEstadoFecharDoc, out sMsg);
                                                }
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 7, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }

                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 2;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 7, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 7, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                            {
                                                // Stock documents take the header user fields, the
                                                // currency and the lot code, without a closing
                                                // state.
                                                if (KappsUtils.cAppUtils.bStock)
                                                    Sage50c.Sage50c.pDocStock(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, sMoedaS50, sLoteS50, out sMsg);
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 7, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }

                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 7, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 7, ref sLogError, true, false, false);
                                            }
                                        }
                                        else
                                        {
                                            iErrorLevel = 11;
                                            KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 7, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        Sage50c.Sage50c.pDisposeAPI();
                                    }
                                    else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 7, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }

                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;
                                case (int)cAppUtils.ERPType.Primavera10:

                                    iErrorLevel = 0;

                                    KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 8, ref sLogError, true, false, false);

                                    if (Primavera10.Primavera10.pInitAPI(out sMsg))
                                    {
                                        KappsUtils.cAppUtils.AddLog("A verificar o tipo de documento a integrar", "", 8, ref sLogError, true, false, false);
                                        Primavera10.Primavera10.pTipoDocIntegrar(out KappsUtils.cAppUtils.sCFType, out KappsUtils.cAppUtils.bVendas, out KappsUtils.cAppUtils.bEncomendas, out KappsUtils.cAppUtils.bCompras, out KappsUtils.cAppUtils.bInternos, out KappsUtils.cAppUtils.bStock, out sMsg);
                                        if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C" || KappsUtils.cAppUtils.sCFType.ToUpper() == "F" || KappsUtils.cAppUtils.sCFType.ToUpper() == "S" || KappsUtils.cAppUtils.sCFType.ToUpper() == "I")
                                        {

                                            KappsUtils.cAppUtils.AddLog("A iniciar a integração" + " - "  + KappsUtils.cAppUtils.sCFType.ToUpper(), "", 8, ref sLogError, true, false, false);

                                            if (KappsUtils.cAppUtils.sCFType.ToUpper() == "C")
                                            {
                                                //CLIENTES
                                                if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bVendas) //ENCOMENDAS / VENDAS
                                                {
                                                    sSQLParams = "SELECT par.ParameterValue FROM u_Kapps_Parameters par WHERE par.ParameterID = 'RESERVA_QUANTIDADES' ";
                                                    sSQLParams += "and par.ParameterType = 'USR' and par.ParameterGroup = '" + pSqlText(KappsUtils.cAppUtils.sUserIntegracao) + "' ";
                                                    sSQLParams += "and par.APPCODE = 'SYT'";

                                                    dttparams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQLParams, out sMsg);
                                                    if (sMsg != "")
                                                    {
                                                        KappsUtils.cAppUtils.AddLog("Erro a  verificar o parâmetro de reserva de quantidade!", sSQLParams, 1, ref sLogError, true, false, false);
                                                        throw new Exception(sMsg);
                                                    }

                                                    if (dttparams != null && dttparams.Rows.Count > 0) sQtyReserva = dttparams.Rows[0][0].ToString();
                                                    Primavera10.Primavera10.pDocVendas(KappsUtils.cAppUtils.dtklinhas, sQtyReserva, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                }
                                                else if (KappsUtils.cAppUtils.bInternos)
                                                {
                                                    Primavera10.Primavera10.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                }
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }

                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 2;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 8, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "F")
                                            {
                                                //FORNECEDORES
                                                if (KappsUtils.cAppUtils.bEncomendas || KappsUtils.cAppUtils.bCompras) //ENCOMENDAS / COMPRAS
                                                    Primavera10.Primavera10.pDocCompras(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else if (KappsUtils.cAppUtils.bInternos)
                                                    Primavera10.Primavera10.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 8, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "S")
                                            {
                                                //STOCK
                                                if (KappsUtils.cAppUtils.bStock)
                                                    Primavera10.Primavera10.pDocStock(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                else
                                                {
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", "Não detetou documento", 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                if (sMsg != "")
                                                {
                                                    iErrorLevel = 3;
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 8, ref sLogError, true, false, false);
                                                    throw new Exception(sMsg);
                                                }
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Fim da integração", "", 8, ref sLogError, true, false, false);
                                            }
                                            else if (KappsUtils.cAppUtils.sCFType.ToUpper() == "I")
                                            {
                                                //INTERNOS
                                                if (KappsUtils.cAppUtils.bInternos)
                                                {
                                                    Primavera10.Primavera10.PDocInternos(KappsUtils.cAppUtils.dtklinhas, cab_user_field1_integration_name, cab_user_field2_integration_name, cab_user_field3_integration_name, lin_user_field1_integration_name, lin_user_field2_integration_name, lin_user_field3_integration_name, out sMsg);
                                                    if (sMsg != "")
                                                    {
                                                        iErrorLevel = 3;
                                                        KappsUtils.cAppUtils.AddLog("Erro na integração", sMsg, 8, ref sLogError, true, false, false);
                                                        throw new Exception(sMsg);
                                                    }
                                                    else
                                                        KappsUtils.cAppUtils.AddLog("Fim da integração", "", 8, ref sLogError, true, false, false);
                                                } 
                                                else
                                                    KappsUtils.cAppUtils.AddLog("Erro na integração - Documento não autorizado", KappsUtils.cAppUtils.sCFType.ToUpper(), 8, ref sLogError, true, false, false);
                                            }
                                        }
                                        else
                                        {
                                            iErrorLevel = 11;
                                            KappsUtils.cAppUtils.AddLog("Erro ao verificar o tipo de documento", sMsg, 8, ref sLogError, true, false, false);
                                            throw new Exception(sMsg);
                                        }

                                        Primavera10.Primavera10.pDisposeAPI();
                                    }
                                    else
                                    {
                                        iErrorLevel = 12;
                                        KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 8, ref sLogError, true, false, false);
                                        throw new Exception(sMsg);
                                    }
                                    if (bAuto)
                                        pEndProcess(iErrorLevel);
                                    else
                                        MSSDUtils.cUtils.ShowInfo("Integração concluída com sucesso!", "Integração");
                                    break;
                            }


                        } else
                        {
                            // This is logged under the ERP index. The hint names the two usual
                            // causes: lines picked on a different terminal, or a query that
                            // matches nothing.
                            KappsUtils.cAppUtils.AddLog("Fim da Integração", "Sem linhas para integrar verificar se as linhas foram picadas no mesmo terminal que está a integrar ou ver SELECT anterior", int.Parse(KappsUtils.cAppUtils.ERP), ref sLogError, true, false, false);
                            if (bAuto)
                                pEndProcess(1); //No caso de não existirem linhas para integrar, devolver erro para terminar o processo
                            else
                                MSSDUtils.cUtils.ShowInfo("Sem linhas para integrar", "Integração");
                        }
                    }
                } else
                    if (KappsUtils.cAppUtils.sDocTipo.ToUpper() != "" || KappsUtils.cAppUtils.sInternalStamp != "")
                {
                    // A document type without a stamp, or a stamp without a type, returns code 2
                    // in automatic mode.
                    if (bAuto)
                        pEndProcess(2);
                    else
                        MSSDUtils.cUtils.ShowInfo("Tem de inserir o stamp do documento!", "Integração");
                }
            }
            catch (Exception ex)
            {
                // The exception text is copied into the ref parameter, so IntegraBtn_Click can see
                // that the run failed and keep its fields filled.
                sMsg = ex.Message;

                if (iErrorLevel == 0)
                {
                    iErrorLevel = 3;
                    KappsUtils.cAppUtils.AddLog("Erro de Integração", sMsg, 1, ref sLogError, false, false, false);
                }

                // The API this run may have opened is released, so a later run can open it again.
                switch (cConversions.sysStringToInt(KappsUtils.cAppUtils.ERP))
                {
                    case (int)cAppUtils.ERPType.Primavera: Primavera9.Primavera9.pDisposeAPI(); break;
                    case (int)cAppUtils.ERPType.Sage100C: Sage100c.Sage100c.pDisposeAPI(); break;
                    case (int)cAppUtils.ERPType.Sage50C: Sage50c.Sage50c.pDisposeAPI(); break;
                    case (int)cAppUtils.ERPType.Primavera10: Primavera10.Primavera10.pDisposeAPI(); break;
                    // Sendys has no case, since its path never starts an API. The Dispose calls
                    // run even when the failure came before the API was started.
                    case (int)cAppUtils.ERPType.Eticadata: Eticadata19.Eticadata19.pDisposeAPI(); break;
                }

                // Automatic runs end with the level reached. Runs from the button show the
                // exception text instead.
                if (bAuto)
                    pEndProcess(iErrorLevel);
                else
                    MSSDUtils.cUtils.ShowInfo(sMsg, "Erro na Integração");
            }
        }

        /// <summary>
        /// Método para connectar à base de dados e efetuar o load das configurações
        /// </summary>
        private bool pConnectAndLoadConfigurations()
        {
            // Loads the ini settings into cAppUtils and opens the ERP connection used by every
            // query in this window. A failure is written to the log and reported only as false.
            try
            {
                string sMsg = "";

                //connect to db
                KappsUtils.cAppUtils.pLoadIni();

                // A failed connection replaces the detail in sMsg with a fixed text. Only the
                // fixed text reaches the log.
                if (!KappsUtils.cDatabase.ERP_Connect(ref sMsg)) throw new Exception("Erro a ligar à base de dados do ERP");
                
                return true;
            }
            catch (Exception ex)
            {
                KappsUtils.cAppUtils.pWriteLog("Loading : " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Closes the application with exit code 0, disconnecting first through pEndProcess.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            pEndProcess(0);
        }
        /// <summary>
        /// Copies the form into the static cAppUtils settings. SaveBtn_Click and TestERPBtn_Click
        /// depend on this step, since they act on cAppUtils rather than on the controls.
        /// </summary>
        private void ActualizarVariaveisGlobais()
        {
            // The ERP is stored as the combo box index in text form. Every
            // int.Parse(cAppUtils.ERP) in this window depends on the combo items keeping the order
            // of ERPType.
            KappsUtils.cAppUtils.ERP =  ERPCB.SelectedIndex.ToString();
            
            // Exactly one of ODBC and SERVIDOR is filled, and the other is cleared. pStartProcess
            // picks the connection type at startup by testing ODBC for an empty string.
            if (ConnectionTypeCB.SelectedIndex == 0)
            {
                KappsUtils.cAppUtils.ODBC = ServerTB.Text;
                KappsUtils.cAppUtils.SERVIDOR = "";
            }
            else
            {
                KappsUtils.cAppUtils.ODBC = "";
                KappsUtils.cAppUtils.SERVIDOR = ServerTB.Text;
            }
            
            KappsUtils.cAppUtils.PATH_API = TBPath.Text;
            KappsUtils.cAppUtils.BDSISTEMA = TBSistena.Text;
            KappsUtils.cAppUtils.BD = DatabaseTB.Text;
            KappsUtils.cAppUtils.UTILIZADOR_SQL = UserTB.Text;
            KappsUtils.cAppUtils.PASSWORD_SQL = PassordTB.Password;
            KappsUtils.cAppUtils.UTILIZADOR_ERP = UserEticadataTB.Text;
            KappsUtils.cAppUtils.PASSWORD_ERP = PassEticadataTB.Password;
            KappsUtils.cAppUtils.CODIGO_EMPRESA = CodigoEmpresaTB.Text;
            KappsUtils.cAppUtils.CODEXER = TBCodExer.Text;
            KappsUtils.cAppUtils.ServiceURL = TBServiceUrl.Text;

            // The platform radio buttons are shown only for Primavera, Primavera V10 and Sage 50c,
            // so only those ERPs update iPlataforma. If neither radio is checked, the previous
            // value stays.
            if (ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera10 || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Sage50C)
            {
                if (RBPRIProfissional.IsChecked == true) KappsUtils.cAppUtils.iPlataforma = 1;
                else if (RBPRIEmpresarial.IsChecked == true) KappsUtils.cAppUtils.iPlataforma = 2;
            }

            KappsUtils.cAppUtils.WebRequestVendas = WebRequestVendasText.Text;
            KappsUtils.cAppUtils.SoapVendas = SoapVendasText.Text;
            KappsUtils.cAppUtils.WebRequestCompras = WebRequestComprasText.Text;
            KappsUtils.cAppUtils.SoapCompras = SoapComprasText.Text;
            KappsUtils.cAppUtils.WebRequestInventario = WebRequestInventarioText.Text;
            KappsUtils.cAppUtils.SoapInventario = SoapInventarioText.Text;
            KappsUtils.cAppUtils.WebRequestEntradaStock = WebRequestEntradaText.Text;
            KappsUtils.cAppUtils.SoapEntradaStock = SoapEntradaStockText.Text;
            KappsUtils.cAppUtils.WebRequestTransferenciaStock = WebRequestTransferenciaText.Text;
            KappsUtils.cAppUtils.SoapTransferenciaStock = SoapTransferenciaText.Text;
            KappsUtils.cAppUtils.SendysIntegraUnidade = CBIntegraUnidade.IsChecked == true;
           
            // IsChecked is a nullable bool. "True" and "False" parse, but a checkbox left in the
            // null state gives an empty string, and bool.Parse throws on it.
            KappsUtils.cAppUtils.bFazTempos = bool.Parse(DebugDetalhado.IsChecked.ToString());
        }
        /// <summary>
        /// Every path that ends the program goes through here. It closes the ERP connection if it
        /// is open, then ends the process with the given code, so the call never returns.
        /// </summary>
        private void pEndProcess(int iError = 0)
        {
            if (KappsUtils.cDatabase.ERP_Connected)
            {
                string sMsg = "";
                KappsUtils.cDatabase.ERP_Disconnect(out sMsg);
            }
            // Environment.Exit ends the process at once. No code after a pEndProcess call runs,
            // including finally blocks further up the call stack.
            Environment.Exit(iError);
        }

        /// <summary>
        /// Uses the WinForms folder dialog to pick the API folder. Cancelling leaves TBPath
        /// unchanged.
        /// </summary>
        private void APIBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog t_pastas = new System.Windows.Forms.FolderBrowserDialog();
            if(t_pastas.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A trailing backslash is added so later code can append a file name. For example,
                // C:\API becomes C:\API\.
                TBPath.Text = t_pastas.SelectedPath + @"\"; 
            }

        }

        /// <summary>
        /// Loads Eticadata assemblies from the configured API path. Localised resource requests
        /// (culture not neutral) are declined so only the neutral resources load. The name is split
        /// by comma and its culture, part 2, is read, so a simple name with fewer than three parts
        /// throws IndexOutOfRangeException.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, System.ResolveEventArgs args)
        {
            Assembly result;
            string filename = "";
            // Example: "Eticadata.X, Version=v, Culture=neutral, PublicKeyToken=t" splits into
            // four parts. Part 0 is "Eticadata.X" and part 2 is " Culture=neutral".
            string[] refAssemblyName = args.Name.Split(new char[] { ',' });
            string assemblyName = refAssemblyName[0];
            string assemblyCulture = refAssemblyName[2];
            if (assemblyName.EndsWith(".resources") && !assemblyCulture.EndsWith("neutral"))
            {
                result = null;
            }
            else
            {
                // Only names containing "Eticadata" are resolved here. For any other name the file
                // name stays empty, File.Exists returns false, and null is returned, which leaves
                // the request to the other attached handler.
                if (assemblyName.IndexOf("Eticadata") >= 0)
                {
                    filename = cAppUtils.PATH_API;
                    if (cStrings.sysRight(filename, 1) != @"\")
                        filename = filename + @"\";
                    // The DLL is looked up by simple name in the API folder, with a backslash
                    // added if missing. For example, with PATH_API "C:\API" and name "Eticadata.X,
                    // ...", the file is C:\API\Eticadata.X.dll.
                    filename = filename + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                }
                result = File.Exists(filename) ? Assembly.LoadFrom(filename) : null;
            }
            return result;
        }


        /// <summary>
        /// Tests the database connection with the values currently typed in the form. It then, if
        /// needed, loads the section from the backoffice, and finally starts and releases the API
        /// of the selected ERP once.
        /// </summary>
        private void TestERPBtn_Click(object sender, RoutedEventArgs e)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);

            // The form is copied into cAppUtils first, because the API tests below read the
            // connection data from there rather than from the controls.
            ActualizarVariaveisGlobais();
            // The caller's cursor is kept so it can be restored after each wait cursor below.
            Cursor ButtonCursor = this.Cursor;
            string sMsg = "";
            string sSQL = "";
            int iCheckAPI;
            try
            {
                string t_serv = "";
                string t_odbc = "";

                // As in ActualizarVariaveisGlobais: with ODBC selected the text is the ODBC name,
                // with SQL Server it is the server.
                if (ConnectionTypeCB.SelectedIndex == 0)
                {
                    t_serv = "";
                    t_odbc = ServerTB.Text;
                }
                else {
                    t_serv = ServerTB.Text;
                    t_odbc = "";
                }

                this.Cursor = Cursors.Wait;

                // ERP_ConnectTest receives the typed values directly. A failed test is shown but
                // does not stop the API test further down.
                if (!KappsUtils.cDatabase.ERP_ConnectTest(t_serv, UserTB.Text, PassordTB.Password, t_odbc, DatabaseTB.Text, ref sMsg)) 
                    MSSDUtils.cUtils.ShowInfo("Erro ao ligar ao ERP: " + sMsg, "Testar ligação ao ERP");
                else
                    MSSDUtils.cUtils.ShowInfo("Ligação efetuada com sucesso à base de dados do ERP " + DatabaseTB.Text + "!", "Testar ligação ao ERP");
                
                this.Cursor = ButtonCursor;

                // The section is looked up only while sSeccao is still empty, and only for the
                // ERPs listed in this test.
                if(KappsUtils.cAppUtils.sSeccao == "" && (int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.Mastersaf || int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.PHC || int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.Eticadata || int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.Primavera10 || int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.Sage100C || int.Parse(KappsUtils.cAppUtils.ERP) == (int)KappsUtils.cAppUtils.ERPType.Sage50C))
                {
                    // A connection error here is shown through the first catch, and execution
                    // continues with the API test.
                    if (!KappsUtils.cDatabase.ERP_Connect(ref sMsg)) throw new Exception("Erro a ligar à base de dados do ERP");
                    // This takes the first non-empty SECCAO user parameter with APPCODE 'SYT' from
                    // any group.
                    sSQL = "SELECT TOP 1 par.ParameterValue, par.ParameterID FROM u_Kapps_Parameters par WHERE par.ParameterID='SECCAO'";
                    sSQL += "AND par.ParameterType = 'USR'";

                    sSQL += "and par.ParameterValue<>'' and par.APPCODE = 'SYT'";

                    DataTable dttParams = KappsUtils.cDatabase.ERP_RunQryWithResult(sSQL, out sMsg);
                    if (sMsg != "")
                    {
                        KappsUtils.cAppUtils.AddLog("Erro a verificar a seccao/série configurada no backoffice!", sSQL, 1, ref sLogError, true, false, false);
                        throw new Exception(sMsg);
                    }
                    // If no section is configured, a warning is shown and sSeccao stays empty. The
                    // next test will therefore look it up again.
                    if(dttParams.Rows.Count == 0)
                    {
                        KappsUtils.cAppUtils.AddLog("Erro a verificar a seccao/série configurada no backoffice!", sSQL, 1, ref sLogError, true, false, false);
                        MSSDUtils.cUtils.ShowWarning("Não configurou uma seccao/série no backoffice.", "Validar Secção/Série");
                    } else
                    {
                        // The section value found is kept for the rest of the session.
                        KappsUtils.cAppUtils.sSeccao = dttParams.Rows[0].ItemArray[0].ToString();
                    }
                }

            }
            catch (Exception Ex)
            {
                MSSDUtils.cUtils.ShowInfo("Erro ao ligar ao ERP: " + Ex.Message, "Testar ligação ao ERP");
            }
            // This reconnects with the saved settings, so the API test and any later queries use
            // the connection described by cAppUtils.
            if (!KappsUtils.cDatabase.ERP_Connect(ref sMsg))
                MSSDUtils.cUtils.ShowInfo("Erro ao ligar ao ERP: " + sMsg, "Testar ligação ao ERP");

            this.Cursor = Cursors.Wait;
            // -1 means no case matched the selected ERP. Mastersaf, PHC and Sendys have no API
            // test, so they end with "não está compilado" unless the ERP is Disabled.
            iCheckAPI = -1;
            try
            {
                switch (int.Parse(KappsUtils.cAppUtils.ERP))
                {
                    case (int)cAppUtils.ERPType.Primavera:
                        if (Primavera9.Primavera9.pInitAPI(out sMsg))
                        {
                            iCheckAPI = 0;
                            Primavera9.Primavera9.pDisposeAPI();
                        } else
                        {
                            iCheckAPI = 12;
                            KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 4, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        break;
                    case (int)cAppUtils.ERPType.Sage100C:

                        KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 5, ref sLogError, true, false, false);

                        if (Sage100c.Sage100c.pInitAPI(out sMsg))
                        {
                            iCheckAPI = 0;
                            Sage100c.Sage100c.pDisposeAPI();
                        } else
                        {
                            iCheckAPI = 12;
                            // Only this exact Sage 100c message gets the extra hint that the ERP
                            // session may already be open elsewhere.
                            if(sMsg == "Erro a inicializar API (-1)")
                            {
                                sMsg = sMsg + Environment.NewLine + Environment.NewLine + "Verifique se o utilizador está com a sessão aberta NO ERP (Limite 1 utilizador)";
                            }
                            KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 5, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        break;
                    case (int)cAppUtils.ERPType.Sage50C:
                        KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 7, ref sLogError, true, false, false);

                        if (Sage50c.Sage50c.pInitAPI(out sMsg))
                        {
                            iCheckAPI = 0;
                            Sage50c.Sage50c.pDisposeAPI();
                        } else
                        {
                            iCheckAPI = 12;
                            KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 7, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        break;
                    case (int)cAppUtils.ERPType.Primavera10:
                        if (Primavera10.Primavera10.pInitAPI(out sMsg))
                        {
                            iCheckAPI = 0;
                            Primavera10.Primavera10.pDisposeAPI();
                        } else
                        {
                            iCheckAPI = 12;
                            KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 8, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        break;
                    case (int)cAppUtils.ERPType.Eticadata:

                        KappsUtils.cAppUtils.AddLog("A Inicializar a API", "", 9, ref sLogError, true, false, false);


                        if (Eticadata19.Eticadata19.pInitAPI(KappsUtils.cAppUtils.SERVIDOR, KappsUtils.cAppUtils.BDSISTEMA, KappsUtils.cAppUtils.UTILIZADOR_SQL, KappsUtils.cAppUtils.PASSWORD_SQL, KappsUtils.cAppUtils.UTILIZADOR_ERP, KappsUtils.cAppUtils.PASSWORD_ERP, KappsUtils.cAppUtils.CODIGO_EMPRESA, out sMsg))
                        {
                            iCheckAPI = 0;
                            Eticadata19.Eticadata19.pDisposeAPI();
                        }
                        else
                        {
                            iCheckAPI = 12;
                            KappsUtils.cAppUtils.AddLog("Erro a Inicializar a API", sMsg, 9, ref sLogError, true, false, false);
                            throw new Exception(sMsg);
                        }
                        break;
                }
                // Only a successful start-and-release reaches 0. Failures have already thrown to
                // the catch, which shows the inner exception text when there is one.
                if (iCheckAPI == 0)
                    MSSDUtils.cUtils.ShowInfo("Ligação à API efetuada com sucesso!", "Testar ligação à API");
                else if (iCheckAPI == -1 && int.Parse(KappsUtils.cAppUtils.ERP) != (int)KappsUtils.cAppUtils.ERPType.Disabled)
                {
                    MSSDUtils.cUtils.ShowInfo("Erp não está compilado nesta versão", "Testar ligação à API");
                }
            }
            catch (Exception Ex)
            {
                if (Ex.InnerException != null)
                    MSSDUtils.cUtils.ShowInfo(Ex.Message + " " + Ex.InnerException.Message, "Erro ao ligar à API");
                else
                    MSSDUtils.cUtils.ShowInfo(Ex.Message, "Erro ao ligar à API");
            }
            // This restores the cursor saved at the start, after both the connection test and the
            // API test.
            this.Cursor = ButtonCursor;
        }

        /// <summary>
        /// Integrates one document on demand using the three form fields, with bAuto false so
        /// results appear as messages and the application stays open.
        /// </summary>
        private void IntegraBtn_Click(object sender, RoutedEventArgs e)
        {
            if(TBStamp.Text != "" && TBDocDestino.Text != "" && TBSerie.Text != "")
            {
                string sMsg = "";

                MSSDUtils.cUtils.ShowInfo("Vai iniciar a integraçao, aguarde por favor!", "Integração"); 

                // Index 0 of the origin combo box means DCO and any other index means DSO. The
                // module, terminal, user and process ID keep the values from the command line.
                if (CBTipoOrigem.SelectedIndex == 0) KappsUtils.cAppUtils.sDocTipo = "DCO"; else KappsUtils.cAppUtils.sDocTipo = "DSO";
                KappsUtils.cAppUtils.sTipoDoc = TBDocDestino.Text.TrimEnd();
                // Closing mode "F" is always set here, so a DCO integration for customers or
                // suppliers also zeroes pending quantities on Eticadata.
                KappsUtils.cAppUtils.sFecha = "F";
                KappsUtils.cAppUtils.sSeccao = TBSerie.Text.TrimEnd();
                KappsUtils.cAppUtils.sInternalStamp = TBStamp.Text.TrimEnd();

                IntegraDocumento(ref sMsg, false);

                // IntegraDocumento's catch puts the exception text in sMsg. The fields are cleared
                // only when the run succeeded, so a failed document can be retried without
                // retyping.
                if(sMsg == "")
                {
                    TBDocDestino.Text = "";
                    TBSerie.Text = "";
                    TBStamp.Text = "";
                }
            }
            else
                MSSDUtils.cUtils.ShowInfo("Tem de preencher todos os campos!", "Integração");
        }


        /// <summary>
        /// Resolves any assembly by simple name from the API folder. It is attached after the
        /// Eticadata handler and serves the other ERP modules.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolvePRI(object sender, ResolveEventArgs args)
        {
            //caminho dos assemblies carregados para o PRIVIEW
            string filename;
            // AssemblyName parses the full display name. Only its simple Name is used, so version,
            // culture and key token play no part in finding the file.
            AssemblyName assemblyName = new AssemblyName(args.Name);
            // Example: PATH_API "C:\PRI\" and request "Interop.X, Version=v" give
            // C:\PRI\Interop.X.dll. Path.Combine also works when the folder lacks a trailing
            // backslash.
            filename = System.IO.Path.Combine(KappsUtils.cAppUtils.PATH_API, assemblyName.Name + ".dll");
            if (File.Exists(filename))
                return Assembly.LoadFile(filename);
            return null;
        }

        /// <summary>
        /// Runs SP_u_Kapps_ProductPriceUSR once with fixed sample arguments. t_cf decides whether
        /// the sample entity code goes into the customer or the supplier argument.
        /// </summary>
        private void TesteBtn_Click(object sender, RoutedEventArgs e)
        {
            string sMsg = "";

            try
            {
                string t_cf = "C";
                string n_fodest = "";
                string n_cdest = "";
                string n_desencon = "56546GGG";
                string n_codart = "DDF";
                string n_serie = "DVFDDF";
                string n_local = "1";
                string n_numlinha = "56";//NUMERO LINHA
                string n_moeda = "1*1";//MOEDA EUROS
                string n_precoVenda = "0";
                if (t_cf == "F") n_fodest = n_desencon; else n_cdest = n_desencon;
                // The stored procedure receives article, series, location, line number, customer,
                // supplier and currency in that order. Only errors are shown; the price read below
                // is not displayed.
                DataTable dttConfigs = KappsUtils.cDatabase.ERP_RunQryWithResult("EXEC SP_u_Kapps_ProductPriceUSR '" + n_codart + "', '" + n_serie + "', '" + n_local + "', '', " + n_numlinha + ", '" + n_cdest + "', '" + n_fodest + "', 0, '', '" + n_moeda + "'", out sMsg);
                if (sMsg != "")
                {
                    throw new Exception(sMsg);
                }
                if (dttConfigs != null && dttConfigs.Rows.Count > 0)
                {
                    // A first column of "S" means the second column holds a price, which is stored
                    // in n_precoVenda.
                    if (dttConfigs.Rows[0][0].ToString() == "S") n_precoVenda = dttConfigs.Rows[0][1].ToString();
                }
            }
            catch (Exception Ex)
            {
                MSSDUtils.cUtils.ShowInfo("Erro ao ligar ao ERP: " + Ex.Message, "Testar ligação ao ERP");
            }

        }

        /// <summary>
        /// Prints one copy of the document described by the test fields. A non-numeric number field
        /// is converted by cConversions.sysStringToInt.
        /// </summary>
        private void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            Imprimir_Doc(TipoDoc.Text, Serie.Text, cConversions.sysStringToInt(Numero.Text), Filial.Text, 1, Report.Text);
        }

        /// <summary>
        /// Prints through the Primavera module that matches the configured ERP. It reports the
        /// result either to the log, for IMP runs, or in a message box.
        /// </summary>
        private void Imprimir_Doc(string TipoDoc, string Serie, int NumeroDoc, string Filial, short Copias, string Report) {

            KappsUtils.cAppUtils.AddLog("Debug", "A imprimir via param", 1, ref sLogError, false, false, false);

            string sMsg = "";

            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolvePRI);

            // Only Primavera V9 and V10 can print. For any other ERP, sMsg stays empty and
            // "Documento impresso" is reported without anything having been printed.
            switch (int.Parse(KappsUtils.cAppUtils.ERP))
            {
                case (int)cAppUtils.ERPType.Primavera:
                    Primavera9.Primavera9.Imprime(TipoDoc, Serie, NumeroDoc, Filial, Copias, Report, ref sMsg);
                    break;
                case (int)cAppUtils.ERPType.Primavera10:
                    Primavera10.Primavera10.Imprime(TipoDoc, Serie, NumeroDoc, Filial, Copias, Report, ref sMsg);
                    break;
            }

            // The comparison ignores case, so "imp", "Imp" and "IMP" all send the result to the
            // log instead of a message box.
            if (cAppUtils.sDocTipo.ToUpper() == "imp".ToUpper())
            {
                if (sMsg != "") KappsUtils.cAppUtils.AddLog("Erro a imprimir: ", sMsg, 4, ref sLogError, true, false, false);
                else KappsUtils.cAppUtils.AddLog("Documento impresso","", 4, ref sLogError, true, false, false);
            }
            else {
                if (sMsg != "") MSSDUtils.cUtils.ShowInfo("Erro a imprimir: " + sMsg, "Imprimir");
                else MSSDUtils.cUtils.ShowInfo("Documento impresso", "Ok");
            }
        }

        /// <summary>
        /// Remembers the designed height of the Sendys grid row while it is collapsed to Auto, so
        /// that selecting Sendys again can restore it.
        /// </summary>
        private GridLength glAlturaSendys = new GridLength();

        /// <summary>
        /// Resets every field to its default visibility and window size, then shows only what the
        /// selected ERP needs; Disabled ("Nenhum") hides all connection fields.
        /// </summary>
        private void ERPCB_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Every selection first resets all controls to a common layout: connection fields
            // visible, ERP-specific fields hidden, window height 400. Each case below then changes
            // only what differs.
            TestERPBtn.Visibility = Visibility.Visible;
            CodigoEmpresaTB.Visibility = Visibility.Visible;
            CodigoEmpresaLB.Visibility = Visibility.Visible;
            LBServer.Visibility = Visibility.Visible;
            ServerTB.Visibility = Visibility.Visible;
            PasswordLB.Visibility = Visibility.Visible;
            PassordTB.Visibility = Visibility.Visible;
            UserLB.Visibility = Visibility.Visible;
            UserTB.Visibility = Visibility.Visible;
            DatabaseLB.Visibility = Visibility.Visible;
            DatabaseTB.Visibility = Visibility.Visible;
            ConnectionTypeCB.Visibility = Visibility.Visible;
            ConnectionLB.Visibility = Visibility.Visible;

            PRIPlataformaLB.Visibility = Visibility.Hidden;
            RBPRIProfissional.Visibility = Visibility.Hidden;
            RBPRIEmpresarial.Visibility = Visibility.Hidden;
            LBPRIVersao.Visibility = Visibility.Hidden;

            LBPath.Visibility = Visibility.Visible;
            TBPath.Visibility = Visibility.Visible;
            APIBtn.Visibility = Visibility.Visible;
            UserEticadataLB.Visibility = Visibility.Visible;
            UserEticadataTB.Visibility = Visibility.Visible;
            PassEticadataLB.Visibility = Visibility.Visible;
            PassEticadataTB.Visibility = Visibility.Visible;
            sendys.Visibility = Visibility.Hidden;
            LBSistema.Visibility = Visibility.Hidden;
            TBSistena.Visibility = Visibility.Hidden;
            TBSistena.IsEnabled = true;
            // The height is saved only while it is not Auto. Otherwise a second change away from
            // Sendys would overwrite the saved height with Auto.
            if (!sendys2.Height.IsAuto) glAlturaSendys = sendys2.Height;
            sendys2.Height = GridLength.Auto;
            // 400 is the base window height. The Sendys case raises it to 501 to fit its extra web
            // service fields.
            master.Height = 400;
            LBCodExercicio.Visibility = Visibility.Hidden;
            TBCodExer.Visibility = Visibility.Hidden;
            LBServiceURL.Visibility = Visibility.Hidden;
            TBServiceUrl.Visibility = Visibility.Hidden;
            forcarIntegracao.Visibility = Visibility.Hidden;
            IntegraBtn.Visibility = Visibility.Hidden;

            RBPRIProfissional.Content = "Professional";
            RBPRIEmpresarial.Content = "Empresarial";

            switch (ERPCB.SelectedIndex)
            {
                // The Disabled entry hides every connection, path and credential control, so only
                // the ERP choice remains.
                case (int)cAppUtils.ERPType.Disabled:

                    TestERPBtn.Visibility = Visibility.Hidden;
                    ConnectionLB.Visibility = Visibility.Hidden;
                    CodigoEmpresaTB.Visibility = Visibility.Hidden;
                    CodigoEmpresaLB.Visibility = Visibility.Hidden;
                    LBServer.Visibility = Visibility.Hidden;
                    ServerTB.Visibility = Visibility.Hidden;
                    PasswordLB.Visibility = Visibility.Hidden;
                    PassordTB.Visibility = Visibility.Hidden;
                    UserLB.Visibility = Visibility.Hidden;
                    UserTB.Visibility = Visibility.Hidden;
                    DatabaseLB.Visibility = Visibility.Hidden;
                    DatabaseTB.Visibility = Visibility.Hidden;
                    ConnectionTypeCB.Visibility = Visibility.Hidden;
                    LBPath.Visibility = Visibility.Hidden;
                    TBPath.Visibility = Visibility.Hidden;
                    APIBtn.Visibility = Visibility.Hidden;
                    UserEticadataLB.Visibility = Visibility.Hidden;
                    UserEticadataTB.Visibility = Visibility.Hidden;
                    PassEticadataLB.Visibility = Visibility.Hidden;
                    PassEticadataTB.Visibility = Visibility.Hidden;
                    break;

                // Mastersaf shares the Eticadata layout: API path, system database, exercise code
                // and service URL.
                case (int)cAppUtils.ERPType.Mastersaf:
                case (int)cAppUtils.ERPType.Eticadata:
                    LBPath.Content = "Path API";
                    LBSistema.Content = "BD de Sistema";
                    LBSistema.Visibility = Visibility.Visible;
                    TBSistena.Visibility = Visibility.Visible;
                    LBCodExercicio.Visibility = Visibility.Visible;
                    TBCodExer.Visibility = Visibility.Visible;
                    LBServiceURL.Visibility = Visibility.Visible;
                    TBServiceUrl.Visibility = Visibility.Visible;
                    break;

                case (int)cAppUtils.ERPType.Primavera:
                case (int)cAppUtils.ERPType.Primavera10:
                    LBPath.Content = "Path Primavera";
                    LBSistema.Content = "Instância";
                    LBSistema.Visibility = Visibility.Visible;
                    TBSistena.Visibility = Visibility.Visible;
                    // For Primavera, the system database box is relabelled "Instância" and
                    // defaults to DEFAULT when empty.
                    if ((ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera10) && TBSistena.Text == "") TBSistena.Text = "DEFAULT";
                    PRIPlataformaLB.Visibility = Visibility.Visible;
                    RBPRIProfissional.Visibility = Visibility.Visible;
                    RBPRIEmpresarial.Visibility = Visibility.Visible;
                    LBPRIVersao.Visibility = Visibility.Visible;
                    break;

                case (int)cAppUtils.ERPType.Sage100C:
                    LBPath.Content = "Path Sage100c";
                    if ((ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera10) && TBSistena.Text == "") TBSistena.Text = "DEFAULT";
                    break;

                // Sendys uses no API path and keeps the system database box disabled. Its web
                // service settings are shown at the saved row height.
                case (int)cAppUtils.ERPType.Sendys:
                    LBPath.Visibility = Visibility.Hidden;
                    TBPath.Visibility = Visibility.Hidden;
                    APIBtn.Visibility = Visibility.Hidden;
                    TBSistena.IsEnabled = false;
                    if ((ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera10) && TBSistena.Text == "") TBSistena.Text = "DEFAULT";
                    sendys.Visibility = Visibility.Visible;
                    master.Height = 501;
                    sendys2.Height = glAlturaSendys;
                    break;

                // Sage 50c reuses the Primavera platform radio buttons with its own two labels,
                // and hides the ERP user and password.
                case (int)cAppUtils.ERPType.Sage50C:
                    TBSistena.IsEnabled = false;
                    if ((ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera || ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Primavera10) && TBSistena.Text == "") TBSistena.Text = "DEFAULT";
                    UserEticadataLB.Visibility = Visibility.Hidden;
                    UserEticadataTB.Visibility = Visibility.Hidden;
                    PassEticadataLB.Visibility = Visibility.Hidden;
                    PassEticadataTB.Visibility = Visibility.Hidden;
                    RBPRIProfissional.Content = "Sage 50c";
                    RBPRIEmpresarial.Content = "Sage 50c Loja";
                    PRIPlataformaLB.Visibility = Visibility.Visible;
                    RBPRIProfissional.Visibility = Visibility.Visible;
                    RBPRIEmpresarial.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Shows the database field only for a direct server connection (index above 0) with an ERP
        /// selected. For ODBC, the server box is relabelled to take the ODBC name.
        /// </summary>
        private void ConnectionTypeCB_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            if (ConnectionTypeCB.SelectedIndex > 0 && ERPCB.SelectedIndex != (int)cAppUtils.ERPType.Disabled)
            {
                DatabaseLB.Visibility = Visibility.Visible;
                DatabaseTB.Visibility = Visibility.Visible;
                LBServer.Content = "Server";
            }
            else
            {
                DatabaseLB.Visibility = Visibility.Hidden;
                DatabaseTB.Visibility = Visibility.Hidden;
                LBServer.Content = "ODBC Name";
            }
            // Sendys always shows the database field, whatever the connection type.
            if (ERPCB.SelectedIndex == (int)cAppUtils.ERPType.Sendys)
            {
                DatabaseLB.Visibility = Visibility.Visible;
                DatabaseTB.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Saves the form through the ini file. The settings are reloaded even after a failed save,
        /// so memory matches what is on disk. Failures are logged and shown to the user.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // The form is copied into cAppUtils before pSaveIni runs, since the controls
                // themselves are not passed to it.
                ActualizarVariaveisGlobais();
                cAppUtils.pSaveIni();
                cUtils.ShowInfo("Configurações guardadas com sucesso!", "App Logistica");
            } catch (Exception pE)
            {
                cAppUtils.pWriteLog("Erro ao gravar as configurações: " + pE.Message);
                cUtils.ShowWarning("Erro ao gravar as configurações: " + pE.Message, "App Logistica");
            } finally
            {
                cAppUtils.pLoadIni();
            }
        }
    }
}
