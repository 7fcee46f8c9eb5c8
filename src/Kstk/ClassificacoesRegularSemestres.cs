/*
 * Produces one CSV text of a school year's student assessment results by collecting five
 * DataTables and handing them to a CsvBuilder in a fixed order. Four tables come straight from SQL
 * queries: basic-cycle exams, secondary exams in two phases, CIF and CF grades. The fifth is built
 * by GetPeriodos. It takes one template row per student, discipline and class from SQL. For each
 * semester or interim period that MomentosPorTurma reports for the class, and that has a grade in
 * the external API, it clones the row and fills it in. Every table is reduced to the same shared
 * column set before building the CSV.
 */
namespace galnevex.Integrations.Kstk
{
    using InovarDal;
    using InovarDal.DataStructRegular;
    using InovarDal.IdentOrmModel;
    using InovarMais.Avaliacoes.V3;
    using InovarMais.Core;
    using InovarMais.Core.Extensions.Data;
    using InovarMais.Core.Shared;
    using InovarServices;
    using InovarServices.Semestres;
    using ServiceStack;
    using ServiceStack.Text;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Holds no state beyond the two database-name prefixes, so one instance can serve several
    /// GetCSV calls.
    /// </summary>
    public class ClassificacoesRegularSemestres
    {
        /// <summary>
        /// Qualified prefix "&lt;name&gt;.dbo." for the Aluno database; only GetSQLAvalicaoFinal
        /// and GetSQLExames interpolate it, while the other queries use unqualified table names and
        /// rely on the BdItem.Aluno connection.
        /// </summary>
        private string dbAluno { get; set; }
        /// <summary>
        /// Qualified prefix for the Ident database, set in the constructor but not interpolated by
        /// any query here.
        /// </summary>
        private string dbIdent { get; set; }

        public ClassificacoesRegularSemestres()
        {
            dbAluno = SQL.GetBdName(BdItem.Aluno) + ".dbo.";
            dbIdent = SQL.GetBdName(BdItem.Ident) + ".dbo.";
        }

        /// <summary>
        /// Runs all queries synchronously and passes the tables to the builder in the order added;
        /// withHeaders is forwarded unchanged to CsvBuilder.GetString.
        /// </summary>
        public string GetCSV(int anoLetivo, CsvBuilder builder, bool withHeaders)
        {
            var tabelas = new List<DataTable>();

            // The query builders embed anoLetivo as text, except GetPeriodos, which uses a SQL
            // parameter.
            tabelas.Add(SQL.Q(BdItem.Aluno, GetSQLExames(anoLetivo)));
            tabelas.Add(SQL.Q(BdItem.Aluno, GetSQLExamesSecundario(anoLetivo)));
            tabelas.Add(SQL.Q(BdItem.Aluno, GetSQLAvalicaoInternaFinal(anoLetivo)));
            tabelas.Add(SQL.Q(BdItem.Aluno, GetSQLAvalicaoFinal(anoLetivo)));
            // When no student matches the year, GetPeriodos returns a DataTable with no columns at
            // all, so this entry then carries no rows.
            tabelas.Add(GetPeriodos(anoLetivo));

            // Remover a coluna NOTA_NEGATIVA de todas as tabelas de forma a que todos os resultados tenham exatamente as mesmas colunas
            Utils.RemoveColumn("NOTA_NEGATIVA", tabelas);

            // Column names come from the SQL aliases, so every query must keep the same aliases in
            // the same order for the tables to line up.
            return builder.GetString(withHeaders, tabelas.ToArray());
        }

        /// <summary>
        /// Obtém a query para trazer as avaliações de CIF
        /// </summary>
        private string GetSQLAvalicaoInternaFinal(int anoLetivo)
        {
            // CIF grades come only from secondary grade rows whose Nota_CIF is not null, '0' or
            // empty. A grade counts as positive when its integer value is above 9, for example
            // '10' gives NOTA_POSITIVA '1' and '9' gives '0'. The professor is the lowest
            // FK_Professor of the offer turn, or null when the turn has none because of the left
            // join.
            return $@"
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
where t.AnoLectivo = {anoLetivo}";
        }


