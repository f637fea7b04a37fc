using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ErpStubCore;
using KappsUtils;
using SendysService;
using Xunit;

namespace Driver.Tests
{
    public class SendysTests
    {
        /// <summary>
        /// The static initializer runs before the first instance is built, so every test shares
        /// this one service and its URL.
        /// </summary>
        private static readonly string sServico = pIniciaServico();
        private readonly DataTable dtLinhas;

        /// <summary>
        /// Starts the Sendys stand-in once, on a free port of 127.0.0.1.
        /// </summary>
        private static string pIniciaServico()
        {
            // Binding port 0 makes the OS choose a free port; the listener is stopped again so the
            // port is released for the service to bind.
            TcpListener oPorta = new TcpListener(IPAddress.Loopback, 0);
            oPorta.Start();
            int iPorta = ((IPEndPoint)oPorta.LocalEndpoint).Port;
            oPorta.Stop();
            cServicoSendys.Inicia("127.0.0.1", iPorta);
            return "http://127.0.0.1:" + iPorta + "/";
        }

        /// <summary>
        /// xUnit builds a new instance per test, so this reset runs before every test; cAppUtils is
        /// static and would otherwise keep values set by earlier tests.
        /// </summary>
        public SendysTests()
        {
            cTesteBD.pPreparaMotor(cServicoSendys.Motor);
            dtLinhas = cTesteBD.pDossier();
            cTesteBD.pLigar("TiposDocumento(Codigo, Tipo, Encomenda)");
            cTesteBD.pExecutar("INSERT INTO TiposDocumento VALUES ('FA', 'C', 0), ('ECL', 'C', 1), ('VFA', 'F', 0), ('SAI', 'S', 0), ('TRF', 'TA', 0), ('ZZ', 'C', 0)");
            cAppUtils.sSeccao = "A";
            // Reset because Unit_IsSentOnlyWithIntegraUnidade turns this on.
            cAppUtils.SendysIntegraUnidade = false;
            cAppUtils.WebRequestVendas = sServico + "vendas";
            cAppUtils.SoapVendas = "urn:Vendas";
            cAppUtils.WebRequestCompras = sServico + "compras";
            cAppUtils.SoapCompras = "urn:Compras";
            cAppUtils.WebRequestEntradaStock = sServico + "entradastock";
            cAppUtils.SoapEntradaStock = "urn:EntradaStock";
            cAppUtils.WebRequestTransferenciaStock = sServico + "transferencia";
            cAppUtils.SoapTransferenciaStock = "urn:Transferencia";
            cAppUtils.WebRequestInventario = sServico + "inventario";
            cAppUtils.SoapInventario = "urn:Inventario";
        }

        private string pDoc(string sMembro)
        {
            string sMsg;
            // Only the sales and purchase calls take a series; any other name falls through to
            // pTransferencia.
            if (sMembro == "pDocVendas") Sendys.Sendys.pDocVendas(dtLinhas, "EUR", "NOR", out sMsg);
            else if (sMembro == "pDocCompras") Sendys.Sendys.pDocCompras(dtLinhas, "EUR", "NOR", out sMsg);
            else if (sMembro == "pEntradaStock") Sendys.Sendys.pEntradaStock(dtLinhas, "EUR", out sMsg);
            else Sendys.Sendys.pTransferencia(dtLinhas, "EUR", out sMsg);
            return sMsg;
        }

