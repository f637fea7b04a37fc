// STAND-IN for the Sage 50c API: not vendor code, written from the adapter's calls only. It opens
// a company on a platform (1 Sage 50c, 2 Sage 50c Loja), keeps documents in the in-memory core
// (stubs/ErpStubCore) and the states given to source documents.
using System.Collections.Generic;
using ErpStubCore;

namespace Sage50cApi
{
    public static class cMotorSage50c
    {
        public static readonly cMotorErp Motor = new cMotorErp();
        public static readonly Dictionary<string, string> Estados = new Dictionary<string, string>();
        public static int Plataforma = 0;

        public static bool Abre(string sEmpresa, int iPlataforma, out string sErro)
        {
            Plataforma = iPlataforma;
            return Motor.AbreEmpresa(sEmpresa, out sErro);
        }

        public static void DefineEstado(string sDocumento, string sEstado)
        {
            Estados[sDocumento] = sEstado;
        }
    }
}