        /// <summary>
        /// Obtém a query para trazer as avaliações dos momento de avaliação
        /// </summary>
        private DataTable GetPeriodos(int anoLetivo)
        {
            // Template rows only: the space-filled literals are placeholders that the loop
            // overwrites, DATA_AVALIACAO is the query's execution time, and the five trailing
            // columns are lookup keys that are removed before returning.
            const string sql = @"
select distinct
    '             ' 'ERPPK_AVALIACAO',
    m.FK_Aluno 'ERPPK_ALUNO',
    t.AnoLectivo 'ANO_LECTIVO_MATRICULA',
    '                                ' 'COD_PERIODO',
    '                                ' 'NOME_PERIODO',
    'CI ' 'COD_TIPO_AVALIACAO',
    'Classificação Interna              ' 'NOME_TIPO_AVALIACAO',
    'CI ' 'COD_AVALIACAO',
    'Classificação Interna              ' 'NOME_AVALIACAO',
    GETDATE() 'DATA_AVALIACAO',
    'REG_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',
    d.NomeExtenso 'NOME_DISCIPLINA',
    '                                 ' 'RESULTADO_AVALIACAO',
    cast(lm.TransitaAno as varchar(max)) 'COD_RESULTADO_AVALIACAO',
    CASE lm.TransitaAno WHEN 1 THEN 'Passou' WHEN 0 THEN 'Reprovou' END 'NOME_RESULTADO_AVALIACAO',
    OP.FK_Professor 'ERPPK_PROF_AVALIACAO',
    'N' 'AVALIACAO_OFICIAL',
    ''  'OBS_AVALIACAO',
    0 'NOTA_POSITIVA',
    0 'NOTA_NEGATIVA',
    pk_disciplina, fk_grupoopcaodisciplinar, fk_tipodisciplina, FK_Aluno, PK_Turma
from M_Matricula M
    inner join M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    inner join M_Turma T on M.FK_Turma = T.PK_Turma
    inner join M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    inner join M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    inner join C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    left join C_CorrespondenciaTipoDisciplinasSecundario C on MC.PK_MatrizCurricular = C.FK_MatrizCurricular
    inner join C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
where t.AnoLectivo = @anoLetivo";

            // The year is bound as a SQL parameter here, unlike the string-interpolated queries.
            var tabela = SQL.Q(BdItem.Aluno, sql, SQL.Parameter("anoLetivo", anoLetivo));

            // Collects the distinct student ids as strings, the form the API call expects.
            var alunos = tabela.Distinct("FK_Aluno").Select(x => x.ToString()).ToList();

            // Returning early avoids calling the API and loading class configuration when the year
            // has no enrolments.
            if (!alunos.Any())
                return new DataTable();

            // Requests only assessments of type AI for the listed students in this year; every
            // later match is made against this in-memory list.
            var avaliacoes = new API("DWH", AppItem.Ident)
                .ListarTodasAsAvaliacoes(
                    anoLetivo,
                    new List<string> { TiposDeAvaliacaoAPI.AI.ToString() },
                    alunos)
                .ToList();

            // Classes whose configuration does not use semesters are absent from this dictionary,
            // so their rows produce no output.
            var momentosPorTurma = MomentosPorTurma(anoLetivo, tabela.Distinct("pk_turma"));

            // Key format is Aluno::Momento::Disciplina::Actividade; the keys built in the loop
            // must produce exactly the same text, with the discipline as the JSON of a
            // DTODisciplina. A missing key yields an empty sequence, so FirstOrDefault returns
            // null rather than throwing.
            var avaliacoesIndexadas = avaliacoes.ToLookup(x => x.Aluno + "::" + x.Momento + "::" + x.Disciplina + "::" + x.Actividade);

            // Copy then Clear gives an empty table with the same schema, so new rows can take
            // cloned ItemArrays from the template rows.
            var tabelaExpandida = tabela.Copy();
            tabelaExpandida.Rows.Clear();
            
            foreach (DataRow row in tabela.Rows)
            {
                // Missing or null values fall back to 0, which then simply fails to match any
                // class or assessment key.
                var pk_disciplina = row.Try("pk_disciplina", 0);
                var fk_grupoopcaodisciplinar = row.Try("fk_grupoopcaodisciplinar", 0);
                var fk_tipodisciplina = row.Try("fk_tipodisciplina", 0);
                var fk_aluno = row.Try("FK_Aluno", 0);
                var fk_turma = row.Try("PK_Turma", 0);

                if (momentosPorTurma.TryGetValue(fk_turma, out var momentos))
                {
                    // Built once per template row so each period uses the same discipline JSON in
                    // its lookup key.
                    var dtoDisciplina = new DTODisciplina(pk_disciplina, fk_grupoopcaodisciplinar, fk_tipodisciplina);

                    // Base periods only, in start-date order from MomentosPorTurma; interim
                    // periods are handled in the inner loop under their base period.
                    foreach (var periodo in momentos
                        .FindAll(x => !x.Intercalar))
                    {
                        var actividadeId = $"{fk_aluno}::{periodo.Id}::{dtoDisciplina.ToJson()}::{TiposDeAvaliacaoAPI.AI}";

                        // If the API returned several assessments with the same key, only the
                        // first is used.
                        var avaliacao = avaliacoesIndexadas[actividadeId].FirstOrDefault();

                        // No row is emitted for a period without an assessment or with a null
                        // grade, so a student can have fewer period rows than the class has
                        // periods.
                        if (avaliacao != null && avaliacao.NotaValor != null)
                        {
                            var novaRow = tabelaExpandida.NewRow();
                            // Cloning the template's values keeps the student, year, discipline,
                            // professor and transition columns, and the fields below then override
                            // the rest.
                            novaRow.ItemArray = (object[])row.ItemArray.Clone();
                            novaRow["ERPPK_AVALIACAO"] = avaliacao.Id.ToString();
                            // Strips ".º" and spaces and then reverses the characters; for example
                            // a designation "1.º S" becomes "1S" and then "S1".
                            novaRow["COD_PERIODO"] = string.Join("", periodo.DesignacaoCurta.Replace(".º", "").Replace(" ", "").Reverse());
                            novaRow["NOME_PERIODO"] = periodo.DesignacaoCurta;
                            novaRow["RESULTADO_AVALIACAO"] = avaliacao.NotaValor;

                            // The transition result (Passou/Reprovou) is kept only on the period
                            // whose PeriodoClassico is 3; every other period gets empty result
                            // columns.
                            if (periodo.PeriodoClassico != 3)
                            {
                                novaRow["COD_RESULTADO_AVALIACAO"] = string.Empty;
                                novaRow["NOME_RESULTADO_AVALIACAO"] = string.Empty;
                            }

                            // NOTA_POSITIVA and NOTA_NEGATIVA always hold opposite values, taken
                            // from the API's own positive flag rather than a numeric threshold.
                            novaRow["NOTA_POSITIVA"] = avaliacao.NotaPositiva;
                            novaRow["NOTA_NEGATIVA"] = !avaliacao.NotaPositiva;

                            tabelaExpandida.Rows.Add(novaRow);
                        }

                        // Interim periods belonging to this base period, ordered by end date so
                        // the numbering follows the calendar.
                        var intercalares = momentos
                            .FindAll(x => x.IdOrganizacaoPeriodoBase == periodo.Id)
                            .OrderBy(x => x.Fim);

                        // The counter advances for every interim period, graded or not, so numbers
                        // stay tied to position; if the first has no grade the second is still
                        // written as I2.
                        var i = 1;
                        foreach (var intercalar in intercalares)
                        {
                            actividadeId = $"{fk_aluno}::{intercalar.Id}::{dtoDisciplina.ToJson()}::{TiposDeAvaliacaoAPI.AI}";

                            avaliacao = avaliacoesIndexadas[actividadeId].FirstOrDefault();

                            if (avaliacao != null && avaliacao.NotaValor != null)
                            {
                                var novaRow = tabelaExpandida.NewRow();
                                novaRow.ItemArray = (object[])row.ItemArray.Clone();
                                novaRow["ERPPK_AVALIACAO"] = avaliacao.Id.ToString();
                                // Example: with designation "1.º S" and i = 2, the code becomes
                                // "S1I2" and the name becomes "1.º S Intercalar 2".
                                novaRow["COD_PERIODO"] = string.Join("", intercalar.DesignacaoCurta.Replace(".º", "").Replace(" ", "").Reverse()) + "I" + i;
                                novaRow["NOME_PERIODO"] = intercalar.DesignacaoCurta + " Intercalar " + i;
                                novaRow["RESULTADO_AVALIACAO"] = avaliacao.NotaValor;
                                // Interim rows replace the CI type and name from the template with
                                // CII.
                                novaRow["COD_TIPO_AVALIACAO"] = "CII";
                                novaRow["NOME_TIPO_AVALIACAO"] = "Classificação Interna Intercalar";
                                novaRow["COD_AVALIACAO"] = "CII";
                                novaRow["NOME_AVALIACAO"] = "Classificação Interna Intercalar";
                                // Interim rows never carry the transition result.
                                novaRow["COD_RESULTADO_AVALIACAO"] = string.Empty;
                                novaRow["NOME_RESULTADO_AVALIACAO"] = string.Empty;
                                novaRow["NOTA_POSITIVA"] = avaliacao.NotaPositiva;
                                novaRow["NOTA_NEGATIVA"] = !avaliacao.NotaPositiva;

                                tabelaExpandida.Rows.Add(novaRow);
                            }

                            i++;
                        }
                    }
                }
            }

            // Remover as colunas para que todos os resultados tenham exatamente as mesmas colunas
            tabelaExpandida.Columns.Remove("pk_disciplina");
            tabelaExpandida.Columns.Remove("fk_grupoopcaodisciplinar");
            tabelaExpandida.Columns.Remove("fk_tipodisciplina");
            tabelaExpandida.Columns.Remove("FK_Aluno");
            tabelaExpandida.Columns.Remove("PK_Turma");

            // Only the shared export columns remain at this point, matching the SQL-built tables.
            return tabelaExpandida;
        }

