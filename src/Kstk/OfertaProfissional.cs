/*
 * Reads the professional course offer from InovarPlus: course, discipline and module rows with
 * their curricular year, order and hour load for the given year and the two years before it. It
 * returns null when the database cannot be reached; otherwise the query result is returned
 * unchanged.
 */
using System.Data;
using System.Data.SqlClient;

namespace galnevex.Integrations.Kstk
{
    public class OfertaProfissional
    {
        public DataTable GetDatatable(int ano)
        {
            if (!InovarMais.Core.SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.InovarPlus)) return null;

            return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.InovarPlus, GetSQL(ano), InovarMais.Core.SQL.EmptyParam);
        }

        string GetSQL(int ano)
        {
            // Table names are unqualified, so they resolve in the connection's database. Only
            // modules with a positive hour load are kept. AnoLectivo >= ano-2 also admits any
            // later years. DURACAO is always 3, and the curricular year is FK_Ano minus 4, so
            // FK_Ano 15 gives 11.
            return $@"
select distinct
'PROF_' + cast(C.PK_Curso as varchar) '{Constants.COD_CURSO}', 
C.Cod_ME '{Constants.COD_CURSO_ME}', 
C.Nome '{Constants.NOME_CURSO}', 
3 '{Constants.DURACAO}', 
'PROF_' + cast(D.PK_Disciplina as varchar) '{Constants.COD_DISCIPLINA}', 
D.NomeExtenso '{Constants.NOME_DISCIPLINA}',
M.PK_ModuloCurricular '{Constants.COD_MODULO}',
M.Codigo '{Constants.COD_MODULO_ANQ}',
M.Designacao '{Constants.NOME_MODULO}',
T.AnoLectivo '{Constants.ANO_LETIVO}',
T.FK_Ano - 4 '{Constants.ANO_CURRICULAR}',
DM.Ordem '{Constants.ORDEM}',
DM.CargaHoraria '{Constants.CARGA_HORARIA}'
FROM            M_OfertaCurricular AS O INNER JOIN
                         C_Curso AS C INNER JOIN
                         C_MatrizCurricular ON C.PK_Curso = C_MatrizCurricular.FK_Curso INNER JOIN
                         C_Disciplina AS D ON C_MatrizCurricular.FK_Disciplina = D.PK_Disciplina INNER JOIN
                         C_DistribuicaoCurricular AS DC ON C_MatrizCurricular.PK_MatrizCurricular = DC.FK_MatrizCurricular ON O.FK_DistribuicaoCurricular = DC.PK_DistribuicaoCurricular INNER JOIN
                         M_DistribuicaoModulo AS DM INNER JOIN
                         C_ModuloCurricular AS M ON DM.FK_ModuloCurricular = M.PK_ModuloCurricular ON O.PK_OfertaCurricular = DM.FK_OfertaCurricular INNER JOIN
                         M_Turma AS T ON O.FK_Turma = T.PK_Turma
WHERE        (DM.CargaHoraria > 0) AND (T.AnoLectivo >= {ano} - 2)";
        }
    }
}
