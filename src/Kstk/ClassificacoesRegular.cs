/*
 * Builds one CSV of a school year's classifications from seven queries on the Aluno database. The
 * queries cover D_RegistoExames exam records, secondary exam phases, CIF and CF secondary grades,
 * and the three period grades. Every query selects the same column aliases in the same order. This
 * matters because CsvBuilder writes the tables back to back under the header of the first
 * non-empty one. The period, CF and D_RegistoExames queries qualify tables with the prefixes set
 * by the constructor, while the CIF and secondary exam queries use bare table names. Pass
 * thresholds differ by source: a grade above 2 for D_RegistoExames and above 9 for secondary
 * grades.
 */
using InovarMais.Core;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace galnevex.Integrations.Kstk
{
    public class ClassificacoesRegular
    {
        /// <summary>
        /// Database name of BdItem.Aluno followed by ".dbo.", put in front of table names so they
        /// resolve as database.dbo.table. For example, a database named X gives
        /// "X.dbo.M_Matricula".
        /// </summary>
        private string dbAluno { get; set; }
        /// <summary>
        /// Same prefix for the BdItem.Identificacao database; only the period query uses it, to
        /// join D_AnoLectivo.
        /// </summary>
        private string dbIdent { get; set; }

        public ClassificacoesRegular()
        {
            dbAluno = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Aluno) + ".dbo.";
            dbIdent = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Identificacao) + ".dbo.";
        }

        /// <summary>
        /// Runs every query for anoLetivo and joins the results into one CSV string. List order
        /// fixes the row order of the output: exams, secondary exams, CIF, CF, then periods 1 to 3.
        /// With withHeaders set, only the first table that has rows gives a header line, so a year
        /// without exam rows takes its header from the next non-empty table.
        /// </summary>
        public string GetCSV(int anoLetivo, CsvBuilder builder, bool withHeaders)
        {
            var dts = new List<DataTable>();

            var dtExames = SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLExames(anoLetivo));
            dts.Add(dtExames);

            var dtExamesSecundario = SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLExamesSecundario(anoLetivo));
            dts.Add(dtExamesSecundario);

            var dtClassificacaoInternaFinal = SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLAvalicaoInternaFinal(anoLetivo));
            dts.Add(dtClassificacaoInternaFinal);

            var dtClassificacaoFinal = SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLAvalicaoFinal(anoLetivo));
            dts.Add(dtClassificacaoFinal);

            // One query per period, i = 1, 2, 3; GetSQLPeriodos derives the note, positive-flag
            // and end-date column names from i.
            for (int i = 1; i < 4; i++)
            {
                dts.Add(SQL.Q(InovarMais.Core.Shared.BdItem.Aluno, GetSQLPeriodos(i, anoLetivo)));
            }

            // NOTA_NEGATIVA is selected by every query, and that column name is handed to
            // Utils.RemoveColumn together with all seven tables before the CSV is built.
            Utils.RemoveColumn("NOTA_NEGATIVA", dts);

            // CsvBuilder clears its buffer before and after writing, so text left from earlier
            // AppendTable calls is not part of this result.
            return builder.GetString(withHeaders, dts.ToArray());
        }

        /// <summary>
        /// Builds the internal classification (CI) query for one period from M_LinhaMatriculaNotas.
        /// The period number is spliced into column names, codes and the key prefix as text, not
        /// passed as a parameter.
        /// </summary>
        private string GetSQLPeriodos(int periodo, int anoLetivo)
        {
            // Two spellings of the period. For periodo 2, npPeriodo is "2P", used in Nota2P,
            // Nota2PPositiva and the key prefix "2P_". pPeriodo is "P2", used in COD_PERIODO and
            // the P2DataFim date column.
            var npPeriodo = periodo + "P";
            var pPeriodo = "P" + periodo;

            // distinct drops duplicate rows produced by the joins. The key prefix keeps one note
            // row apart across the three period tables, giving keys such as 1P_15, 2P_15 and
            // 3P_15. The end date is converted with style 102, and NOME_PERIODO reads like "2º
            // Periodo".
            var sql = @" select distinct
    '" + npPeriodo + @"_' + cast(lN.PK_LinhaMatriculaNota as varchar) 'ERPPK_AVALIACAO',
    m.FK_Aluno 'ERPPK_ALUNO',
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    '" + pPeriodo + @"' 'COD_PERIODO',
    '" + periodo + @"º Periodo' 'NOME_PERIODO',
    'CI' 'COD_TIPO_AVALIACAO',
    'Classificação Interna' 'NOME_TIPO_AVALIACAO',
    'CI' 'COD_AVALIACAO',
    'Classificação Interna' 'NOME_AVALIACAO',
    convert(datetime," + pPeriodo + @"DataFim, 102) 'DATA_AVALIACAO',
    'REG_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    ln.Nota" + npPeriodo + @" 'RESULTADO_AVALIACAO', ";

            // Only the third period carries the year outcome. It gives lm.TransitaAno as text,
            // with 'Passou' for 1, 'Reprovou' for 0, and NULL for any other value, since the CASE
            // has no ELSE.
            if (periodo == 3)
            {
                sql += @" cast(lm.TransitaAno as varchar(max)) 'COD_RESULTADO_AVALIACAO',  CASE lm.TransitaAno WHEN 1 THEN 'Passou' WHEN 0 THEN 'Reprovou' END 'NOME_RESULTADO_AVALIACAO', ";
            }
            else
            {
                // Periods 1 and 2 emit empty strings so the column list stays aligned with the
                // other queries.
                sql += @"   ''  'COD_RESULTADO_AVALIACAO',    ''  'NOME_RESULTADO_AVALIACAO', ";
            }

            // The teacher subquery reduces M_OfertaProfessor to one row per FK_OfertaTurno,
            // keeping the lowest FK_Professor, so several teachers do not multiply rows. The left
            // join leaves ERPPK_PROF_AVALIACAO NULL when a turno has none. The inner join on
            // D_AnoLectivo keeps only years listed there. Notes that are NULL, empty or end in ')'
            // are filtered out.
            sql +=
            @"   OP.FK_Professor 'ERPPK_PROF_AVALIACAO',
    'N' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
    cast(ln.Nota" + npPeriodo + @"Positiva as varchar) 'NOTA_POSITIVA',
    case ln.Nota" + npPeriodo + @"Positiva when 1 then '0'  when null then null when 0 then '1' end 'NOTA_NEGATIVA'
  from " + this.dbAluno + @"M_Matricula M
    inner join " + dbAluno + @"M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    inner join " + dbAluno + @"M_Turma T on M.FK_Turma = T.PK_Turma
    inner join " + dbAluno + @"M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula
    inner join " + dbAluno + @"M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    inner join " + dbAluno + @"M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    inner join " + dbAluno + @"C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    inner join " + dbAluno + @"C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from " + dbAluno + @"M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
    inner join " + dbIdent + @"D_AnoLectivo AL on t.AnoLectivo = AL.Ano
  where t.AnoLectivo = " + anoLetivo + " and ln.Nota" + npPeriodo + @" is not null and ln.Nota" + npPeriodo + @" not like '%)' and ln.Nota" + npPeriodo + @" <> ''";

            return sql;
        }

        /// <summary>
        /// Builds CIF rows from Nota_CIF in M_LinhaMatriculaNotasSecundario, linked to the note row
        /// through FK_LinhaMatriculaNotas.
        /// </summary>
        private string GetSQLAvalicaoInternaFinal(int anoLetivo)
        {
            // The subquery drops CIF values that are NULL, '0' or empty, so those students get no
            // CIF row. NOTA_POSITIVA is '1' when Nota_CIF as int exceeds 9: 10 gives '1', 9 gives
            // '0'. The period and date fields are empty strings, and anoLetivo enters as {0}.
            return string.Format(@"
select 
    'CIF_' + cast(lN.PK_LinhaMatriculaNota as varchar) 'ERPPK_AVALIACAO',
    m.FK_Aluno 'ERPPK_ALUNO',
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    '' 'COD_PERIODO',
    '' 'NOME_PERIODO',
    'CIF' 'COD_TIPO_AVALIACAO',
    'Classificação Interna Final' 'NOME_TIPO_AVALIACAO',
    'CIF' 'COD_AVALIACAO',
    'Classificação Interna Final' 'NOME_AVALIACAO',
    '' 'DATA_AVALIACAO',
    'REG_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    LMNS.Nota_CIF 'RESULTADO_AVALIACAO',
    '' 'COD_RESULTADO_AVALIACAO',
    '' 'NOME_RESULTADO_AVALIACAO',
    OP.FK_Professor 'ERPPK_PROF_AVALIACAO',
    'N' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
    case when cast(LMNS.Nota_CIF as int) > 9 then '1' else '0' end 'NOTA_POSITIVA',
    case when cast(LMNS.Nota_CIF as int) > 9 then '0' else '1' end 'NOTA_NEGATIVA'
from M_Matricula M
    join M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    join M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    join M_Turma T on M.FK_Turma = T.PK_Turma
    join M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula
    join (
        select FK_LinhaMatriculaNotas, Nota_CIF 
        from M_LinhaMatriculaNotasSecundario 
        where Nota_CIF is not null and Nota_CIF <> '0' and Nota_CIF <> '') LMNS 
        on LMNS.FK_LinhaMatriculaNotas = LN.PK_LinhaMatriculaNota
    join M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    join C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    join C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
where t.AnoLectivo = {0}", anoLetivo);
        }

        /// <summary>
        /// Same shape as the CIF query but reads Nota_CFD with CF codes and the CF_ key prefix.
        /// Every table is qualified with dbAluno ({0}), and the year is {1}.
        /// </summary>
        private string GetSQLAvalicaoFinal(int anoLetivo)
        {
            // Nota_CFD values that are NULL, '0' or empty are removed in the subquery. An integer
            // grade above 9 is positive: 10 is positive, 9 is negative.
            return string.Format(@"
select 
    'CF_' + cast(lN.PK_LinhaMatriculaNota as varchar) 'ERPPK_AVALIACAO',
    m.FK_Aluno 'ERPPK_ALUNO',
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    '' 'COD_PERIODO',
    '' 'NOME_PERIODO',
    'CF' 'COD_TIPO_AVALIACAO',
    'Classificação Final' 'NOME_TIPO_AVALIACAO',
    'CF' 'COD_AVALIACAO',
    'Classificação Final' 'NOME_AVALIACAO',
    '' 'DATA_AVALIACAO',
    'REG_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    LMNS.Nota_CFD 'RESULTADO_AVALIACAO',
    '' 'COD_RESULTADO_AVALIACAO',
    '' 'NOME_RESULTADO_AVALIACAO',
    OP.FK_Professor 'ERPPK_PROF_AVALIACAO',
    'N' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
    case when cast(LMNS.Nota_CFD as int) > 9 then '1' else '0' end 'NOTA_POSITIVA',
    case when cast(LMNS.Nota_CFD as int) > 9 then '0' else '1' end 'NOTA_NEGATIVA'
from {0}M_Matricula M
    join {0}M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    join {0}M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    join {0}M_Turma T on M.FK_Turma = T.PK_Turma
    join {0}M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula
    join (
        select FK_LinhaMatriculaNotas, Nota_CFD 
        from {0}M_LinhaMatriculaNotasSecundario 
        where Nota_CFD is not null and nota_cfd <> '0' and nota_cfd <> '') LMNS 
        on LMNS.FK_LinhaMatriculaNotas = LN.PK_LinhaMatriculaNota
    join {0}M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    join {0}C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    join {0}C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from {0}M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
where t.AnoLectivo = {1}", dbAluno, anoLetivo);
        }

        /// <summary>
        /// Builds secondary exam rows with one union branch per phase: Nota_CE_1_1 as EX1F and
        /// Nota_CE_2 as EX2F.
        /// </summary>
        private string GetSQLExamesSecundario(int anoLetivo)
        {
            // union all keeps both phases, and the EX1F_/EX2F_ prefixes keep the keys distinct
            // when one row holds both grades. ISNULL turns NULL into 0, so only grades above 0
            // remain. A grade of 12 gives result code 1, 'Passou' and NOTA_POSITIVA 1, while 9
            // gives 0, 'Reprovou' and NOTA_NEGATIVA 1. AVALIACAO_OFICIAL is 'S'.
            return string.Format(@"
select                                                                               
	'EX1F_' + cast(ex.pk_linhamatriculanotassecundario as varchar) 'ERPPK_AVALIACAO',                      
     m.FK_Aluno 'ERPPK_ALUNO',                                                                     
     t.AnoLectivo 'ANO_LECTIVO_MATRICULA',                                                         
     'EX1F' 'COD_PERIODO',                                                                          
     'Exame 1ª Fase' 'NOME_PERIODO',                                                                
     'EX' 'COD_TIPO_AVALIACAO',                                                                     
     'Exame' 'NOME_TIPO_AVALIACAO',                                                                 
     'EX' 'COD_AVALIACAO',                                                                          
     'Exame' 'NOME_AVALIACAO',                                                                      
     '' 'DATA_AVALIACAO',                                            
     'REG_' + cast(d.pk_disciplina as varchar) 'COD_DISCIPLINA',                                      
     d.NomeExtenso 'NOME_DISCIPLINA',                                                               
     ex.Nota_CE_1_1 'RESULTADO_AVALIACAO',                                                          
     case when Nota_CE_1_1 > 9 then 1 else 0 end  'COD_RESULTADO_AVALIACAO',                     
     case when Nota_CE_1_1 > 9 then 'Passou' else 'Reprovou' end  'NOME_RESULTADO_AVALIACAO',    
     '' 'ERPPK_PROF_AVALIACAO',                                                                     
     'S' 'AVALIACAO_OFICIAL',                                                                       
     ''  'OBS_AVALIACAO',                                                                           
     case when Nota_CE_1_1 > 9 then 1 else 0 end 'NOTA_POSITIVA',                                
     case when Nota_CE_1_1 > 9 then 0 else 1 end 'NOTA_NEGATIVA' 
from M_Matricula M                                                                
    join M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula                  
    join M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno                
    join M_Turma T on M.FK_Turma = T.PK_Turma                                     
    join M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula  
    join M_LinhaMatriculaNotasSecundario ex on ln.PK_LinhaMatriculaNota = ex.fk_linhamatriculanotas
    join M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    join C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
    join C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina                     
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno            
where t.AnoLectivo = {0} and ISNULL(Nota_CE_1_1, 0) > 0

union all

select                                                                               
	'EX2F_' + cast(ex.pk_linhamatriculanotassecundario as varchar) 'ERPPK_AVALIACAO',                      
     m.FK_Aluno 'ERPPK_ALUNO',                                                                     
     t.AnoLectivo 'ANO_LECTIVO_MATRICULA',                                                         
     'EX2F' 'COD_PERIODO',                                                                          
     'Exame 2ª Fase' 'NOME_PERIODO',                                                                
     'EX' 'COD_TIPO_AVALIACAO',                                                                     
     'Exame' 'NOME_TIPO_AVALIACAO',                                                                 
     'EX' 'COD_AVALIACAO',                                                                          
     'Exame' 'NOME_AVALIACAO',                                                                      
     '' 'DATA_AVALIACAO',                                            
     'REG_' + cast(d.pk_disciplina as varchar) 'COD_DISCIPLINA',                                      
     d.NomeExtenso 'NOME_DISCIPLINA',                                                               
     ex.Nota_CE_2 'RESULTADO_AVALIACAO',                                                          
     case when Nota_CE_2 > 9 then 1 else 0 end  'COD_RESULTADO_AVALIACAO',                     
     case when Nota_CE_2 > 9 then 'Passou' else 'Reprovou' end  'NOME_RESULTADO_AVALIACAO',    
     '' 'ERPPK_PROF_AVALIACAO',                                                                     
     'S' 'AVALIACAO_OFICIAL',                                                                       
     ''  'OBS_AVALIACAO',                                                                           
     case when Nota_CE_2 > 9 then 1 else 0 end 'NOTA_POSITIVA',                                
     case when Nota_CE_2 > 9 then 0 else 1 end 'NOTA_NEGATIVA' 
from M_Matricula M                                                                
    join M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula                  
    join M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno                
    join M_Turma T on M.FK_Turma = T.PK_Turma                                     
    join M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula  
    join M_LinhaMatriculaNotasSecundario ex on ln.PK_LinhaMatriculaNota = ex.fk_linhamatriculanotas
    join M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular 
    join C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular 
    join C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina                     
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno            
where t.AnoLectivo = {0} and ISNULL(Nota_CE_2, 0) > 0", anoLetivo);
        }

        /// <summary>
        /// Builds exam rows from D_RegistoExames, one union branch per phase, using NotaExame1Fase
        /// and NotaExame2Fase.
        /// </summary>
        private string GetSQLExames(int anoLetivo)
        {
            // Each branch keeps grades above 0 and counts a grade above 2 as passed. A grade of 3
            // gives 1, 'Passou' and NOTA_POSITIVA 1, while 2 gives 0, 'Reprovou' and NOTA_NEGATIVA
            // 1. AnoLectivo must equal anoLetivo and the CreatedOn year must equal anoLetivo + 1
            // ({2}), so for 2023 only records created in 2024 qualify. Student and year come
            // straight from D_RegistoExames.
            return string.Format(@"
select distinct 
    'EX1F_' + cast(re.pk_registoExames2_3Ciclo as varchar) 'ERPPK_AVALIACAO',
    RE.FK_Aluno 'ERPPK_ALUNO',
    RE.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    'EX1F' 'COD_PERIODO',
    'Exame 1ª Fase' 'NOME_PERIODO',
    'EX' 'COD_TIPO_AVALIACAO',
    'Exame' 'NOME_TIPO_AVALIACAO',
    'EX' 'COD_AVALIACAO',
    'Exame' 'NOME_AVALIACAO',
    convert(datetime, DataExame, 102) 'DATA_AVALIACAO',
    'REG_' + cast(FK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    NotaExame1Fase 'RESULTADO_AVALIACAO',
    case when NotaExame1Fase > 2 then 1 else 0 end  'COD_RESULTADO_AVALIACAO',
    case when NotaExame1Fase > 2 then 'Passou' else 'Reprovou' end  'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    ''  'OBS_AVALIACAO',
    case when NotaExame1Fase > 2 then 1 else 0 end 'NOTA_POSITIVA',
    case when NotaExame1Fase > 2 then 0 else 1 end 'NOTA_NEGATIVA'
from {0}D_RegistoExames RE
    join {0}C_Disciplina D on PK_Disciplina = FK_Disciplina
where AnoLectivo = {1} and NotaExame1Fase > 0 and year(RE.CreatedOn) = {2}

union all

select distinct 
    'EX2F_' + cast(re.pk_registoExames2_3Ciclo as varchar) 'ERPPK_AVALIACAO',
    RE.FK_Aluno 'ERPPK_ALUNO',
    RE.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    'EX2F' 'COD_PERIODO',
    'Exame 2ª Fase' 'NOME_PERIODO',
    'EX' 'COD_TIPO_AVALIACAO',
    'Exame' 'NOME_TIPO_AVALIACAO',
    'EX' 'COD_AVALIACAO',
    'Exame' 'NOME_AVALIACAO',
    convert(datetime, DataExame, 102) 'DATA_AVALIACAO',
    'REG_' + cast(FK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    NotaExame2Fase 'RESULTADO_AVALIACAO',
    case when NotaExame2Fase > 2 then 1 else 0 end  'COD_RESULTADO_AVALIACAO',
    case when NotaExame2Fase > 2 then 'Passou' else 'Reprovou' end  'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    ''  'OBS_AVALIACAO',
    case when NotaExame2Fase > 2 then 1 else 0 end 'NOTA_POSITIVA',
    case when NotaExame2Fase > 2 then 0 else 1 end 'NOTA_NEGATIVA'
from {0}D_RegistoExames RE
    join {0}C_Disciplina D on PK_Disciplina = FK_Disciplina
where AnoLectivo = {1} and NotaExame2Fase > 0  and year(RE.CreatedOn) = {2}", dbAluno, anoLetivo, anoLetivo + 1);
        }
    }
}