        /// <summary>
        /// Devolve os periodos de um conjunto de turmas, se a mesma não usar semestres ela não aparecerá no retorno
        /// retorna também os periodo do tipo 3 (transições) por usar este metodo especificamente para os intercalares
        /// </summary>
        internal static Dictionary<int, List<OrganizacaoPeriodo>> MomentosPorTurma(int anoLetivo, IEnumerable<int> idsTurmas)
        {
            // An empty dictionary is returned for the whole year when the configuration does not
            // use semesters, so callers then produce no period rows at all.
            var retornar = new Dictionary<int, List<OrganizacaoPeriodo>>();
            if (!MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoLetivo))
                return retornar;

            // Materialised once because the ids are enumerated twice, first for the lookup and
            // then in the loop.
            var idsTurmasLista = idsTurmas.ToList();

            // Loads the extra data for all classes in one lookup before the loop; Get then reads
            // per class from it.
            var lookupExtra = new DadosExtraTurmaLookup(idsTurmasLista.Select(id => Tuple.Create(AppItem.Ident, id)));
            foreach (var id in idsTurmasLista)
            {
                var config = lookupExtra.Get<ConfigTurmaAvaliacaoSemestres>(AppItem.Ident, id);
                // Classes without a configuration, or whose organisation is not valid, are
                // skipped.
                if (config != null && config.IsOrganizacaoValida())
                {
                    // Keeps only periods that have an end date, sorted by start date; base and
                    // interim periods stay in one list, told apart later through Intercalar and
                    // IdOrganizacaoPeriodoBase.
                    var momentos = config
                            .Periodos
                            .FindAll(x => x.TemDataFim())
                            .OrderBy(x => x.Inicio)
                            .ToList();

                    // Classes whose periods all lack an end date get no entry, so lookups for them
                    // fail.
                    if (momentos.Any())
                        retornar[id] = momentos;
                }
            }

