/*
 * Runs a query against the professional-education database that returns one row per module grade
 * for a given school year, with student, course, discipline, module, teacher, grade and grade-date
 * columns. GetDatatable first checks that the database is reachable, then runs the SQL text that
 * GetSQL builds. Before the table is returned, the equivalence column is removed from it.
 */
using System.Data;

using InovarMais.Core;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.Kstk
{
    public class ClassificacoesProfissionalPorModulo
    {
        /// <summary>
        /// Holds the professional database name followed by ".dbo.", set once in the constructor.
        /// </summary>
        private string dbProf { get; set; }


        public ClassificacoesProfissionalPorModulo()
        {
            dbProf = SQL.GetBdName(BdItem.Profissional) + ".dbo.";
        }


        public DataTable GetDatatable(int anoLetivo)
        {
            // When the database can't be reached, the method returns null rather than an empty
            // table, so callers must check for null.
            if (!SQL.CanConnectTo(BdItem.Profissional))
                return null;

            var dt = SQL.Q(BdItem.Profissional, GetSQL(anoLetivo), SQL.EmptyParam);
            // The equivalence column is selected and grouped on, but it is removed from the table
            // before the caller sees it.
            Utils.RemoveColumn("POR_EQUIVALENCIA", dt);
            return dt;
        }


        private string GetSQL(int anoLetivo)
        {   
            // The left join keeps grades that have no teacher shift covering their date, and their
            // teacher column is then null. A grade whose date falls within two shifts yields one
            // row per teacher. The group by merges rows that the joins duplicate exactly, and the
            // having clause drops grades equal to zero or null.
            return $@"
select 
    'NFM_' + cast(PK_LinhaMatriculaModulo as varchar) 'ERPPK_AVALIACAO_MODULO',  
    PK_IdentAluno 'ERPPK_ALUNO',  
    AnoLectivo 'ANO_LECTIVO_AVALIACAO',  
    'PROF_' + cast(FK_Curso as varchar) 'COD_CURSO', 
	'PROF_' + cast(PK_Disciplina as varchar) 'COD_DISCIPLINA',  
    C_Disciplina.NomeExtenso 'NOME_DISCIPLINA',  
	C_ModuloCurricular.Codigo 'CODIGO_MODULO', 
	M_DistribuicaoModulo.Ordem 'ORDEM_MODULO', 
	C_ModuloCurricular.Designacao 'NOME_MODULO', 
    PT.FK_Professor 'ERPPK_PROF_AVALIACAO',
    M_LinhaMatriculaModulo.Nota 'RESULTADO_AVALIACAO',  
    convert(datetime, M_LinhaMatriculaModulo.DataNota, 102) 'DATA_AVALIACAO',
	M_LinhaMatriculaModulo.NotaPorEquivalencia 'POR_EQUIVALENCIA'
from M_LinhaMatriculaModulo 
	join M_LinhaMatricula on FK_LinhaMatricula = PK_LinhaMatricula 
	join M_Matricula on FK_Matricula = PK_Matricula 
	join M_OfertaTurno on FK_OfertaTurno = PK_OfertaTurno 
	join M_OfertaCurricular on M_OfertaTurno.FK_OfertaCurricular = PK_OfertaCurricular 
	join M_Turma on PK_Turma = FK_Turma
	join M_DistribuicaoModulo on 
		FK_DistribuicaoModulo = PK_DistribuicaoModulo
		and PK_OfertaCurricular = M_DistribuicaoModulo.FK_OfertaCurricular 
	join C_DistribuicaoCurricular on FK_DistribuicaoCurricular = PK_DistribuicaoCurricular 
	join C_MatrizCurricular on PK_MatrizCurricular = FK_MatrizCurricular 
	join C_Disciplina on FK_Disciplina = PK_Disciplina 	
	join C_ModuloCurricular on FK_ModuloCurricular = PK_ModuloCurricular 
	join {SQL.GetBdName(BdItem.DadosUnicos)}.dbo.I_IdentAluno on PK_IdentAluno = FK_Aluno 
	left join M_ProfessorTurno PT on PT.FK_OfertaTurno = PK_OfertaTurno
        and DataNota >= PT.Inicio and DataNota <= PT.Fim
where AnoLectivo = {anoLetivo}
group by
	PK_LinhaMatriculaModulo,  
    PK_IdentAluno,  
    AnoLectivo,  
    FK_Curso,
	PK_Disciplina,  
    C_Disciplina.NomeExtenso,  
	C_ModuloCurricular.Codigo, 
	M_DistribuicaoModulo.Ordem, 
	C_ModuloCurricular.Designacao, 
    PT.FK_Professor,
	M_LinhaMatriculaModulo.Nota,  
    M_LinhaMatriculaModulo.DataNota,
	M_LinhaMatriculaModulo.NotaPorEquivalencia
having M_LinhaMatriculaModulo.Nota <> 0";
        }
    }
}
