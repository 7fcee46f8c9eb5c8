/*
 * Lists which teacher teaches which discipline in which class for one year of the regular offer in
 * I9, with REG_ codes. No connection check is made first.
 */
using System.Data;

namespace galnevex.Integrations.Kstk
{
    public class ProfessorDisciplinaRegular
    {
        public DataTable GetDatatable(int anoLetivo)
        {
            return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.I9, GetSQL(anoLetivo), InovarMais.Core.SQL.EmptyParam);
        }

        string GetSQL(int anoLetivo)
        {
            // Teachers come from M_OfertaProfessor. The discipline is reached straight from the
            // curricular matrix, without the distribution table used by the professional query.
            return $@"
select distinct FK_Professor 'ERPPK_PROF', 'REG_' + cast(PK_Turma as varchar)'COD_TURMA', 'REG_' + cast(FK_Disciplina as varchar) 'COD_DISCIPLINA',
d.NomeExtenso 'NOME_DISCIPLINA'
from m_turma
join m_ofertacurricular on pk_turma =FK_Turma
join M_OfertaTurno on PK_OfertaCurricular = FK_OfertaCurricular
join M_OfertaProfessor on PK_OfertaTurno = FK_OfertaTurno
join C_MatrizCurricular on FK_MatrizCurricular =  PK_MatrizCurricular
join C_Disciplina d on fk_Disciplina = pk_disciplina
where AnoLectivo = {anoLetivo}";
        }
    }
}
