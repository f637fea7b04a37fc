// STAND-IN for the Eticadata 19 API (its assembly name holds "Eticadata", as MainWindow's resolver
// expects): not vendor code, written from the adapter's calls only. It opens a company through the
// system database and keeps documents in the in-memory core (stubs/ErpStubCore); a document is
// found by type, exercise (header value "Exercicio"), section and number.
using System.Collections.Generic;
using System.Linq;
using ErpStubCore;

namespace EticadataApi
{
    public static class cMotorEticadata
    {
        public static readonly cMotorErp Motor = new cMotorErp();
        public static string Servidor = "";
        public static string BDSistema = "";
        public static string Utilizador = "";

        public static bool Abre(string sServidor, string sBDSistema, string sUtilizadorSql, string sPasswordSql, string sUtilizador, string sPassword, string sEmpresa, out string sErro)
        {
            Servidor = sServidor;
            BDSistema = sBDSistema;
            Utilizador = sUtilizador;
            return Motor.AbreEmpresa(sEmpresa, out sErro);
        }

        /// <summary>
        /// Zeroes what is still pending on every line of a document.
        /// </summary>
        public static bool AnulaPendentes(string sTipo, string sExercicio, string sSeccao, int iNumero, out string sErro)
        {
            cDocumento oDoc = pDocumento(sTipo, sExercicio, sSeccao, iNumero, out sErro);
            if (oDoc != null) oDoc.Linhas.ForEach(l => l.Pendente = 0);
            return oDoc != null;
        }

        /// <summary>
        /// Records count number iContagem of a count document: its lines join the document, each
        /// with the count number in its user field "Contagem".
        /// </summary>
        public static bool GravaContagem(string sTipo, string sExercicio, string sSeccao, int iNumero, int iContagem, List<cLinha> lLinhas, out string sErro)
        {
            cDocumento oDoc = pDocumento(sTipo, sExercicio, sSeccao, iNumero, out sErro);
            if (oDoc == null) return false;
            if (lLinhas.Count == 0)
            {
                sErro = "Contagem sem linhas";
                return false;
            }
            lLinhas.ForEach(l => l.CamposUtil["Contagem"] = iContagem);
            oDoc.Linhas.AddRange(lLinhas);
            return true;
        }

        private static cDocumento pDocumento(string sTipo, string sExercicio, string sSeccao, int iNumero, out string sErro)
        {
            string sExercicioDoc;
            cDocumento oDoc = Motor.Documentos.FirstOrDefault(d => d.Tipo == sTipo && d.Serie == sSeccao && d.Numero == iNumero && d.Cabecalho.TryGetValue("Exercicio", out sExercicioDoc) && sExercicioDoc == sExercicio);
            sErro = oDoc == null ? "Documento " + sSeccao + "*" + sTipo + "*" + sExercicio + "*" + iNumero + " não existe" : "";
            return oDoc;
        }
    }
}
