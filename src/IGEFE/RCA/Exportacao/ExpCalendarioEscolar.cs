/*
 * Builds the school-calendar export for the context's school year. GetDataSource gathers distinct
 * class rows from the regular database and, when the context has the vocational app, from the
 * vocational one, flagging each row with its app. Generate loads each class's evaluation
 * configuration per app, in semester or three-period form as the context requires. It turns
 * periods into temporary calendar entries per school code, and GetAgrupado merges entries that
 * share type, year and model into one date span. Each school code yields at most one SEM and one
 * PER block in the returned JS_Calendario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Models;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao;

public class ExpCalendarioEscolar
{
    /// <summary>
    /// Supplies the school year, semester mode and vocational flag, plus the header fields used at
    /// the end of Generate.
    /// </summary>
    private readonly ContextoExportacao _ctx;

    internal ExpCalendarioEscolar(ContextoExportacao ctx)
    {
        _ctx = ctx;
    }

    public JS_Calendario Generate()
    {
        var dataSource = GetDataSource();

        var escolas = new List<JS_Calendario.pesc>();

        // Turmas de horário regular, indexadas pelo PK.
        var dadosClassico = new Dictionary<int, InovarDal.DataStructRegular.ConfigTurmaAvaliacao>();
        // All four dictionaries start empty, so the ContainsKey lookups below just miss when an
        // app has no rows or the other mode is active.
        var dadosSemestre = new Dictionary<int, InovarDal.DataStructRegular.ConfigTurmaAvaliacaoSemestres>();

        var dadosClassicoProfissional = new Dictionary<int, InovarDal.DataStructRegular.ConfigTurmaAvaliacao>();
        var dadosSemestreProfissional = new Dictionary<int, InovarDal.DataStructRegular.ConfigTurmaAvaliacaoSemestres>();

        // Organisation ids of type Semestre and EpocasRecurso. They stay empty outside semester
        // mode, and only the semester branch reads them.
        var ids1semestres = new List<int>();
        var ids2semestres = new List<int>();
        if (_ctx.Semestres)
        {
            var periodos = InovarServices.PeriodosConfiguraveis.PeriodosLetivosConfiguraveisService.GetByAnoLetivo(_ctx.AnoLetivo);
            ids1semestres = periodos.FindAll(x => x.Tipo == Organizacao.TipoOrganizacao.Semestre).Select(x => x.Id).ToList();
            ids2semestres = periodos.FindAll(x => x.Tipo == Organizacao.TipoOrganizacao.EpocasRecurso).Select(x => x.Id).ToList();
        }

        // Carregar configurações para horário regular
        if (dataSource.Any(x => x.regular))
        {
            IDadosExtraTurmaService dadosExtraTurmaService = DadosExtraTurmaFactory.GetService(AppItem.Regular);
            var appRequiredPkTurmas = dataSource.FindAll(x => x.regular).Select(x => x.pk_turma);

            if (_ctx.Semestres)
            {
                // Only the dictionary for the active mode is loaded, so the other one for this app
                // stays empty.
                dadosSemestre = dadosExtraTurmaService.GetMany<InovarDal.DataStructRegular.ConfigTurmaAvaliacaoSemestres>(appRequiredPkTurmas);
            }
            else
            {
                dadosClassico = dadosExtraTurmaService.GetMany<InovarDal.DataStructRegular.ConfigTurmaAvaliacao>(appRequiredPkTurmas);
            }
        }

        // Carregar configurações para horário profissional
        if (dataSource.Any(x => x.profissional))
        {
            IDadosExtraTurmaService dadosExtraTurmaService = DadosExtraTurmaFactory.GetService(AppItem.Profissional);
            var appRequiredPkTurmas = dataSource.FindAll(x => x.profissional).Select(x => x.pk_turma);
            if (_ctx.Semestres)
            {
                dadosSemestreProfissional = dadosExtraTurmaService.GetMany<InovarDal.DataStructRegular.ConfigTurmaAvaliacaoSemestres>(appRequiredPkTurmas);
            }
            else
            {
                dadosClassicoProfissional = dadosExtraTurmaService.GetMany<InovarDal.DataStructRegular.ConfigTurmaAvaliacao>(appRequiredPkTurmas);
            }
        }

        foreach (var grp in dataSource.GroupBy(x => x.codEscola))
        {
            var cal_sem_temp = new List<JS_Calendario.pcaltemp>();
            var cal_per_temp = new List<JS_Calendario.pcaltemp>();

            // Rows with no school code are skipped and produce no school block.
            if (grp.Key != null)
            {

                foreach (var rs in grp)
                {
                    var efa = rs.efa;
                    var prof = rs.profissional;
                    var ae = SharedFunctions.RetificaAnoParaExportacao(rs.fk_ano);
                    // A negative corrected year is clamped to 0 before it is written as text.
                    if (ae < 0) ae = 0;

                    var mdl = SharedFunctions.GetMdl(rs.fk_nivelensino, prof, false, efa);

                    if (_ctx.Semestres)
                    {
                        InovarDal.DataStructRegular.ConfigTurmaAvaliacaoSemestres confTurma = null;
                        if (rs.regular && dadosSemestre.ContainsKey(rs.pk_turma)) confTurma = dadosSemestre[rs.pk_turma];
                        // Each row carries only one of the regular or vocational flags, so at most
                        // one of these two lookups applies to it.
                        if (prof && dadosSemestreProfissional.ContainsKey(rs.pk_turma)) confTurma = dadosSemestreProfissional[rs.pk_turma];

                        if (confTurma?.Periodos is not null)
                        {
                            foreach (OrganizacaoPeriodo periodo in confTurma.Periodos)
                            {
                                // Intercalary periods are left out of the export.
                                if (periodo.Intercalar) continue;

                                // A configuration whose organisation is of Semestre type yields
                                // one PER entry per period, named from its classic number; for
                                // example, period 2 gives "2_PER".
                                if (ids1semestres.Contains(confTurma.IdOrganizacao))
                                {
                                    var tp_cal = $"{periodo.PeriodoClassico}_PER";
                                    cal_per_temp.Add(new JS_Calendario.pcaltemp(tp_cal, ae.ToString(), mdl, periodo.Inicio, periodo.Fim));
                                }
                                if (ids2semestres.Contains(confTurma.IdOrganizacao))
                                {
                                    // For EpocasRecurso organisations, classic period 1 maps to
                                    // "1_SEM", period 3 maps to "2_SEM", and any other number
                                    // gives an empty type.
                                    var tp_cal = periodo.PeriodoClassico == 1 ? "1_SEM" /* Semestre 1 */ : (periodo.PeriodoClassico == 3 ? "2_SEM" : "") /* Semestre 2 */;
                                    cal_sem_temp.Add(new JS_Calendario.pcaltemp(tp_cal, ae.ToString(), mdl, periodo.Inicio, periodo.Fim));
                                }
                            }

                        }
                    }
                    else
                    {
                        InovarDal.DataStructRegular.ConfigTurmaAvaliacao confTurma = null;
                        if (rs.regular && dadosClassico.ContainsKey(rs.pk_turma)) confTurma = dadosClassico[rs.pk_turma];
                        if (prof && dadosClassicoProfissional.ContainsKey(rs.pk_turma)) confTurma = dadosClassicoProfissional[rs.pk_turma];


                        // Classic mode emits the three fixed entries 1_PER to 3_PER from the
                        // configuration's own start and end fields. A class with no configuration
                        // adds nothing.
                        if (confTurma is not null)
                        {
                            cal_per_temp.Add(new JS_Calendario.pcaltemp("1_PER", ae.ToString(), mdl, confTurma.Inicio1P, confTurma.Fim1P));
                            cal_per_temp.Add(new JS_Calendario.pcaltemp("2_PER", ae.ToString(), mdl, confTurma.Inicio2P, confTurma.Fim2P));
                            cal_per_temp.Add(new JS_Calendario.pcaltemp("3_PER", ae.ToString(), mdl, confTurma.Inicio3P, confTurma.Fim3P));
                        }
                    }
                }

                // Fim ciclo calendario escolar

                if (cal_sem_temp.Any())
                {
                    // Semester and period entries become separate blocks, each added only when it
                    // has entries, so a school can get SEM, PER, both or neither.
                    var calendarios = GetAgrupado(cal_sem_temp);
                    escolas.Add(new JS_Calendario.pesc(grp.Key, "SEM", calendarios));
                }

                if (cal_per_temp.Any())
                {
                    var calendarios = GetAgrupado(cal_per_temp);
                    escolas.Add(new JS_Calendario.pesc(grp.Key, "PER", calendarios));
                }
            }
        }

        // Builds two-digit year pairs: AnoLetivo 2023 gives "23" + "24" = "2324". Substring(2, 2)
        // needs at least four digits in each year.
        var anoLectivo = string.Concat(_ctx.AnoLetivo.ToString().Substring(2, 2), (_ctx.AnoLetivo + 1).ToString().Substring(2, 2));
        return new JS_Calendario(_ctx.DataExportacao.To_ddmmyyyy_ZeroPadded(), _ctx.Software, _ctx.Versao, _ctx.CodUnidadeOrganica, anoLectivo, escolas);
    }

    private static List<JS_Calendario.pcal> GetAgrupado(List<JS_Calendario.pcaltemp> lista)
    {
        // Merges entries with the same type, year and model into one span running from the
        // earliest start to the latest end. For example, 1_PER entries from day 5 to day 90 and
        // from day 8 to day 95 become one entry from day 5 to day 95, formatted as zero-padded
        // day-month-year.
        return lista.GroupBy(x => new { x.tp_cal, x.ae, x.mdl }).Select(g => new JS_Calendario.pcal(g.Key.tp_cal, g.Key.ae, g.Key.mdl,
            g.Min(x => x.dt_ini_cal).To_ddmmyyyy_ZeroPadded(),
            g.Max(x => x.dt_fim_cal).To_ddmmyyyy_ZeroPadded())).ToList();
    }

    private List<registo> GetDataSource()
    {
        // Regular rows give school code, class, year and education level for the requested school
        // year. Only discipline links flagged for export under the regular app count, and their
        // level must equal the class year or be null/0.
        var data = SQL.Q(BdItem.Ensino, $@"select distinct e.CodigoEscolaMISI codEscola,
t.PK_Turma,
t.FK_Ano,
c.FK_NivelEnsino
from M_Turma t
join {SQL.GetBdName(BdItem.Config)}.dbo.D_EscolasAgrupamento e On t.fk_escola= PK_EscolaAgrupamento
join M_OfertaCurricular oc on t.PK_Turma = oc.FK_Turma
Join C_MatrizCurricular on oc.fk_matrizcurricular = PK_MatrizCurricular
join C_Curso c on FK_Curso = PK_Curso
join D_DisciplinaTurmaMISI dtmisi on PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and PK_Turma = dtmisi.FK_Turma and dtmisi.AppItem = {(int)AppItem.Regular} and (dtmisi.fk_nivel = t.FK_Ano or isnull(dtmisi.fk_nivel, 0) = 0)
where AnoLectivo = @AnoLetivo And dtmisi.ExportarParaMISI = 1", SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).ToTypedList<registo>();

        // Generate reads these flags to choose which configuration dictionary to use for each row.
        data.ForEach(x => { x.regular = true; });

        if (_ctx.TemProfissional)
        {
            // Vocational rows come from the vocational database but join the regular database's
            // discipline table, filtered by the vocational app value. This query selects no
            // education-level column.
            var prof = SQL.Q(BdItem.Profissional, $@"select distinct e.CodigoEscolaMISI codEscola,
t.PK_Turma,
t.FK_Ano
from M_Turma t
join {SQL.GetBdName(BdItem.Config)}.dbo.D_EscolasAgrupamento e On t.FK_EscolaAgrupamento = PK_EscolaAgrupamento
join M_OfertaCurricular oc on t.PK_Turma = oc.FK_Turma
Join C_DistribuicaoCurricular d on oc.FK_DistribuicaoCurricular = d.PK_DistribuicaoCurricular
Join C_MatrizCurricular on d.fk_matrizcurricular = PK_MatrizCurricular
join {SQL.GetBdName(BdItem.Ensino)}.dbo.D_DisciplinaTurmaMISI dtmisi on PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and PK_Turma = dtmisi.FK_Turma and dtmisi.AppItem = {(int)AppItem.Profissional}
where AnoLectivo = @AnoLetivo And dtmisi.ExportarParaMISI = 1", SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).ToTypedList<registo>();

            prof.ForEach(x => { x.profissional = true; });

            data.AddRange(prof);
        }

        return data;
    }

    /// <summary>
    /// Row shape shared by both queries. Properties are named after the selected columns, and the
    /// app flags are set in code after loading.
    /// </summary>
    private class registo
    {
        public string codEscola { get; set; }
        public int pk_turma { get; set; }
        public int fk_ano { get; set; }
        public int fk_nivelensino { get; set; }
        public bool regular { get; set; }
        public bool profissional { get; set; }
        public bool efa { get; set; }
    }
}
