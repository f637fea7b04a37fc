/*
 * Checks the shared cAppUtils settings and the cDatabase helpers. The areas covered are the INI
 * round trip, the empty values a missing INI file gives, row reads and failed queries,
 * parameterised updates, the DSN check, and when AddLog writes SQL detail. Each INI or log test
 * uses a new file named by a fresh GUID in the temp folder and deletes it afterwards.
 */
using System;
using System.IO;
using KappsUtils;
using Xunit;

namespace Driver.Tests
{
    public class KappsUtilsTests
    {
        [Fact]
        public void pSaveIni_SettingsComeBackFrom_pLoadIni()
        {
            cAppUtils.sFicheiroIni = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            cAppUtils.ERP = "6";
            cAppUtils.ODBC = "KappsTeste";
            // A value holding "=" checks that text containing the INI separator survives the round
            // trip intact.
            cAppUtils.PASSWORD_ERP = "a=b";
            cAppUtils.iPlataforma = 2;
            cAppUtils.SendysIntegraUnidade = true;
            cAppUtils.pSaveIni();

            // The settings are cleared before loading, so the assertions can only pass if the
            // values came back from the file.
            cAppUtils.ERP = cAppUtils.ODBC = cAppUtils.PASSWORD_ERP = "";
            cAppUtils.iPlataforma = 0;
            cAppUtils.SendysIntegraUnidade = false;
            cAppUtils.pLoadIni();

            Assert.Equal("6", cAppUtils.ERP);
            Assert.Equal("KappsTeste", cAppUtils.ODBC);
            Assert.Equal("a=b", cAppUtils.PASSWORD_ERP);
            Assert.Equal(2, cAppUtils.iPlataforma);
            Assert.True(cAppUtils.SendysIntegraUnidade);
            File.Delete(cAppUtils.sFicheiroIni);
        }

        [Fact]
        public void pLoadIni_MissingFile_GivesEmptySettings()
        {
            cAppUtils.sFicheiroIni = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            // These values are set beforehand so the test shows that loading a file that does not
            // exist resets them instead of keeping them.
            cAppUtils.ERP = "2";
            cAppUtils.bFazTempos = true;

            cAppUtils.pLoadIni();

            Assert.Equal("", cAppUtils.ERP);
            Assert.Equal("", cAppUtils.SERVIDOR);
            Assert.False(cAppUtils.bFazTempos);
        }

        [Fact]
        public void ERP_RunQryWithResult_ReadsRows_AndBadQueryGivesNullWithMessage()
        {
            cTesteBD.pLigar("u_Kapps_Parameters(ParameterID, ParameterValue)");
            cTesteBD.pExecutar("INSERT INTO u_Kapps_Parameters VALUES ('MOEDA', 'EUR')");

            string sMsg;
            Assert.Equal("EUR", cDatabase.ERP_RunQryWithResult("SELECT ParameterValue FROM u_Kapps_Parameters WHERE ParameterID = 'MOEDA'", out sMsg).Rows[0][0]);
            Assert.Equal("", sMsg);

            // A bad query returns null instead of throwing, and the message names the table so the
            // cause can be found.
            Assert.Null(cDatabase.ERP_RunQryWithResult("SELECT Nada FROM TabelaInexistente", out sMsg));
            Assert.Contains("TabelaInexistente", sMsg);
        }

        [Fact]
        public void ERP_RunQryWithParams_ChangesOnlyTheRowNamed()
        {
            cTesteBD.pLigar("u_Kapps_DossierLin(StampLin, Integrada)");
            // The second stamp is L'2, written with a doubled quote in this SQL literal.
            cTesteBD.pExecutar("INSERT INTO u_Kapps_DossierLin VALUES ('L1', 'N'), ('L''2', 'N')");

            // L'2 is passed unescaped as a parameter, and the update must still change only that
            // row while L1 stays "N".
            cTesteBD.pExecutar("UPDATE u_Kapps_DossierLin SET Integrada = ? WHERE StampLin = ?", "S", "L'2");

            Assert.Equal("N", cTesteBD.pValor("SELECT Integrada FROM u_Kapps_DossierLin WHERE StampLin = 'L1'"));
            Assert.Equal("S", cTesteBD.pValor("SELECT Integrada FROM u_Kapps_DossierLin WHERE StampLin = 'L''2'"));
        }

        [Fact]
        public void ERP_ConnectTest_RefusesUnknownDsn_WithReason()
        {
            string sMsg = "";
            // KappsTeste is accepted; an unknown DSN gives false and leaves a reason in sMsg.
            Assert.True(cDatabase.ERP_ConnectTest("", "", "", "KappsTeste", "", ref sMsg));
            Assert.False(cDatabase.ERP_ConnectTest("", "", "", "DsnInexistente", "", ref sMsg));
            Assert.NotEqual("", sMsg);
        }

        [Fact]
        public void AddLog_WritesDetailOnlyWithDetailedDebug()
        {
            cAppUtils.sFicheiroLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            string sLogError = "";

            // The same level-4 entry is written twice. With bFazTempos false, the SQL stays out of
            // the file but the text still reaches sLogError. With it true, the file holds "text -
            // SQL".
            cAppUtils.bFazTempos = false;
            cAppUtils.AddLog("Sem detalhe", "SELECT 1", 4, ref sLogError, true, false, false);
            cAppUtils.bFazTempos = true;
            cAppUtils.AddLog("Com detalhe", "SELECT 2", 4, ref sLogError, true, false, false);

            string sLog = File.ReadAllText(cAppUtils.sFicheiroLog);
            Assert.DoesNotContain("SELECT 1", sLog);
            Assert.Contains("Com detalhe - SELECT 2", sLog);
            Assert.Contains("Sem detalhe", sLogError);
            File.Delete(cAppUtils.sFicheiroLog);
        }
    }
}
