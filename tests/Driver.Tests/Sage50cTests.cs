/*
 * Tests the Sage50c adapter on cMotorSage50c.Motor, which the constructor opens on platform 2
 * after clearing the source-document states the engine records. pClassifica writes the
 * classification straight into the cAppUtils fields, and each test runs it before posting.
 * Documents go into lot series LOTE1 with currency EUR. The close state FEC is expected on source
 * documents only when sFecha is "F".
 */
using System.Data;
using System.Linq;
using ErpStubCore;
using KappsUtils;
using Sage50cApi;
using Xunit;

namespace Driver.Tests
{
    public class Sage50cTests
    {
        private readonly DataTable dtLinhas;

        public Sage50cTests()
        {
            cTesteBD.pPreparaMotor(cMotorSage50c.Motor);
            cMotorSage50c.Estados.Clear();
            dtLinhas = cTesteBD.pDossier();
            cAppUtils.CODIGO_EMPRESA = "EMP1";
            cAppUtils.iPlataforma = 2;
            // An empty sFecha means posting leaves source states untouched; the tests that need
            // closing set it to "F".
            cAppUtils.sFecha = "";
            string sMsg;
            Assert.True(Sage50c.Sage50c.pInitAPI(out sMsg), sMsg);
        }

        private void pClassifica(string sTipoDoc)
        {
            string sMsg;
            cAppUtils.sTipoDoc = sTipoDoc;
            // Out arguments can target static fields, so the type, sales, purchases and stock
            // results land directly in cAppUtils.
            Sage50c.Sage50c.pTipoDocIntegrar(out cAppUtils.sCFType, out cAppUtils.bVendas, out cAppUtils.bCompras, out cAppUtils.bStock, out sMsg);
        }

        [Theory]
        [InlineData("FA", "C", "V")]
        [InlineData("VFA", "F", "C")]
        [InlineData("SAI", "S", "S")]
        public void EachRoute_PostsOneDocumentInTheLotSeries_AndMarksItsLines(string sTipoDoc, string sCFType, string sModulo)
        {
            string sMsg;
            pClassifica(sTipoDoc);
            Assert.Equal(sCFType, cAppUtils.sCFType);
            Assert.Equal(new[] { sModulo == "V", sModulo == "C", sModulo == "S" }, new[] { cAppUtils.bVendas, cAppUtils.bCompras, cAppUtils.bStock });

            // Stock types post through pDocStock, which takes no state argument; all others post
            // through pDocumentos with state FEC.
            if (sCFType == "S") Sage50c.Sage50c.pDocStock(dtLinhas, "CDU_Cab1", "", "", "EUR", "LOTE1", out sMsg);
            else Sage50c.Sage50c.pDocumentos(dtLinhas, "CDU_Cab1", "", "", "EUR", "LOTE1", "FEC", out sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cMotorSage50c.Motor.Documentos.Single();
            Assert.Equal(new[] { sModulo, sTipoDoc, "LOTE1", "EUR", sModulo == "S" ? "" : "CLI1" }, new[] { oDoc.Modulo, oDoc.Tipo, oDoc.Serie, oDoc.Cabecalho["Moeda"], oDoc.Entidade });
            Assert.Equal("7", oDoc.CamposUtil["CDU_Cab1"]);
            Assert.Equal(new[] { "A1:", "A2:BO1/B1" }, oDoc.Linhas.Select(l => l.Artigo + ":" + (l.DocOrigem == "" ? "" : l.DocOrigem + "/" + l.LinhaOrigem)));
            Assert.Equal("L1,L2", cTesteBD.pIntegradas());
            // sFecha is empty here, so no state is recorded, and platform 2 from cAppUtils has
            // reached the engine.
            Assert.Empty(cMotorSage50c.Estados);
            Assert.Equal(2, cMotorSage50c.Plataforma);
        }

        [Fact]
        public void CloseFlag_GivesEachSourceDocumentTheCloseState()
        {
            string sMsg;
            pClassifica("FA");
            // Only line A2 has a source document, so closing yields the single entry BO1=FEC.
            cAppUtils.sFecha = "F";

            Sage50c.Sage50c.pDocumentos(dtLinhas, "", "", "", "EUR", "LOTE1", "FEC", out sMsg);

            Assert.Equal("", sMsg);
            Assert.Equal("BO1=FEC", string.Join(",", cMotorSage50c.Estados.Select(e => e.Key + "=" + e.Value)));
        }

        [Fact]
        public void pInventario_PostsTheCountInTheLotSeries_AndSynchronisesItsLines()
        {
            DataTable[] aContagem = cTesteBD.pContagem();
            string sMsg = "";

            // The count goes into the lot series LOTE1 with currency EUR and is expected to have
            // two lines.
            Sage50c.Sage50c.pInventario(aContagem[0], aContagem[1], "INV", "EUR", "LOTE1", 2, ref sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cMotorSage50c.Motor.Documentos.Single();
            Assert.Equal("INV:LOTE1:EUR:2", oDoc.Tipo + ":" + oDoc.Serie + ":" + oDoc.Cabecalho["Moeda"] + ":" + oDoc.Linhas.Count);
            Assert.Equal("C1:4,C1:5", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void Failures_ComeBackAsText_AndMarkNothing()
        {
            string sMsg;
            cAppUtils.CODIGO_EMPRESA = "NAOEXISTE";
            Assert.False(Sage50c.Sage50c.pInitAPI(out sMsg));
            Assert.NotEqual("", sMsg);

            pClassifica("ZZ");
            Assert.Equal("", cAppUtils.sCFType);

            // The close flag is set so the test also shows that a failed post records no state.
            cAppUtils.sFecha = "F";
            Sage50c.Sage50c.pDocumentos(dtLinhas, "", "", "", "EUR", "LOTE1", "FEC", out sMsg);
            Assert.Contains("ZZ", sMsg);
            Assert.Empty(cMotorSage50c.Motor.Documentos);
            Assert.Empty(cMotorSage50c.Estados);
            Assert.Equal("", cTesteBD.pIntegradas());
        }
    }
}
