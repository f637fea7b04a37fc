/*
 * Runs one set of posting, inventory, printing and failure tests on both Primavera adapters; each
 * subclass supplies the adapter type and the engine it posts to. The base constructor resets that
 * engine and reloads the dossier before every test. It also sets company EMP1, section A and
 * printing off, so each test opens the adapter itself through pInitAPI. Out and ref results come
 * back through the argument array Invoke fills, so callers pass placeholders and read results by
 * position.
 */
using System;
using System.Data;
using System.Linq;
using ErpStubCore;
using KappsUtils;
using Xunit;

namespace Driver.Tests
{
    /// <summary>
    /// Primavera V9 and V10 adapters share one source; each runs these tests on its own API
    /// stand-in. Members are called by name, with MainWindow's arguments.
    /// </summary>
    public abstract class PrimaveraTests
    {
        /// <summary>
        /// This is the adapter class whose static members are invoked by name. A name it lacks
        /// makes GetMethod return null, and the call then fails.
        /// </summary>
        protected abstract Type tAdaptador { get; }
        protected abstract cMotorErp oMotor { get; }
        private readonly DataTable dtLinhas;

        protected PrimaveraTests()
        {
            cTesteBD.pPreparaMotor(oMotor);
            dtLinhas = cTesteBD.pDossier();
            cAppUtils.CODIGO_EMPRESA = "EMP1";
            cAppUtils.sSeccao = "A";
            // Printing is off by default, so only the print test expects entries in Impressoes.
            cAppUtils.iImprimeDocumento = 0;
        }

        /// <summary>
        /// It returns the same array it received, because Invoke writes out and ref values back
        /// into it.
        /// </summary>
        private object[] pChama(string sMembro, params object[] aArgs)
        {
            tAdaptador.GetMethod(sMembro).Invoke(null, aArgs);
            return aArgs;
        }

        private string pDoc(string sMembro)
        {
            // pDocVendas takes an extra "1" right after the table; the other members share the
            // shorter list. In both lists, CDU_Cab1 and CDU_Lin1 are the header and line user
            // fields, and the trailing null is the message slot.
            object[] aArgs = sMembro == "pDocVendas" ? new object[] { dtLinhas, "1", "CDU_Cab1", "", "", "CDU_Lin1", "", "", null } : new object[] { dtLinhas, "CDU_Cab1", "", "", "CDU_Lin1", "", "", null };
            return (string)pChama(sMembro, aArgs).Last();
        }

        /// <summary>
        /// Each row gives the type, its classification, which of five flags (1-based) must be true,
        /// the posting member and the module. GR and INT both post through PDocInternos, but GR
        /// classifies as C and INT as I.
        /// </summary>
        [Theory]
        [InlineData("FA", "C", 1, "pDocVendas", "V")]
        [InlineData("ECF", "F", 2, "pDocCompras", "C")]
        [InlineData("SAI", "S", 5, "pDocStock", "S")]
        [InlineData("GR", "C", 4, "PDocInternos", "I")]
        [InlineData("INT", "I", 4, "PDocInternos", "I")]
        public void RouteOfEachType_PostsOneDocument_AndMarksItsLines(string sTipoDoc, string sCFType, int iFlag, string sMembro, string sModulo)
        {
            cAppUtils.sTipoDoc = sTipoDoc;
            // pInitAPI has only an out message, hence a one-slot array.
            Assert.True((bool)tAdaptador.GetMethod("pInitAPI").Invoke(null, new object[1]));

            // The out order is type, five flags, then message: aTipo[0] is the type and aTipo[1]
            // to aTipo[5] are the flags.
            object[] aTipo = pChama("pTipoDocIntegrar", null, false, false, false, false, false, null);
            Assert.Equal(sCFType, aTipo[0]);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }.Select(i => i == iFlag), aTipo.Skip(1).Take(5).Cast<bool>());

