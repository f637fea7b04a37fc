/*
 * Tests the Eticadata19 adapter against the in-memory engine cMotorEticadata.Motor. For each test,
 * the constructor prepares that engine and the test database, loads the dossier rows and opens
 * company EMP1. Each test then calls the adapter and checks two things: the documents the engine
 * now holds, and which dossier or count lines the database reports as integrated or synchronised.
 * Posting members are reached by reflection, so a renamed member or a changed parameter count
 * fails only at run time. Section "A" and exercise "2026", set on cAppUtils, become the series and
 * the "Exercicio" header of each posted document.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ErpStubCore;
using EticadataApi;
using KappsUtils;
using Xunit;

namespace Driver.Tests
{
    public class Eticadata19Tests
    {
        private readonly DataTable dtLinhas;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test; the
        /// Documentos.Single() checks rely on each test starting with only its own documents.
        /// </summary>
        public Eticadata19Tests()
        {
            cTesteBD.pPreparaMotor(cMotorEticadata.Motor);
            dtLinhas = cTesteBD.pDossier();
            cAppUtils.sSeccao = "A";
            cAppUtils.CODEXER = "2026";
            string sMsg;
            // Passing sMsg as the assertion message means a failed open stops the test with the
            // adapter's own reason.
            Assert.True(Eticadata19.Eticadata19.pInitAPI("SRV", "SISTEMA", "sa", "", "ADMIN", "", "EMP1", out sMsg), sMsg);
        }

        /// <summary>
        /// Calls a posting member by name with header field CDU_Cab1 as text and line field 1 as int.
        /// </summary>
        private string pDoc(string sMembro, bool bIsAvulso = false)
        {
            // These are the thirteen leading arguments: the dossier table, CDU_Cab1 in the first
            // header-field slot, "1" in the first line-field slot and "int" as its type. The test
            // later reads the header value as the string "7" and the line value as the int 12.
            List<object> lArgs = new List<object> { dtLinhas, "CDU_Cab1", "", "", "1", "", "", "", "", "", "int", "", "" };
            // pDocStock and pDocTRANSF2P have no avulso parameter, so the flag is added only for
            // the other members; the array length must match each signature or Invoke throws.
            if (sMembro != "pDocStock" && sMembro != "pDocTRANSF2P") lArgs.Add(bIsAvulso);
            // This is the out message slot. Invoke writes out values back into the array, so the
            // result is read from its last element, and "" means success.
            lArgs.Add(null);
            object[] aArgs = lArgs.ToArray();
            typeof(Eticadata19.Eticadata19).GetMethod(sMembro).Invoke(null, aArgs);
            return (string)aArgs.Last();
        }

        [Theory]
        [InlineData("FA", "C", 1, "pDocVenda", "V")]
        [InlineData("ECL", "C", 2, "pDocEncomendaCliente", "EV")]
        [InlineData("VFA", "F", 3, "pDocCompra", "C")]
        [InlineData("ECF", "F", 2, "pDocEncomendaFornecedor", "EC")]
        [InlineData("SAI", "S", 4, "pDocStock", "S")]
        [InlineData("TRF", "S", 4, "pDocTRANSF2P", "T")]
        public void RouteOfEachType_PostsOneDocument_AndMarksItsLines(string sTipoDoc, string sCFType, int iFlag, string sMembro, string sModulo)
        {
            string sTipo, sMsg;
            // Slot 0 is never an out target and stays false. The expected sequence therefore has
            // five values with only iFlag true: for ECL, iFlag 2 gives false, false, true, false,
            // false.
            bool[] aFlags = new bool[5];
            Eticadata19.Eticadata19.pTipoDocIntegrar(sTipoDoc, out sTipo, out aFlags[1], out aFlags[2], out aFlags[3], out aFlags[4], out sMsg);
            Assert.Equal(sCFType, sTipo);
            Assert.Equal(Enumerable.Range(0, 5).Select(i => i == iFlag), aFlags);

            cAppUtils.sTipoDoc = sTipoDoc;
            Assert.Equal("", pDoc(sMembro));

            cDocumento oDoc = cMotorEticadata.Motor.Documentos.Single();
            // Stock (S) and transfer (T) documents carry no entity; every other route expects
            // CLI1.
            Assert.Equal(new[] { sModulo, sTipoDoc, "A", "2026", sModulo == "S" || sModulo == "T" ? "" : "CLI1" }, new[] { oDoc.Modulo, oDoc.Tipo, oDoc.Serie, oDoc.Cabecalho["Exercicio"], oDoc.Entidade });
            Assert.Equal("7", oDoc.CamposUtil["CDU_Cab1"]);
            Assert.Equal(12, oDoc.Linhas[0].CamposUtil["1"]);
            // Both lines move from warehouse A9 to A1. Only the second links to a source document,
            // so A2 reads "A2:A9>A1:BO1/B1" and A1 ends with an empty link.
            Assert.Equal(new[] { "A1:A9>A1:", "A2:A9>A1:BO1/B1" }, oDoc.Linhas.Select(l => l.Artigo + ":" + l.ArmazemOrigem + ">" + l.Armazem + ":" + (l.DocOrigem == "" ? "" : l.DocOrigem + "/" + l.LinhaOrigem)));
            Assert.Equal("L1,L2", cTesteBD.pIntegradas());
        }

        [Fact]
        public void Avulso_PostsWithoutSourceLinks()
        {
            cAppUtils.sTipoDoc = "FA";
            // With bIsAvulso true, the same FA post keeps its lines but drops the BO1/B1 link that
            // line A2 otherwise carries.
            Assert.Equal("", pDoc("pDocVenda", true));
            Assert.All(cMotorEticadata.Motor.Documentos.Single().Linhas, l => Assert.Equal("", l.DocOrigem + l.LinhaOrigem));
        }

        [Fact]
        public void AnularQuantidadesPendentes_ZeroesThePendingOfThatSourceDocument()
        {
            // AnulaPendentes finds a document by type, section, number and the "Exercicio" header.
            // The header is set to 2024 so that the key "A*ECL*2024*5" matches, even though
            // cAppUtils holds 2026.
            cDocumento oOrigem = new cDocumento { Tipo = "ECL", Serie = "A", Numero = 5, Linhas = { new cLinha { Pendente = 3 }, new cLinha { Pendente = 1 } } };
            oOrigem.Cabecalho["Exercicio"] = "2024";
            cMotorEticadata.Motor.Documentos.Add(oOrigem);

            Eticadata19.Eticadata19.AnularQuantidadesPendentes("A*ECL*2024*5");

            Assert.All(oOrigem.Linhas, l => Assert.Equal(0, l.Pendente));
        }

        [Fact]
        public void pInventario_PostsTheCount_AndSynchronisesItsLines()
        {
            DataTable[] aContagem = cTesteBD.pContagem();
            string sMsg = "";

            // The count goes into series A and exercise 2026 taken from cAppUtils; the test
            // expects two posted lines.
            Eticadata19.Eticadata19.pInventario(aContagem[0], aContagem[1], "INV", 2, ref sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cMotorEticadata.Motor.Documentos.Single();
            Assert.Equal("INV:A:2026:2", oDoc.Tipo + ":" + oDoc.Serie + ":" + oDoc.Cabecalho["Exercicio"] + ":" + oDoc.Linhas.Count);
            Assert.Equal("C1:4,C1:5", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void pInventarioAssistido_PostsTheLinesMatchedToThatCountNumber()
        {
            cTesteBD.pContagem();
            // Every stock line is tied to count document A*INV*2024*15, the one added to the
            // engine below.
            cTesteBD.pExecutar("UPDATE u_Kapps_StockLines SET OrigStampHeader = 'A*INV*2024*15'");
            cTesteBD.pLigar("Mov_InventarioCont_Lin(strCodSeccao, strAbrevTpDoc, strCodExercicio, intNumero, intNumContagem, strCodArmazem, strCodLocalizacao, strCodArtigo, strCodLote)");
            // The two matched rows sit on count numbers 1 and 2. Because pInventarioAssistido is
            // called with 2, only the A2 row should be posted.
            cTesteBD.pExecutar("INSERT INTO Mov_InventarioCont_Lin VALUES ('A', 'INV', '2024', 15, 1, 'A1', 'L01', 'A1', 'LT1'), ('A', 'INV', '2024', 15, 2, 'A1', NULL, 'A2', NULL)");
            cDocumento oContagem = new cDocumento { Tipo = "INV", Serie = "A", Numero = 15 };
            oContagem.Cabecalho["Exercicio"] = "2024";
            cMotorEticadata.Motor.Documentos.Add(oContagem);
            string sMsg;

            Eticadata19.Eticadata19.pInventarioAssistido("INV", "2024", "A", 15, 2, out sMsg);

            Assert.Equal("", sMsg);
            // GravaContagem stamps each added line's Contagem field with the count number, hence
            // "A2:4:2": article A2, quantity 4, count 2.
            Assert.Equal("A2:4:2", string.Join(",", oContagem.Linhas.Select(l => l.Artigo + ":" + l.Quantidade + ":" + l.CamposUtil["Contagem"])));
            Assert.Equal("C1:4", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void Failures_ComeBackAsText_AndMarkNothing()
        {
            // Each failure comes back as text rather than an exception: an unknown company at
            // open, type ZZ at classification, and ZZ again at posting.
            string sMsg, sTipo;
            bool b;
            Assert.False(Eticadata19.Eticadata19.pInitAPI("SRV", "SISTEMA", "sa", "", "ADMIN", "", "NAOEXISTE", out sMsg));
            Assert.NotEqual("", sMsg);

            Eticadata19.Eticadata19.pTipoDocIntegrar("ZZ", out sTipo, out b, out b, out b, out b, out sMsg);
            Assert.Equal("", sTipo);
            Assert.Contains("ZZ", sMsg);

            cAppUtils.sTipoDoc = "ZZ";
            // The failed post must leave both the engine and the integrated marks empty.
            Assert.Contains("ZZ", pDoc("pDocVenda"));
            Assert.Empty(cMotorEticadata.Motor.Documentos);
            Assert.Equal("", cTesteBD.pIntegradas());
        }
    }
}
