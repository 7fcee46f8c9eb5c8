/*
 * Builds the interim-grade CSV for a school year from three queries on
 * M_LinhaMatriculaNotasIntercalares, one per period 1 to 3. The tables are handed with the name
 * NOTA_NEGATIVA to Utils.RemoveColumn and written by CsvBuilder under a single header. The
 * constructor sets the database prefixes that every table name in GetSQLPeriodos uses.
 */
using InovarMais.Core;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace galnevex.Integrations.Kstk
{
    public class ClassificacoesRegularIntercalares
    {
        /// <summary>
        /// Aluno database name plus ".dbo.", in front of each table name in the query.
        /// </summary>
        private string dbAluno { get; set; }
        private string dbIdent { get; set; }

        public ClassificacoesRegularIntercalares()
        {
            dbAluno = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Aluno) + ".dbo.";
            dbIdent = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Identificacao) + ".dbo.";
        }

        /// <summary>
        /// Table order fixes the row order: period 1, then 2, then 3. When withHeaders is set, the
        /// header comes from the first period that returned rows.
        /// </summary>
        public string GetCSV(int anoLetivo, CsvBuilder builder, bool withHeaders)
        {
            var dts = new List<DataTable>();

            for (int i = 1; i < 4; i++)
            {
                dts.Add(SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLPeriodos(i, anoLetivo)));
            }

            Utils.RemoveColumn("NOTA_NEGATIVA", dts);

            return builder.GetString(withHeaders, dts.ToArray());
        }

        private string GetSQLPeriodos(int periodo, int anoLetivo)
        {
            var npPeriodo = periodo + "P";
            var pPeriodo = "P" + periodo;

            // Mirrors the regular period query but reads intercalar notes. For periodo 2 it gives
            // the key prefix 2P_, COD_PERIODO "P2I1", NOME_PERIODO "2º Periodo Intercalar 1" and
            // type code CII1, reading Nota2P and Nota2PPositiva.
            var sql = @" select  distinct
    '" + npPeriodo + @"_' + cast(lN.PK_LinhaMatriculaNotasIntercalares as varchar) 'ERPPK_AVALIACAO',
    m.FK_Aluno 'ERPPK_ALUNO',
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    '" + pPeriodo + @"I1' 'COD_PERIODO',
    '" + periodo + @"º Periodo Intercalar 1' 'NOME_PERIODO',
    'CII1' 'COD_TIPO_AVALIACAO',
    'Classificação Interna Intercalar 1' 'NOME_TIPO_AVALIACAO',
    'CII1' 'COD_AVALIACAO',
    'Classificação Interna Intercalar 1' 'NOME_AVALIACAO',
    convert(datetime," + pPeriodo + @"DataFim, 102) 'DATA_AVALIACAO',
    'REG_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    ln.Nota" + npPeriodo + @" 'RESULTADO_AVALIACAO', ";

            // Only period 3 fills the result columns from lm.TransitaAno; the other periods emit
            // empty strings to keep the columns aligned.
            if (periodo == 3)
            {
                sql += @" cast(lm.TransitaAno as varchar(max)) 'COD_RESULTADO_AVALIACAO',  CASE lm.TransitaAno WHEN 1 THEN 'Passou' WHEN 0 THEN 'Reprovou' END 'NOME_RESULTADO_AVALIACAO', ";
            }
            else
            {
                sql += @"   ''  'COD_RESULTADO_AVALIACAO',    ''  'NOME_RESULTADO_AVALIACAO', ";
            }

            // The teacher is the lowest FK_Professor per turno, or NULL when the turno has none.
            // Notes that are NULL, empty or end in ')' are dropped.
            sql +=
            @"   OP.FK_Professor 'ERPPK_PROF_AVALIACAO',
    'N' 'AVALIACAO_OFICIAL',
    ''  'OBS_AVALIACAO',
    cast(ln.Nota" + npPeriodo + @"Positiva as varchar) 'NOTA_POSITIVA',
    case ln.Nota" + npPeriodo + @"Positiva when 1 then '0'  when null then null when 0 then '1' end 'NOTA_NEGATIVA'
  from " + this.dbAluno + @"M_Matricula M
    inner join " + dbAluno + @"M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    inner join " + dbAluno + @"M_Turma T on M.FK_Turma = T.PK_Turma
    inner join " + dbAluno + @"M_LinhaMatriculaNotasIntercalares LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula
    inner join " + dbAluno + @"M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    inner join " + dbAluno + @"M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    inner join " + dbAluno + @"C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    inner join " + dbAluno + @"C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from " + dbAluno + @"M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
    inner join " + dbIdent + @"D_AnoLectivo AL on t.AnoLectivo = AL.Ano
  where t.AnoLectivo = " + anoLetivo + " and ln.Nota" + npPeriodo + @" is not null and ln.Nota" + npPeriodo + @" not like '%)' and ln.Nota" + npPeriodo + @" <> ''";

            return sql;
        }
    }
}