            Assert.Equal("", pDoc(sMembro));
            cDocumento oDoc = oMotor.Documentos.Single();
            Assert.Equal(new[] { sModulo, sTipoDoc, "A", "EXT1", sModulo == "S" ? "" : "CLI1" }, new[] { oDoc.Modulo, oDoc.Tipo, oDoc.Serie, oDoc.DocExterno, oDoc.Entidade });
            // Only pDocVendas writes a header value, the "1" it received. Other routes leave
            // Cabecalho empty, so SingleOrDefault gives null.
            Assert.Equal(sMembro == "pDocVendas" ? "1" : null, oDoc.Cabecalho.Values.SingleOrDefault());
            Assert.Equal("7", oDoc.CamposUtil["CDU_Cab1"].ToString());
            // "A1:2:LT1::" is article A1, quantity 2, lot LT1 and no source. "A2:3::BO1:B1" is A2,
            // quantity 3, no lot, from BO1 line B1.
            Assert.Equal(new[] { "A1:2:LT1::", "A2:3::BO1:B1" }, oDoc.Linhas.Select(l => l.Artigo + ":" + l.Quantidade + ":" + l.Lote + ":" + l.DocOrigem + ":" + l.LinhaOrigem));
            Assert.Equal("12", oDoc.Linhas[0].CamposUtil["CDU_Lin1"].ToString());
            Assert.Equal("L1,L2", cTesteBD.pIntegradas());
        }

        [Fact]
        public void pInventario_PostsTheCount_AndSynchronisesItsLines()
        {
            DataTable[] aContagem = cTesteBD.pContagem();
            // The TIPO_DOC_CONTAGENS row belongs to user U1, the same value set as sUserIntegracao
            // below; the posted count is expected to have type INV.
            cTesteBD.pExecutar("INSERT INTO u_Kapps_Parameters VALUES ('TIPO_DOC_CONTAGENS', 'INV', 'USR', 'U1', 'SYT')");
            cAppUtils.sUserIntegracao = "U1";
            string sMsg = "";

            pChama("pInitAPI", new object[1]);
            // sMsg is passed by ref, so its new value is read from the last array slot.
            sMsg = (string)pChama("pInventario", aContagem[0], aContagem[1], 2, sMsg).Last();

            Assert.Equal("", sMsg);
            cDocumento oDoc = oMotor.Documentos.Single();
            Assert.Equal("INV:A1:2", oDoc.Tipo + ":" + oDoc.Armazem + ":" + oDoc.Linhas.Count);
            Assert.Equal("C1:4,C1:5", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void Imprime_OpensTheApiItself_AndPostingPrintsWhenAsked()
        {
            // Imprime runs before any pInitAPI call. It records FA 7 with one copy on REP1 and
            // leaves no company open afterwards.
            string sMsg = (string)pChama("Imprime", "FA", "A", 7, "000", (short)1, "REP1", "").Last();
            Assert.Equal("", sMsg);
            Assert.Equal("", oMotor.EmpresaAberta);

            cAppUtils.sTipoDoc = "FA";
            // With printing on, posting adds a second request for the new document, number 1, with
            // two copies on REP2.
            cAppUtils.iImprimeDocumento = 1;
            cAppUtils.iNumeroCopias = 2;
            cAppUtils.sNomeReport = "REP2";
            pChama("pInitAPI", new object[1]);
            Assert.Equal("", pDoc("pDocVendas"));

            Assert.Equal(new[] { "FA/7 x1 REP1", "FA/1 x2 REP2" }, oMotor.Impressoes.Select(i => i.Tipo + "/" + i.Numero + " x" + i.Copias + " " + i.Report));
        }

        [Fact]
        public void Failures_ComeBackAsText_AndMarkNothing()
        {
            // The constructor does not open the adapter, so this is the first open attempt in the
            // test.
            cAppUtils.CODIGO_EMPRESA = "NAOEXISTE";
            object[] aInit = new object[1];
            Assert.False((bool)tAdaptador.GetMethod("pInitAPI").Invoke(null, aInit));
            Assert.NotEqual("", aInit[0]);

            cAppUtils.CODIGO_EMPRESA = "EMP1";
            cAppUtils.sTipoDoc = "ZZ";
            pChama("pInitAPI", new object[1]);
            object[] aTipo = pChama("pTipoDocIntegrar", null, false, false, false, false, false, null);
            Assert.Equal("", aTipo[0]);
            Assert.Contains("ZZ", (string)aTipo[6]);

            // Even with the API open, type ZZ makes the post return a message naming it, with no
            // document and no marks.
            Assert.Contains("ZZ", pDoc("pDocVendas"));
            Assert.Empty(oMotor.Documentos);
            Assert.Equal("", cTesteBD.pIntegradas());
        }
    }

    public class Primavera9Tests : PrimaveraTests
    {
        /// <summary>
        /// Binds the shared tests to the V9 adapter and the V9 engine.
        /// </summary>
        protected override Type tAdaptador => typeof(Primavera9.Primavera9);
        protected override cMotorErp oMotor => PrimaveraV9Api.cMotorPrimavera.Motor;
    }

    public class Primavera10Tests : PrimaveraTests
    {
        /// <summary>
        /// Binds the shared tests to the V10 adapter and its separate V10 engine.
        /// </summary>
        protected override Type tAdaptador => typeof(Primavera10.Primavera10);
        protected override cMotorErp oMotor => PrimaveraV10Api.cMotorPrimavera.Motor;
    }
}
