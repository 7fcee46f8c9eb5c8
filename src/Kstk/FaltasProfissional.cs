/*
 * Fetches absence rows for one school year from the professional database and finishes them in
 * memory. The query leaves the type name empty and returns the lesson slot as a number.
 * GetDatatable fills the name from the TipoFaltas enum, converts the slot to a clock time with
 * CalculaTempo, and drops the teacher column so the table matches the regular absence layout.
 */
using System;
using System.Data;
using InovarDal;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.Kstk
{
    public class FaltasProfissional
    {
        public DataTable GetDatatable(int ano)
        {
            // Returns null, not an empty table, when the professional database is unreachable.
            if( !SQL.CanConnectTo( BdItem.Professional ) )
                return null;
            var dt = SQL.Q( BdItem.Professional, GetSQL( ano ), SQL.EmptyParam );

            // An empty table is returned as is, so it still carries the teacher column that is
            // otherwise removed.
            if (dt.Rows.Count == 0  )
                return dt ;
            // The name column comes from an empty literal, so it is made writable and given room
            // for 100 characters before descriptions are written into it.
            dt.Columns["NOME_TIPO_FALTA"].ReadOnly = false;
            dt.Columns["NOME_TIPO_FALTA"].MaxLength = 100;

            dt.Columns["HORA_FALTA"].ReadOnly = false;
                        
            foreach ( DataRow row in dt.Rows)
            {
                int codTipo = 0;

                Int32.TryParse( row["COD_TIPO_FALTA"].ToString(), out codTipo );

                string strTipoFalta = Utils.GetEnumDescription((TipoFaltas)codTipo);
                row["NOME_TIPO_FALTA"] = strTipoFalta;

                int Tempo = 0;

                Int32.TryParse(row["HORA_FALTA"].ToString(), out Tempo);

                row["HORA_FALTA"] = CalculaTempo(Tempo);

            }


            Utils.RemoveColumn("ERPPK_PROF_FALTA", dt); 

            return dt;
        }
        
        string GetSQL(int ano)
        {
            string strBDProfissional = SQL.GetBdName( BdItem.Professional ) + ".dbo.";

            // M_TempoTipoFalta gives one row per lesson slot, so one absence can yield several
            // rows with the same key. Distinct removes only fully identical rows, and the grouped
            // teacher subquery keeps one teacher per shift so it cannot multiply rows.
            return $@"
select distinct    
    'PROF_' + cast(PK_LinhaMatriculaFalta as varchar) 'ERPPK_FALTA', 
    FK_Aluno 'ERPPK_ALUNO',
    T.AnoLectivo 'ANO_LECTIVO_MATRICULA', 
    'PROF_' + cast(PK_Disciplina as varchar) 'COD_DISCIPLINA', 
    D.NomeExtenso 'NOME_DISCIPLINA', 
    convert(datetime, DataFalta, 102)'DATA_FALTA', 
    cast(Tempo as varchar) 'HORA_FALTA', 
    Fk_TipoFalta 'COD_TIPO_FALTA', 
    '' 'NOME_TIPO_FALTA', 
    PT.FK_Professor 'ERPPK_PROF_FALTA' 
from {strBDProfissional}M_LinhaMatriculaFalta 
    join {strBDProfissional}M_LinhaMatricula LM on PK_LinhaMatricula = FK_LinhaMatricula 
    join {strBDProfissional}M_Matricula on PK_Matricula = FK_Matricula 
    join {strBDProfissional}M_TempoTipoFalta TP on FK_LinhaMatriculaFalta = PK_LinhaMatriculaFalta 
    join {strBDProfissional}M_OfertaTurno on PK_OfertaTurno = LM.FK_OfertaTurno 
    join {strBDProfissional}M_OfertaCurricular OC on PK_OfertaCurricular = FK_OfertaCurricular 
    join {strBDProfissional}C_DistribuicaoCurricular on PK_DistribuicaoCurricular = FK_DistribuicaoCurricular 
    join {strBDProfissional}C_MatrizCurricular on PK_MatrizCurricular = FK_MatrizCurricular 
    join {strBDProfissional}M_Turma T on OC.FK_Turma = PK_Turma 
    join {strBDProfissional}C_Disciplina D on PK_Disciplina = FK_Disciplina  
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from {strBDProfissional}M_ProfessorTurno group by FK_OfertaTurno) PT on PK_OfertaTurno = PT.FK_OfertaTurno
where AnoLectivo = {ano} ";
        }


        /// <summary>
        /// Counts 45-minute slots from the start time: slot 3 gives 8:15 plus 135 minutes, which is
        /// 10:30, while zero, a negative number or an unparsed value gives 8:15. The text format
        /// follows the current culture.
        /// </summary>
        private static String CalculaTempo(int numTempo)
        {
            
            DateTime dt = new DateTime(1,1,1,8,15,0); // Inicio da primeira aula 8:15

            for (int i = 1; i <= numTempo; i++)
            {
                dt = dt.AddMinutes(45);
            }

            return dt.ToShortTimeString();
        }
    }
}
