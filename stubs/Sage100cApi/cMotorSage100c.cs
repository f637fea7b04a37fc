// STAND-IN for the Sage 100c API: not vendor code, written from the adapter's calls only. The ERP
// allows one open session; documents are kept in the in-memory core (stubs/ErpStubCore).
using ErpStubCore;

namespace Sage100cApi
{
    public static class cMotorSage100c
    {
        public static readonly cMotorErp Motor = new cMotorErp();
        public static string Utilizador = "";

        /// <summary>
        /// Opens a session on a company: 0 when it opens, -1 when a session is already open,
        /// -2 when the company does not exist.
        /// </summary>
        public static int AbreSessao(string sEmpresa, string sUtilizador, string sPassword)
        {
            string sErro;
            if (Motor.EmpresaAberta != "") return -1;
            Utilizador = sUtilizador;
            return Motor.AbreEmpresa(sEmpresa, out sErro) ? 0 : -2;
        }
    }
}
