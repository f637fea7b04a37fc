// STAND-IN, not vendor code: the small in-memory core shared by the stand-ins of the ERP APIs in
// stubs/ (Primavera V9 and V10, Sage 100c, Sage 50c, Eticadata 19) and of the Sendys web service.
// The real ERPs are host programs that cannot be had here. Written from the adapters' calls only:
// it keeps the companies that can be opened, the document type definitions, the documents it
// accepts (numbered per type and series) and the print requests, so tests can read them back.
// The companies and types an administrator would define in the ERP come from ErpStubCore.ini.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ErpStubCore
{
    /// <summary>
    /// Definition of a document type: the module it belongs to (V sales, C purchases, S stock,
    /// I internal, T transfer), whether it is an order, the kind of entity and the origin value.
    /// </summary>
    public class cTipoDoc
    {
        public string Codigo = "";
        public string Modulo = "";
        public bool Encomenda = false;
        public string TipoEntidade = "";
        public int Origem = 0;
    }

    public class cLinha
    {
        public string Artigo = "";
        public string Descricao = "";
        public double Quantidade = 0;
        public double Pendente = 0;
        public string Unidade = "";
        public string Armazem = "";
        public string Localizacao = "";
        public string ArmazemOrigem = "";
        public string LocalizacaoOrigem = "";
        public string Lote = "";
        public string NumSerie = "";
        public string Validade = "";
        public double Preco = 0;
        public string DocOrigem = "";
        public string LinhaOrigem = "";
        public Dictionary<string, object> CamposUtil = new Dictionary<string, object>();
    }

    public class cDocumento
    {
        public string Modulo = "";
        public string Tipo = "";
        public string Serie = "";
        public int Numero = 0;
        public string TipoEntidade = "";
        public string Entidade = "";
        public string DocExterno = "";
        public string Armazem = "";
        public string Data = "";
        public string Estado = "";
        public Dictionary<string, string> Cabecalho = new Dictionary<string, string>();
        public Dictionary<string, object> CamposUtil = new Dictionary<string, object>();
        public List<cLinha> Linhas = new List<cLinha>();
    }

    public class cImpressao
    {
        public string Tipo = "";
        public string Serie = "";
        public int Numero = 0;
        public string Filial = "";
        public short Copias = 0;
        public string Report = "";
    }

    public class cMotorErp
    {
        public readonly List<string> Empresas = new List<string>();
        public readonly Dictionary<string, cTipoDoc> TiposDoc = new Dictionary<string, cTipoDoc>();
        public readonly List<cDocumento> Documentos = new List<cDocumento>();
        public readonly List<cImpressao> Impressoes = new List<cImpressao>();
        public string EmpresaAberta = "";

        /// <summary>
        /// Reads the companies and document types from ErpStubCore.ini beside the program (KEY=VALUE
        /// lines): EMPRESAS=code,code,... and a line a type, TIPODOC_code=module,order (1/0),entity
        /// type,origin. A missing file leaves the stand-in empty.
        /// </summary>
        public cMotorErp()
        {
            string sFicheiro = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErpStubCore.ini");
            if (!File.Exists(sFicheiro)) return;

            foreach (string sLinha in File.ReadAllLines(sFicheiro))
            {
                int iIgual = sLinha.IndexOf('=');
                if (iIgual <= 0) continue;
                string sChave = sLinha.Substring(0, iIgual).Trim();
                string[] aValores = (sLinha.Substring(iIgual + 1) + ",,,").Split(',').Select(s => s.Trim()).ToArray();

                if (sChave == "EMPRESAS")
                    Empresas.AddRange(aValores.Where(s => s != ""));
                else if (sChave.StartsWith("TIPODOC_"))
                {
                    int iOrigem;
                    int.TryParse(aValores[3], out iOrigem);
                    string sCodigo = sChave.Substring(8);
                    TiposDoc[sCodigo] = new cTipoDoc { Codigo = sCodigo, Modulo = aValores[0], Encomenda = aValores[1] == "1", TipoEntidade = aValores[2], Origem = iOrigem };
                }
            }
        }

        public bool AbreEmpresa(string sEmpresa, out string sErro)
        {
            sErro = Empresas.Contains(sEmpresa) ? "" : "Empresa '" + sEmpresa + "' não existe";
            if (sErro == "") EmpresaAberta = sEmpresa;
            return sErro == "";
        }

        public void FechaEmpresa()
        {
            EmpresaAberta = "";
        }

        /// <summary>
        /// The definition of a document type, or null when the type does not exist.
        /// </summary>
        public cTipoDoc TipoDoc(string sCodigo)
        {
            cTipoDoc oTipo;
            return TiposDoc.TryGetValue(sCodigo ?? "", out oTipo) ? oTipo : null;
        }

        /// <summary>
        /// Accepts a document and gives it the next number of its type and series.
        /// </summary>
        public bool Grava(cDocumento oDoc, out string sErro)
        {
            sErro = "";
            if (TipoDoc(oDoc.Tipo) == null) sErro = "Tipo de documento '" + oDoc.Tipo + "' não existe";
            else if (oDoc.Linhas.Count == 0) sErro = "Documento sem linhas";
            if (sErro != "") return false;

            oDoc.Numero = Documentos.Where(d => d.Tipo == oDoc.Tipo && d.Serie == oDoc.Serie).Select(d => d.Numero).DefaultIfEmpty(0).Max() + 1;
            Documentos.Add(oDoc);
            return true;
        }

        public cDocumento Documento(string sTipo, string sSerie, int iNumero)
        {
            return Documentos.FirstOrDefault(d => d.Tipo == sTipo && d.Serie == sSerie && d.Numero == iNumero);
        }

        /// <summary>
        /// Keeps a print request; printing needs an open company.
        /// </summary>
        public bool Imprime(cImpressao oImpressao, out string sErro)
        {
            sErro = EmpresaAberta == "" ? "Nenhuma empresa aberta" : "";
            if (sErro == "") Impressoes.Add(oImpressao);
            return sErro == "";
        }
    }
}