            return retornar;
        }

        /// <summary>
        /// monta a query para trazer as avaliações finais
        /// </summary>
        private string GetSQLAvalicaoFinal(int anoLetivo)
        {
            // Same shape and positive threshold (above 9) as the CIF query, but it reads Nota_CFD
            // and qualifies every table with the dbAluno prefix. Grades that are null, '0' or
            // empty are excluded.
            return $@"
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
from {dbAluno}M_Matricula M
    join {dbAluno}M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula
    join {dbAluno}M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno
    join {dbAluno}M_Turma T on M.FK_Turma = T.PK_Turma
    join {dbAluno}M_LinhaMatriculaNotas LN on ln.FK_LinhaMatricula = LM.PK_LinhaMatricula
    join (
        select FK_LinhaMatriculaNotas, Nota_CFD
        from {dbAluno}M_LinhaMatriculaNotasSecundario
        where Nota_CFD is not null and nota_cfd <> '0' and nota_cfd <> '') LMNS
        on LMNS.FK_LinhaMatriculaNotas = LN.PK_LinhaMatriculaNota
    join {dbAluno}M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular
    join {dbAluno}C_MatrizCurricular MC on MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
    join {dbAluno}C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from {dbAluno}M_OfertaProfessor group by FK_OfertaTurno) OP on OP.FK_OfertaTurno = OT.PK_OfertaTurno
where t.AnoLectivo = {anoLetivo}";
        }

        /// <summary>
        /// Secondary exams are returned as two UNION ALL branches, one per phase: Nota_CE_1_1 for
        /// phase 1 and Nota_CE_2 for phase 2. A branch yields a row only when its grade is above 0,
        /// with null counted as 0. Above 9 counts as passing, for example 10 gives Passou and 9
        /// gives Reprovou. The EX1F_/EX2F_ prefix keeps the two phases of one grade row apart in
        /// ERPPK_AVALIACAO. These rows are marked official and have no professor.
        /// </summary>
        private string GetSQLExamesSecundario(int anoLetivo)
        {
            const string sql = @"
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
    case when Nota_CE_1_1 > 9 then 1 else 0 end 'COD_RESULTADO_AVALIACAO',
    case when Nota_CE_1_1 > 9 then 'Passou' else 'Reprovou' end 'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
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
    case when Nota_CE_2 > 9 then 1 else 0 end 'COD_RESULTADO_AVALIACAO',
    case when Nota_CE_2 > 9 then 'Passou' else 'Reprovou' end 'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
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
where t.AnoLectivo = {0} and ISNULL(Nota_CE_2, 0) > 0";

            // The template uses {0} for the year because its SQL is a constant string rather than
            // an interpolated one.
            return string.Format(sql, anoLetivo);
        }

        /// <summary>
        /// Basic-cycle exams come from D_RegistoExames in two UNION ALL branches per phase, where a
        /// grade above 2 counts as passing, for example 3 gives Passou and 2 gives Reprovou. A
        /// record is included only if it was created in the year after anoLetivo, for example in
        /// 2023 for anoLetivo 2022. DataExame is converted with SQL Server style 102 (yyyy.mm.dd).
        /// </summary>
        private string GetSQLExames(int anoLetivo)
        {
            return $@"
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
    case when NotaExame1Fase > 2 then 1 else 0 end 'COD_RESULTADO_AVALIACAO',
    case when NotaExame1Fase > 2 then 'Passou' else 'Reprovou' end 'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
    case when NotaExame1Fase > 2 then 1 else 0 end 'NOTA_POSITIVA',
    case when NotaExame1Fase > 2 then 0 else 1 end 'NOTA_NEGATIVA'
from {dbAluno}D_RegistoExames RE
    join {dbAluno}C_Disciplina D on PK_Disciplina = FK_Disciplina
where AnoLectivo = {anoLetivo} and NotaExame1Fase > 0 and year(RE.CreatedOn) = {anoLetivo + 1}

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
    case when NotaExame2Fase > 2 then 1 else 0 end 'COD_RESULTADO_AVALIACAO',
    case when NotaExame2Fase > 2 then 'Passou' else 'Reprovou' end 'NOME_RESULTADO_AVALIACAO',
    '' 'ERPPK_PROF_AVALIACAO',
    'S' 'AVALIACAO_OFICIAL',
    '' 'OBS_AVALIACAO',
    case when NotaExame2Fase > 2 then 1 else 0 end 'NOTA_POSITIVA',
    case when NotaExame2Fase > 2 then 0 else 1 end 'NOTA_NEGATIVA'
from {dbAluno}D_RegistoExames RE
    join {dbAluno}C_Disciplina D on PK_Disciplina = FK_Disciplina
where AnoLectivo = {anoLetivo} and NotaExame2Fase > 0 and year(RE.CreatedOn) = {anoLetivo + 1}";
        }
    }
}
