/*
 * Lists which teacher teaches which discipline in which class for one year of the professional
 * offer, with class and discipline codes prefixed PROF_. It returns null when InovarPlus cannot be
 * reached, and otherwise returns the raw query result.
 */
using System.Data;

namespace galnevex.Integrations.Kstk
{
    public class ProfessorDisciplinaProfissional
    {
        public DataTable GetDatatable(int anoLetivo)
        {
            if (!InovarMais.Core.SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.InovarPlus)) return null;

            return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.InovarPlus, GetSQL(anoLetivo), InovarMais.Core.SQL.EmptyParam);
        }

        string GetSQL(int anoLetivo)
        {
            // Teachers are reached through M_ProfessorTurno on each shift offer. DISTINCT removes
            // repeats when one teacher holds several shifts of the same class and discipline.
            return $@"
select distinct FK_Professor 'ERPPK_PROF', 'PROF_' + cast(PK_Turma as varchar)'COD_TURMA', 'PROF_' + cast(FK_Disciplina as varchar) 'COD_DISCIPLINA',
d.NomeExtenso 'NOME_DISCIPLINA' 
from m_turma
join m_ofertacurricular on pk_turma =FK_Turma
join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular
join M_ProfessorTurno on PK_OfertaTurno = FK_OfertaTurno
join C_DistribuicaoCurricular on FK_DistribuicaoCurricular = PK_DistribuicaoCurricular
join C_MatrizCurricular on FK_MatrizCurricular =  PK_MatrizCurricular
join C_Disciplina d on fk_Disciplina = pk_disciplina 
where AnoLectivo = {anoLetivo}";
        }
    }
}