        /// <summary>
        /// iFlag is the index of the single out flag expected true; for SAI the expected flags are
        /// false, false, false, false, true, false.
        /// </summary>
        [Theory]
        [InlineData("FA", "C", 0, "pDocVendas", "vendas", "urn:Vendas")]
        [InlineData("ECL", "C", 1, "pDocVendas", "vendas", "urn:Vendas")]
        [InlineData("VFA", "F", 2, "pDocCompras", "compras", "urn:Compras")]
        [InlineData("SAI", "S", 4, "pEntradaStock", "entradastock", "urn:EntradaStock")]
        [InlineData("TRF", "TA", 5, "pTransferencia", "transferencia", "urn:Transferencia")]
        public void EachKind_PostsToItsUrlAndAction_AndMarksItsLines(string sTipoDoc, string sCFType, int iFlag, string sMembro, string sCaminho, string sAcao)
        {
            string sTipo, sMsg;
            bool[] aFlags = new bool[6];
            cAppUtils.sTipoDoc = sTipoDoc;
            Sendys.Sendys.pTipoDocIntegrar(out sTipo, out aFlags[0], out aFlags[1], out aFlags[2], out aFlags[3], out aFlags[4], out aFlags[5], out sMsg);
            Assert.Equal(sCFType, sTipo);
            Assert.Equal(Enumerable.Range(0, 6).Select(i => i == iFlag), aFlags);

            Assert.Equal("", pDoc(sMembro));

            cDocumento oDoc = cServicoSendys.Motor.Documentos.Single();
            bool bEntidade = sCFType == "C" || sCFType == "F";
            // Only C and F types carry an entity and a RegimeIva header; otherwise the entity is
            // empty and GetValueOrDefault yields null. Serie A comes from sSeccao.
            Assert.Equal(new[] { sAcao, "/" + sCaminho, sTipoDoc, "A", "EUR", bEntidade ? "CLI1" : "", bEntidade ? "NOR" : null }, new[] { oDoc.Modulo, oDoc.Cabecalho["Caminho"], oDoc.Tipo, oDoc.Serie, oDoc.Cabecalho["Moeda"], oDoc.Entidade, oDoc.Cabecalho.GetValueOrDefault("RegimeIva") });
            // Only D1's lines L1 and L2 are sent; L2 keeps its source BO1/B1, and units stay empty
            // while SendysIntegraUnidade is off.
            Assert.Equal(new[] { "A1:2:A9>A1:", "A2:3:A9>A1:BO1/B1" }, oDoc.Linhas.Select(l => l.Artigo + ":" + l.Quantidade + ":" + l.ArmazemOrigem + ">" + l.Armazem + ":" + l.Unidade + (l.DocOrigem == "" ? "" : l.DocOrigem + "/" + l.LinhaOrigem)));
            // L3 belongs to D2, so it stays unmarked.
            Assert.Equal("L1,L2", cTesteBD.pIntegradas());
        }

        [Fact]
        public void Unit_IsSentOnlyWithIntegraUnidade()
        {
            cAppUtils.sTipoDoc = "FA";
            cAppUtils.SendysIntegraUnidade = true;
            Assert.Equal("", pDoc("pDocVendas"));
            // UN and KG are the QtyUM values of L1 and L2.
            Assert.Equal(new[] { "UN", "KG" }, cServicoSendys.Motor.Documentos.Single().Linhas.Select(l => l.Unidade));
        }

        [Fact]
        public void pInventario_PostsToTheCountUrl_AndSynchronisesItsLines()
        {
            DataTable[] aContagem = cTesteBD.pContagem();
            string sMsg = "";

            // Index 0 is C1's header and index 1 its lines; 2 is the count type key.
            Sendys.Sendys.pInventario(aContagem[0], aContagem[1], "EUR", "INV", 2, ref sMsg);

            Assert.Equal("", sMsg);
            cDocumento oDoc = cServicoSendys.Motor.Documentos.Single();
            Assert.Equal("urn:Inventario:/inventario:INV:A1:2", oDoc.Modulo + ":" + oDoc.Cabecalho["Caminho"] + ":" + oDoc.Tipo + ":" + oDoc.Armazem + ":" + oDoc.Linhas.Count);
            // Only C1's quantities 4 and 5 are marked; C2's line of 7 is untouched.
            Assert.Equal("C1:4,C1:5", cTesteBD.pSincronizadas());
        }

        [Fact]
        public void Failures_ComeBackAsText_AndMarkNothing()
        {
            string sTipo, sMsg;
            bool b;
            cAppUtils.sTipoDoc = "NAOEXISTE";
            // One variable receives all six flags, since only sTipo and sMsg are checked.
            Sendys.Sendys.pTipoDocIntegrar(out sTipo, out b, out b, out b, out b, out b, out b, out sMsg);
            Assert.Equal("", sTipo);
            Assert.Contains("NAOEXISTE", sMsg);

            // ZZ is known to the Sendys database but not to the service, which answers with a fault.
            cAppUtils.sTipoDoc = "ZZ";
            Assert.Contains("ZZ", pDoc("pDocVendas"));

            cAppUtils.WebRequestVendas = "http://127.0.0.1:1/vendas";
            Assert.NotEqual("", pDoc("pDocVendas"));

            // None of the three failures stores a document or marks a line.
            Assert.Empty(cServicoSendys.Motor.Documentos);
            Assert.Equal("", cTesteBD.pIntegradas());
        }
    }
}
