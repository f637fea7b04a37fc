// STAND-IN for the Primavera V9 API, and, built with V10 defined (stubs/PrimaveraV10Api), for the
// Primavera V10 API: a separate assembly with its own state. Not vendor code; written from the
// adapters' calls only. It opens a company of an instance on a platform (1 Professional,
// 2 Empresarial) and keeps documents and print requests in the in-memory core (stubs/ErpStubCore).
using ErpStubCore;

#if V10
namespace PrimaveraV10Api
#else
namespace PrimaveraV9Api
#endif
{
    public static class cMotorPrimavera
    {
        public static readonly cMotorErp Motor = new cMotorErp();
        public static string Instancia = "";
        public static string Utilizador = "";
        public static int Plataforma = 0;

        public static bool AbreEmpresa(string sInstancia, string sEmpresa, string sUtilizador, string sPassword, int iPlataforma, out string sErro)
        {
            Instancia = sInstancia;
            Utilizador = sUtilizador;
            Plataforma = iPlataforma;
            return Motor.AbreEmpresa(sEmpresa, out sErro);
        }
    }
}
