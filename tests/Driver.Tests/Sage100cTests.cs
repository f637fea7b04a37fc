/*
 * Tests the Sage100c adapter on cMotorSage100c.Motor, whose AbreSessao refuses a second open
 * session with -1 and an unknown company with -2. The constructor resets the engine and loads the
 * dossier, and each test opens its own session through pInitAPI. The main theory classifies the
 * type, asks pORIGEM for a flag, derives the direction from it and posts with pDocs. It then
 * checks the Setor, Moeda and Direcao header values along with the lines and marks.
 */
using System.Data;
using System.Linq;
using ErpStubCore;
using KappsUtils;
using Sage100cApi;
using Xunit;

namespace Driver.Tests
{
    public class Sage100cTests
    {
        private readonly DataTable dtLinhas;

        public Sage100cTests()
        {
            cTesteBD.pPreparaMotor(cMotorSage100c.Motor);
            dtLinhas = cTesteBD.pDossier();
            cAppUtils.CODIGO_EMPRESA = "EMP1";
            cAppUtils.sSeccao = "A";
        }

        /// <summary>
        /// Types, kinds and directions as MainWindow passes them to pDocs: customer documents go in
        /// direction 0 when pORIGEM gives 1, everything else in direction 1.
        /// </summary>
        [Theory]
        [InlineData("FA", "C", 2, "V", "1")]
        [InlineData("DEV", "C", 2, "V", "0")]
        [InlineData("VFA", "F", 1, "C", "1")]
        [InlineData("SAI", "S", 3, "S", "1")]
        [InlineData("TRF", "T", 4, "T", "1")]
        public void EachKind_PostsOneDocument_AndMarksItsLines(string sTipoDoc, string sCFType, int iTipo, string sModulo, string sDirecao)
        {
            string sTipo, sMsg;
            bool bVendas, bEncomendas, bCompras, bInternos, bStock;
            int iAF;
            cAppUtils.sTipoDoc = sTipoDoc;
            // The open must succeed in every row, which relies on each test starting with no
            // session held.
            Assert.True(Sage100c.Sage100c.pInitAPI(out sMsg), sMsg);

            Sage100c.Sage100c.pTipoDocIntegrar(out sTipo, out bVendas, out bEncomendas, out bCompras, out bInternos, out bStock, out sMsg);
            Assert.Equal(sCFType, sTipo);
            // Transfers (T) set the same stock flag as stock documents (S).
            Assert.Equal(new[] { sCFType == "C", sCFType == "F", sCFType == "S" || sCFType == "T" }, new[] { bVendas, bCompras, bStock });
            Sage100c.Sage100c.pORIGEM(sTipoDoc, "A", out iAF, out sMsg);

            // DEV expects Direcao "0" and FA expects "1", so pORIGEM must give 1 for DEV and
            // something else for FA; supplier, stock and transfer types always go in direction 1.
            Sage100c.Sage100c.pDocs(dtLinhas, "SET1", "EUR", sCFType == "C" && iAF == 1 ? 0 : 1, iTipo, "CDU_Cab1", "", "", "CDU_Lin1", "", "", out sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cMotorSage100c.Motor.Documentos.Single();
            // Only kinds 1 and 2, purchases and sales, carry entity CLI1; stock (3) and transfer
            // (4) documents carry none.
            Assert.Equal(new[] { sModulo, sTipoDoc, "A", "SET1", "EUR", sDirecao, iTipo <= 2 ? "CLI1" : "" }, new[] { oDoc.Modulo, oDoc.Tipo, oDoc.Serie, oDoc.Cabecalho["Setor"], oDoc.Cabecalho["Moeda"], oDoc.Cabecalho["Direcao"], oDoc.Entidade });
            Assert.Equal("7", oDoc.CamposUtil["CDU_Cab1"]);
            // Each line also carries its CDU_Lin1 value: 12 on A1 and 3 on A2.
            Assert.Equal(new[] { "A1:A9>A1::12", "A2:A9>A1:BO1/B1:3" }, oDoc.Linhas.Select(l => l.Artigo + ":" + l.ArmazemOrigem + ">" + l.Armazem + ":" + (l.DocOrigem == "" ? "" : l.DocOrigem + "/" + l.LinhaOrigem) + ":" + l.CamposUtil["CDU_Lin1"]));
            Assert.Equal("L1,L2", cTesteBD.pIntegradas());
        }

        [Fact]
        public void pInventario_PostsTheCount_AndSynchronisesItsLines()
        {
            DataTable[] aContagem = cTesteBD.pContagem();
            string sMsg = "";
            Sage100c.Sage100c.pInitAPI(out sMsg);

            // The count document must hold exactly the header values SET1, EUR and NOR, in that
            // order, and two lines.
            Sage100c.Sage100c.pInventario(aContagem[0], aContagem[1], "SET1", "EUR", "INV", "NOR", 2, ref sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cMotorSage100c.Motor.Documentos.Single();
            Assert.Equal("INV:SET1:EUR:NOR:2", oDoc.Tipo + ":" + string.Join(":", oDoc.Cabecalho.Values) + ":" + oDoc.Linhas.Count);
            Assert.Equal("C1:4,C1:5", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void Failures_ComeBackAsText_AndMarkNothing()
        {
            string sMsg, sTipo;
            bool b;
            cAppUtils.CODIGO_EMPRESA = "NAOEXISTE";
            Assert.False(Sage100c.Sage100c.pInitAPI(out sMsg));
            // The adapter puts AbreSessao's code into its message; -2 means the company does not
            // exist.
            Assert.Equal("Erro a inicializar API (-2)", sMsg);

            cAppUtils.CODIGO_EMPRESA = "EMP1";
            Assert.True(Sage100c.Sage100c.pInitAPI(out sMsg));
            // A second open while the first session is still held gives -1.
            Assert.False(Sage100c.Sage100c.pInitAPI(out sMsg));
            Assert.Equal("Erro a inicializar API (-1)", sMsg);

            cAppUtils.sTipoDoc = "ZZ";
            Sage100c.Sage100c.pTipoDocIntegrar(out sTipo, out b, out b, out b, out b, out b, out sMsg);
            Assert.Equal("", sTipo);
            Assert.Contains("ZZ", sMsg);

            // With sTipoDoc still ZZ, pDocs reports the type and posts nothing.
            Sage100c.Sage100c.pDocs(dtLinhas, "", "", 1, 2, "", "", "", "", "", "", out sMsg);
            Assert.Contains("ZZ", sMsg);
            Assert.Empty(cMotorSage100c.Motor.Documentos);
            Assert.Equal("", cTesteBD.pIntegradas());
        }
    }
}
