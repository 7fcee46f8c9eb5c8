/*
 * Fetches absence rows for one school year from the regular database and fills each row's type
 * name from the TipoFaltas enum. It then removes the teacher column so the table matches the
 * professional absence layout it is merged with.
 */
using InovarDal;
using InovarMais.Core;
using InovarMais.Core.Shared;
using System;
using System.Data;

namespace galnevex.Integrations.Kstk
{
    public class FaltasRegular
    {
        public DataTable GetDatatable( int anoLetivo)
        {
            var dt = SQL.Q( BdItem.Regular, GetSQL(anoLetivo), SQL.EmptyParam );
            // On an empty result the column changes and the removal are skipped, so the empty
            // teacher column stays in the table.
            if ( dt.Rows.Count == 0  )
                return dt;
            dt.Columns["NOME_TIPO_FALTA"].ReadOnly = false;
            dt.Columns["NOME_TIPO_FALTA"].MaxLength = 100;
            foreach ( DataRow row in dt.Rows)
            {
                int codTipo = 0;

                // A code that does not parse is looked up as 0.
                Int32.TryParse( row["COD_TIPO_FALTA"].ToString(), out codTipo );

                string strTipoFalta = Utils.GetEnumDescription((TipoFaltas) codTipo);
                row["NOME_TIPO_FALTA"] = strTipoFalta;
            }

            Utils.RemoveColumn("ERPPK_PROF_FALTA", dt);

            return dt;
        }

        public string GetSQL(int anoLetivo)
        {
            string strBDRegular = SQL.GetBdName( BdItem.Regular ) + ".dbo.";

            // HORA_FALTA is taken straight from HoraInicio here, whereas the professional query
            // returns a slot number that is converted afterwards. The empty teacher column exists
            // only so that it can be removed.
            return $@"
select 'REG_' + cast(PK_MatriculaFalta as varchar) 'ERPPK_FALTA', 
    FK_Aluno 'ERPPK_ALUNO', 
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA', 
    'REG_' + cast(cm.FK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA', 
    convert(datetime, mf.DataFalta, 102) 'DATA_FALTA', 
    mf.HoraInicio 'HORA_FALTA', 
    mf.FK_TipoFalta 'COD_TIPO_FALTA', 
    ''  'NOME_TIPO_FALTA', 
    ''  'ERPPK_PROF_FALTA' 
from {strBDRegular}M_MatriculaFalta MF 
    join {strBDRegular}M_LinhaMatricula on PK_LinhaMatricula = FK_LinhaMatricula 
    join {strBDRegular}M_Matricula M on PK_Matricula = FK_Matricula 
    join {strBDRegular}M_Turma T on T.PK_Turma = M.FK_Turma 
    join {strBDRegular}M_OfertaTurno on FK_OfertaTurno= PK_OfertaTurno 
    join {strBDRegular}M_OfertaCurricular oc on oc.PK_OfertaCurricular = FK_OfertaCurricular 
    join {strBDRegular}C_MatrizCurricular cm on cm.PK_MatrizCurricular = FK_MatrizCurricular 
    join {strBDRegular}C_Disciplina D on PK_Disciplina = FK_Disciplina 
where AnoLectivo = {anoLetivo} ";
        }
    }
}
