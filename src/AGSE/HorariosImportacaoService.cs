/*
 * Turns imported schedule events into ManchaHoraria rows for classes (TipoEvento "1") and
 * non-teaching duties, or cargos (TipoEvento "2"). It compares those rows with what is already
 * stored for a school year and writes the differences. ConstruirRegistosSemanaAulas and
 * ConstruirCargosCrusSemana build the incoming rows. GerarCompleto then loads the current rows,
 * completes need groups, filters continuations and decides class changes. It places cargos only
 * after that, against the classes that will remain, and finally persists both sets. RegistarErro
 * logs failures to a separate log table and never throws.
 */
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.Horarios;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Services.Extensions;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Integrations.AGSE {
  public class HorariosImportacaoService {
    /// <summary>
    /// Every date string written to a row uses this pattern, so 1 September 2024 becomes
    /// "2024-09-01".
    /// </summary>
    const string FormatoData = "yyyy-MM-dd";

    /// <summary>
    /// Row shape for the query in CarregarPeriodosCargo. The property names match the selected
    /// column names, which lets ToTypedList fill them.
    /// </summary>
    class PeriodoCargo {
      public int PK_ProfessorActividadeNaoLectiva { get; set; }
      public DateTime Inicio { get; set; }
      public DateTime Termo { get; set; }
    }

    /// <summary>
    /// Result of the class and cargo decision steps. Persistir concatenates the lists of both
    /// results.
    /// </summary>
    internal class AlteracoesManchaHoraria {
      public List<ManchaHoraria> ToSave { get; set; } = new List<ManchaHoraria>();
      public List<ManchaHoraria> ToDelete { get; set; } = new List<ManchaHoraria>();
    }

    //Processa os horários das aulas e dos cargos de uma escola e grava as alterações
    internal static List<ManchaHoraria> GerarCompleto(int anoLetivo, List<ManchaHoraria> registosAulas, List<ManchaHoraria> cargosCrus, EscolasAgrupamentoByTurmaLookup lookupEscolaAgrupamentoCargos, string user, string ip, DateTime fimAnoLetivo, Func<ManchaHoraria, string> necessidadeUntis = null) {
      // Everything from reading the current rows to persisting runs inside this lock. This keeps
      // IdHorario allocation from the snapshot and the write as one unit relative to other code
      // that takes the same lock.
      lock (HorarioBaseManagerService.LockIdHorario)
      {
        // Closed schedules are loaded at most once, and only when a step below needs them (see
        // fechosLazy).
        List<ManchaHoraria> fechos = null;

        // TipoEvento "2" marks cargo rows. Every other type is treated as a class row.
        var atuais = HorarioBaseManagerService.GetAtuais(anoLetivo);
        var atuaisAulas = atuais.Where(x => x.TipoEvento != "2").ToList();
        var atuaisCargos = atuais.Where(x => x.TipoEvento == "2").ToList();
        // The allocator is seeded with all current rows, cargos included, so new IdHorario values
        // are resolved against the whole stored year.
        var alocadorIdHorario = new HorarioBaseManagerService.AlocadorIdHorario(anoLetivo, atuais);

        // Inherited need groups are applied first. AplicarNecessidadesUntis then overrides them
        // only where Untis yields a single group, because it never writes null.
        HerdarGruposNecessidade(registosAulas, atuaisAulas);
        if (necessidadeUntis != null) {
          AplicarNecessidadesUntis(registosAulas, necessidadeUntis);
        }

        Func<List<ManchaHoraria>> fechosLazy = () => fechos ?? (fechos = HorarioBaseManagerService.GetFechos(anoLetivo));

        var continuacoes = ManchaHorariaAnoLetivo.SubstituicoesGeracao.Continuacoes(registosAulas);
        // Filtering only runs when there are continuations, so the closed schedules are not loaded
        // otherwise.
        if (continuacoes.Any())
          continuacoes = FiltrarContinuacoes(continuacoes, atuaisAulas, fechosLazy());

        ManchaHorariaAnoLetivo.SubstituicoesGeracao.MarcarContinuacoes(continuacoes, registosAulas, atuaisAulas,
          m => alocadorIdHorario.TryResolve(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, false, null, null));

        var terminadasPorTransferencia = ManchaHorariaAnoLetivo.SubstituicoesGeracao.AcabadasPorTransferencia(
          registosAulas, continuacoes, DateTime.Today, fimAnoLetivo);
        // Rows whose schedules must close through a transfer are removed from the incoming set.
        // Stored rows that only they matched then count as absent in EncontrarAulasAusentes and
        // are deleted.
        if (terminadasPorTransferencia.Any())
        {
          var sair = ManchaHorariaAnoLetivo.SubstituicoesGeracao.HorariosAFechar(
            terminadasPorTransferencia, atuais, fechosLazy(), HorarioBaseManagerService.GetIdsHorarioConhecidosDaAgse);
          if (sair.Any())
            registosAulas = registosAulas.Where(r => !sair.Contains(r)).ToList();
        }

        var aulas = AlteracoesAulas(registosAulas, atuaisAulas, alocadorIdHorario, continuacoes);
        // Ids already marked for deletion by AlteracoesAulas are excluded, so the absence pass
        // never adds the same row to ToDelete twice.
        var jaTratados = new HashSet<int>(aulas.ToDelete.Select(x => x.Id));
        aulas.ToDelete.AddRange(EncontrarAulasAusentes(atuaisAulas, registosAulas, jaTratados));

        // Cargos are placed against the classes as they will be after this run (kept current rows
        // plus rows to save), not against the stored state.
        var cargos = AlteracoesCargos(cargosCrus, atuaisCargos, AulasQueFicam(atuaisAulas, aulas), alocadorIdHorario, lookupEscolaAgrupamentoCargos);

        Persistir(atuais, aulas, cargos, user, ip);

        return atuais;
      }
    }

    //Aulas atuais que deixaram de vir na importação
    internal static List<ManchaHoraria> EncontrarAulasAusentes(List<ManchaHoraria> atuaisAulas, List<ManchaHoraria> registosAulas, HashSet<int> idsJaTratados) {
      // A current class is absent when no incoming row shares its identity key, school and
      // recruitment group, and it was not already deleted. AlteracoesAulas only compares identity
      // groups that appear in the import, so this pass handles groups that vanished entirely.
      var chavesNovos = new HashSet<string>(registosAulas.Select(GetChaveAusencia));
      return atuaisAulas.Where(x => !idsJaTratados.Contains(x.Id) && !chavesNovos.Contains(GetChaveAusencia(x))).ToList();
    }

    static string GetChaveAusencia(ManchaHoraria m) => string.Join("#", HorarioBaseManagerService.GetChaveIdentidade(m), m.IdEscola, m.GrupoRecrutamento);

    //Situações em que a opção não é apanhada para o untis mas atribuição é feita com sucesso, por isso oor cada horário atribuído devemos ver se o horário gravado partilha do GrupoNecessidade
    internal static void HerdarGruposNecessidade(List<ManchaHoraria> registosAulas, List<ManchaHoraria> atuaisAulas) {
      // Only unassigned stored rows (vacancies) can lend a need group. With none, nothing can be
      // inherited.
      var referencia = atuaisAulas.Where(x => !x.DocenteAtribuido).ToList();
      if (!referencia.Any())
        return;
      var referenciaPorTurmaDisciplina = referencia.ToLookup(GetChaveNecessidadeTurmaDisciplina);
      var referenciaSemTurno = referencia.ToLookup(GetChaveNecessidadeSemTurno);

      // Only unassigned incoming rows are completed. The exact key includes Turno. When nothing
      // matches it, the key without Turno is used, and the group is set only if that set has a
      // single value.
      foreach (var registo in registosAulas.Where(x => !x.DocenteAtribuido)) {
        var mesmoSlot = referenciaPorTurmaDisciplina[GetChaveNecessidadeTurmaDisciplina(registo)].ToList();
        if (!mesmoSlot.Any()) {
          var chave = GetChaveNecessidadeSemTurno(registo);
          if (TryGrupoNecessidadeUnico(referenciaSemTurno[chave], out var soParaTurma))
            registo.GrupoNecessidade = soParaTurma;
          continue;
        }

        // When the same slot has several distinct groups, the candidates are narrowed to rows with
        // the same identity key. If that is still ambiguous, unico stays null and the row's group
        // is cleared at the next assignment.
        if (!TryGrupoNecessidadeUnico(mesmoSlot, out var unico)) {
          var chaveSlot = HorarioBaseManagerService.GetChaveIdentidade(registo);
          TryGrupoNecessidadeUnico(mesmoSlot.Where(x => HorarioBaseManagerService.GetChaveIdentidade(x) == chaveSlot), out unico);
        }

        registo.GrupoNecessidade = unico;
      }
    }

    //Untis não diz mas quais são as manchas horarias das turmas que SEM opção e por isso obter esta informação deve ser feita artificialmente
    internal static Func<ManchaHoraria, string> NecessidadesDoUntis(Dictionary<InovarMais.Core.Shared.AppItem, List<TuploAula>> aulasPorApp, string nifEscola) {
      // Lessons with a blank ProfessorIn, or one equal to the school NIF, are discarded. The rest
      // are grouped per slot, collecting the distinct ProfessorIn values. The day number is
      // shifted by one in the same way IdDia is built in this file, so both sides produce the same
      // key text.
      var porSlot = aulasPorApp.Where(kv => kv.Value != null)
        .SelectMany(kv => kv.Value.Select(a => new { App = kv.Key, Aula = a }))
        .Where(x => !string.IsNullOrWhiteSpace(x.Aula.ProfessorIn) && x.Aula.ProfessorIn != nifEscola)
        .GroupBy(x => ChaveSlotUntis((int)x.App, x.Aula.TurmaOut, x.Aula.DisciplinaOut, x.Aula.ProfessorOut, ((int)x.Aula.Dia + 1).ToString(), x.Aula.HoraInicio, x.Aula.HoraTermo, x.Aula.Turno))
        .ToDictionary(g => g.Key, g => g.Select(x => x.Aula.ProfessorIn).Distinct().ToList());
      // The row's own turno is tried first, then turno 0. A group is returned only when the slot
      // has exactly one distinct value. For example, a slot with values "A" and "B" yields null,
      // and the row keeps its current group.
      return m => {
        if (!porSlot.TryGetValue(ChaveSlotUntis(m.AppItem, m.FK_Turma, m.FK_Disciplina, m.FK_Professor, m.IdDia, m.HoraInicio, m.HoraFim, m.Turno), out var grupos) &&
            !porSlot.TryGetValue(ChaveSlotUntis(m.AppItem, m.FK_Turma, m.FK_Disciplina, m.FK_Professor, m.IdDia, m.HoraInicio, m.HoraFim, 0), out grupos))
          return null;
        return grupos.Count == 1 ? grupos[0] : null;
      };
    }

    /// <summary>
    /// The field order must match in both callers in NecessidadesDoUntis, otherwise lookups
    /// silently miss.
    /// </summary>
    static string ChaveSlotUntis(int app, int turma, int disciplina, int professor, string idDia, string horaInicio, string horaFim, int turno) =>
      string.Join("#", app, turma, disciplina, professor, idDia, horaInicio, horaFim, turno);

    //Untis não diz mas quais são as opções das turmas que SEM opção e por isso obter esta informação deve ser feita artificialmente
    internal static void AplicarNecessidadesUntis(List<ManchaHoraria> registosAulas, Func<ManchaHoraria, string> necessidadeUntis) {
      foreach (var registo in registosAulas.Where(x => !x.DocenteAtribuido)) {
        var necessidade = necessidadeUntis(registo);
        if (necessidade != null)
          registo.GrupoNecessidade = necessidade;
      }
    }

    //devolve falso quando não existe exatamente um valor dentro das referências agrupadas
    static bool TryGrupoNecessidadeUnico(IEnumerable<ManchaHoraria> manchas, out string grupo) {
      // Blank groups count as null, and Take(2) is enough to tell zero, one or many values. For
      // example, "A", "" and "A" give {"A", null}, which is two values and therefore not unique. A
      // set with only blank groups returns true with null.
      var valores = manchas.Select(x => string.IsNullOrEmpty(x.GrupoNecessidade) ? null : x.GrupoNecessidade).Distinct().Take(2).ToList();
      grupo = valores.Count == 1 ? valores[0] : null;
      return valores.Count == 1;
    }
    //Caraterização das chaves para ajudar a determinar se algo foi alterado ou não em relação a calendarizações anteriores
    static string GetChaveNecessidadeTurmaDisciplina(ManchaHoraria m) => GetChaveNecessidadeSemTurno(m) + "#" + m.Turno;
    /// <summary>
    /// The key without Turno is the fallback used when no vacancy matches the turno exactly.
    /// </summary>
    static string GetChaveNecessidadeSemTurno(ManchaHoraria m) => string.Join("#", m.AnoLetivo, m.AppItem, m.IdEscola, m.FK_Turma, m.FK_Disciplina, m.FK_Professor);

    //Função base para criação das aulas, quer sejam de anos complementares
    internal static List<ManchaHoraria> ConstruirRegistosSemanaAulas(int anoLetivo, List<HorarioEvento> eventos, string nifEscola) {
      // With no events, nothing is built and no lookup is created.
      if (!eventos.Any()) return new List<ManchaHoraria>();

      var combosTurma = eventos.Select(e => Tuple.Create(e.FK_Turma, e.AplicacaoOrigem)).Distinct().ToList();
      var disciplinas = eventos.Select(e => e.FK_Disciplina).Distinct().ToList();
      var matrizes = eventos.Select(e => e.IdMatrizCurricular).Distinct().ToList();
      var turmas = eventos.Select(e => e.FK_Turma).Distinct().ToList();
      var professores = eventos.Select(e => e.FK_Professor).Distinct().ToList();

      // Each lookup is built once from the distinct values of the whole batch and then queried per
      // event inside the loop.
      var lookupEscolaAgrupamento = new EscolasAgrupamentoByTurmaLookup(combosTurma);
      var lookupCodigoTurmaME = new CodigoTurmaMeLookup(combosTurma);
      var lookupGrupoRecrutamento = new DisciplinaGrupoRecrutamentoLookup(disciplinas, combosTurma, anoLetivo);
      var lookupGrupoRecrutamentoDocente = new GrupoRecrutamentoLookup(professores);
      var lookupCodeDisciplina = new DisciplinaCodeLookup(matrizes, turmas, eventos.Select(e => e.AplicacaoOrigem).Distinct().ToList());
      var lookupHoraExtraHoraInicial = new HoraExtraAtribuidaSemanalLookup(professores);

      var registos = new List<ManchaHoraria>();

      foreach (var e in eventos) {
        // A teacher whose NIF differs from the school's is treated as assigned and gets DocenteId.
        // A row carrying the school's own NIF is an unassigned vacancy.
        var docenteExterno = e.Docente.NIF != nifEscola;

        // GrupoRecrutamento receives the teacher's single recruitment group as a deferred lookup,
        // so that query runs only if ResolverGrupoRecrutamento invokes it. IdDia comes from
        // DayOfWeek, where Sunday is 0, so a Monday event gets "2".
        var registo = new ManchaHoraria {
          AnoLetivo = anoLetivo,
          IdEscola = lookupEscolaAgrupamento.GetCodigoEscolaMISI(e.FK_Turma, e.AplicacaoOrigem),
          GrupoRecrutamento = HorarioBaseManagerService.ResolverGrupoRecrutamento(lookupGrupoRecrutamento.GetGrupoRecrutamento(e.FK_Disciplina, e.FK_Turma, e.AplicacaoOrigem), docenteExterno, () => lookupGrupoRecrutamentoDocente.GetGrupoRecrutamentoSeUnico(e.FK_Professor)),
          FK_GrupoOpcaoDisciplinar = e.FK_GrupoOpcaoDisciplinar,
          Estado = "1",
          AppItem = (int)e.AplicacaoOrigem,
          IdDia = ((int)e.Dia.DayOfWeek + 1).ToString(),
          TipoEvento = "1",
          HoraInicio = e.HoraInicio,
          HoraFim = e.HoraTermo,
          Local = e.Sala,
          FK_Disciplina = e.FK_Disciplina,
          IdDisciplina = DisciplinaCodeLookup.SemDisciplinaPorModulos(lookupCodeDisciplina.GetCodDisciplina(e.IdMatrizCurricular, e.FK_Turma, e.AplicacaoOrigem)),
          FK_Turma = e.FK_Turma,
          IdTurma = lookupCodigoTurmaME.GetCodigoTurmaME(e.FK_Turma, e.AplicacaoOrigem),
          IdRegime = "1",
          Turno = e.NumeroTurno,
          FK_Professor = e.FK_Professor,
          DocenteAtribuido = docenteExterno,
          DocenteId = docenteExterno ? e.Docente.NIF : null
        };

        // A minimum-value start date means no teacher period was given, so all teacher date fields
        // stay unset.
        if (e.Docente.Inicio > DateTime.MinValue) {
          registo.EventoDocenteInicio = e.Docente.Inicio.ToString(FormatoData);
          registo.EventoDocenteFim = e.Docente.Fim.ToString(FormatoData);
          if (docenteExterno) {
            registo.DocenteDataAtribuicao = registo.EventoDocenteInicio;
            registo.DocenteDataInicio = registo.EventoDocenteInicio;
            registo.DocenteDataFim = registo.EventoDocenteFim;
            registo.DocenteAtivo = "1";
            // A present substitution reason makes the row type "2" and stores the reason's numeric
            // value as text. Otherwise the type is "1" with no reason.
            registo.DocenteTipo = e.Docente.IdMotivoSubstituicao == null ? "1" : "2";
            registo.DocenteSubIdMotivo = e.Docente.IdMotivoSubstituicao != null ? ((int)e.Docente.IdMotivoSubstituicao).ToString() : null;
          }
        }

        // A matching approved extra hour for the same teacher, class, discipline, turno, day and
        // start switches the regime to "2" and copies the approval details.
        var horaExtra = lookupHoraExtraHoraInicial.GetHoraExtra(
          registo.FK_Professor, e.AplicacaoOrigem, registo.FK_Turma,
          registo.FK_Disciplina, registo.Turno, registo.IdDia, registo.HoraInicio);
        if (horaExtra != null)  {
          registo.IdRegime = "2";
          registo.HoraExtraDataAprovacao = horaExtra.DataAprovacao;
          registo.HoraExtraIdAprovador = horaExtra.IdAprovador;
          registo.HoraExtraNomeAprovador = horaExtra.NomeAprovador;
          registo.HoraExtraHorarioInicial = "1";
          registo.HoraExtraPrimeiraHora = horaExtra.PrimeiraHora ? "1" : "0";
        }
        registos.Add(registo);
      }

      return registos;
    }

    //Carregamento dos períodos dos cargos dos professores
    static Dictionary<int, PeriodoCargo> CarregarPeriodosCargo(IEnumerable<int> pks) {
      // Keys of zero or less and duplicates are dropped. An empty list returns an empty dictionary
      // without querying.
      var lista = pks.Where(pk => pk > 0).Distinct().ToList();
      if (!lista.Any()) return new Dictionary<int, PeriodoCargo>();
      var sql = "SELECT PK_ProfessorActividadeNaoLectiva, Inicio, Termo FROM P_ProfessorActividadesNaoLectivas WHERE PK_ProfessorActividadeNaoLectiva IN (" + string.Join(",", lista) + ")";
      return SQL.Q(BdItem.DBs, sql, SQL.EmptyParam).ToTypedList<PeriodoCargo>().ToDictionary(r => r.PK_ProfessorActividadeNaoLectiva, r => r);
    }

    //Função base para criação dos cargos domésticos (cargos que unidades orgânicas não se encarregam da distribuição) utilizado calendarização anual e semanal
    internal static List<ManchaHoraria> ConstruirCargosCrusSemana(int anoLetivo, List<HorarioEvento> eventos, out EscolasAgrupamentoByTurmaLookup lookupEscolaAgrupamento) {
      var identProfs = UtilService.DaIdentProfs(eventos.Select(e => e.FK_Professor).Distinct().ToList());

      var combosTurma = eventos.Where(e => e.FK_Turma > 0)
        .Select(e => Tuple.Create(e.FK_Turma, e.AplicacaoOrigem)).Distinct().ToList();
      // The out lookup is assigned before the empty-input return because C# requires every out
      // parameter to be set on every return path.
      lookupEscolaAgrupamento = new EscolasAgrupamentoByTurmaLookup(combosTurma);
      var lookupCodigoTurmaME = new CodigoTurmaMeLookup(combosTurma);

      if (!eventos.Any())
        return new List<ManchaHoraria>();

      var periodos = CarregarPeriodosCargo(eventos.Select(e => e.FK_ProfessorActividadeNaoLectiva));

      var registos = new List<ManchaHoraria>();
      foreach (var e in eventos) {
        // Events are skipped when the teacher has no identity record or the duty has no loaded
        // period, which includes every event whose key was zero or less.
        if (!identProfs.ContainsKey(e.FK_Professor)) continue;
        if (!periodos.TryGetValue(e.FK_ProfessorActividadeNaoLectiva, out var periodo)) continue;
        var docente = identProfs[e.FK_Professor];

        // Cargo rows carry no discipline, are always assigned, and take all their dates from the
        // duty period. IdEscola and GrupoRecrutamento are left for AlteracoesCargos to fill.
        registos.Add(new ManchaHoraria {
          AnoLetivo = anoLetivo,
          Estado = "1",
          AppItem = (int)e.AplicacaoOrigem,
          IdDia = ((int)e.Dia.DayOfWeek + 1).ToString(),
          TipoEvento = "2",
          HoraInicio = e.HoraInicio,
          HoraFim = e.HoraTermo,
          Local = e.Sala,
          FK_Disciplina = 0,
          IdDisciplina = "",
          FK_Turma = e.FK_Turma > 0 ? e.FK_Turma : 0,
          IdTurma = e.FK_Turma > 0 ? lookupCodigoTurmaME.GetCodigoTurmaME(e.FK_Turma, e.AplicacaoOrigem) : "",
          IdRegime = "1",
          FK_Professor = e.FK_Professor,
          DocenteAtribuido = true,
          DocenteId = docente.NumeroContribuinte,
          FK_ProfessorActividadeNaoLectiva = e.FK_ProfessorActividadeNaoLectiva,
          EventoDocenteInicio = periodo.Inicio.ToString(FormatoData),
          EventoDocenteFim = periodo.Termo.ToString(FormatoData),
          DocenteDataAtribuicao = periodo.Inicio.ToString(FormatoData),
          DocenteDataInicio = periodo.Inicio.ToString(FormatoData),
          DocenteDataFim = periodo.Termo.ToString(FormatoData),
          DocenteAtivo = "1",
          DocenteTipo = "1"
        });
      }

      return registos;
    }

    //Falhas para arranque de anos são inseridos na BD de logs
    internal static void RegistarErro(int anoLetivo, string user, string ip, Exception ex, string operacao) {
      try {
        var mensagem = ex.ToString();
        // The text is cut to its first 1000 characters before insertion.
        if (mensagem.Length > 1000) mensagem = mensagem.Substring(0, 1000);
        using (var conn = DBFactory.OpenDbConnection()) {
          conn.Insert(new ManchaHorariaLog {
            IdHorario = "",
            AnoLetivo = anoLetivo,
            IdEscola = "",
            GrupoRecrutamento = "",
            AppItem = null,
            FK_Turma = null,
            FK_Disciplina = null,
            FK_Professor = null,
            Operacao = operacao,
            Mensagem = mensagem,
            CreatedOn = DateTime.Now,
            CreatedBy = UtilService.BuildBySubSonic(user, ip, 250)
          });
        }
      }
      catch {
        //Nunca pode falhar por isto
      }
    }

    //Escrita na BD do resultado do calculo
    static void Persistir(List<ManchaHoraria> atuais, AlteracoesManchaHoraria aulas, AlteracoesManchaHoraria cargos, string user, string ip) {
      var toSave = aulas.ToSave.Concat(cargos.ToSave).ToList();
      var toDelete = aulas.ToDelete.Concat(cargos.ToDelete).ToList();

      // When there is nothing to save or delete, persistence is skipped entirely.
      if (!toSave.Any() && !toDelete.Any())
        return;

      // Ids of rows being deleted are passed along with the rows to save and the current rows.
      var toSaveDatasAgregadas = HorarioBaseManagerService.AplicarDatasAgregadas(toSave, atuais, new HashSet<int>(toDelete.Select(x => x.Id)));
      HorarioBaseManagerService.RecriarEPersistir(atuais, toSave, toDelete, user, ip, "GeracaoAnoLetivo", toSaveDatasAgregadas);
    }

    //Filtra continuações que não passam aos calendarizar 
    internal static Dictionary<ManchaHoraria, ManchaHoraria> FiltrarContinuacoes(Dictionary<ManchaHoraria, ManchaHoraria> continuacoes, List<ManchaHoraria> atuaisAulas, List<ManchaHoraria> fechos) {
      // The map links a row to the row it continues. The same instance is returned when the map is
      // empty.
      if (!continuacoes.Any()) return continuacoes;
      var identidadesDosHorarios = new HashSet<string>(atuaisAulas.Select(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave));
      var fechados = new HashSet<string>(fechos.Select(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave));

      // Counts how many links can be followed from a row, capped at 10 so a cyclic map cannot loop
      // forever.
      Func<ManchaHoraria, int> profundidade = m => { var n = 0; while (n < 10 && continuacoes.TryGetValue(m, out var proximo)) { m = proximo; n++; } return n; };

      var filtradas = new Dictionary<ManchaHoraria, ManchaHoraria>();
      // Keys are processed from shortest to longest chain, so a link's target has already been
      // resolved when it is itself a key. For example, with A→B and B→C, B maps to C first, then A
      // maps straight to C. A link is kept when its final target is a current class or is not
      // among the closed schedules.
      foreach (var kv in continuacoes.OrderBy(x => profundidade(x.Key))) {
        if (!filtradas.TryGetValue(kv.Value, out var destino)) destino = kv.Value;
        var chave = ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave(destino);
        if (identidadesDosHorarios.Contains(chave) || !fechados.Contains(chave))
          filtradas[kv.Key] = destino;
      }

      return filtradas;
    }

    //Algoritmo de decisão relativamente às aulas para identificação do que criar, remover ou editar
    internal static AlteracoesManchaHoraria AlteracoesAulas(List<ManchaHoraria> registosAulas, List<ManchaHoraria> atuaisAulas, HorarioBaseManagerService.AlocadorIdHorario alocador, Dictionary<ManchaHoraria, ManchaHoraria> continuacoes = null) {
      // Current classes are grouped by the same identity tuple used for incoming rows further
      // down, so each incoming group is compared only with its own stored rows.
      var atuaisPorIdentidade = atuaisAulas.ToLookup(x => Tuple.Create(x.AnoLetivo, x.IdEscola, x.GrupoRecrutamento ?? "", x.AppItem, x.FK_Turma, x.FK_Disciplina));

      // Collects schedules that mix assigned and unassigned rows. Their unassigned rows are mapped
      // from key to IdHorario, so a matching incoming vacancy keeps the first such schedule
      // instead of getting one from the allocator.
      var vagasColocadas = atuaisAulas
        .GroupBy(x => x.IdHorario)
        .Where(g => g.Any(x => x.DocenteAtribuido) && g.Any(x => !x.DocenteAtribuido))
        .SelectMany(g => g.Where(x => !x.DocenteAtribuido))
        .ToLookup(x => ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave(x), x => x.IdHorario);

      Func<ManchaHoraria, string> resolverBase = m =>
        !m.DocenteAtribuido && vagasColocadas.Contains(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave(m))
          ? vagasColocadas[ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave(m)].First()
          : alocador.Resolve(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, m.DocenteAtribuido, m.GrupoNecessidade, m.DocenteTipo == "2", m.DocenteSubIdMotivo);

      // Current IdHorario per continuation key. When several rows share a key, the first one wins.
      var horarioAtual = atuaisAulas.GroupBy(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave)
        .ToDictionary(g => g.Key, g => g.First().IdHorario);

      var continuas = continuacoes ?? new Dictionary<ManchaHoraria, ManchaHoraria>();
      Func<ManchaHoraria, int, string> doDocente = (m, professor) => string.Join("#", m.IdEscola, m.GrupoRecrutamento ?? "", professor);
      // Teachers (school, group, professor) that already have regular assigned rows of their own,
      // excluding substitution type "2" and continuing rows.
      var comLinhasProprias = new HashSet<string>(
        registosAulas.Where(m => m.DocenteAtribuido && m.DocenteTipo != "2" && !continuas.ContainsKey(m))
          .Select(m => doDocente(m, m.FK_Professor)));
      // For teachers without their own rows, one continuing row is chosen per teacher. Rows
      // without a titular come first, then the ordinal order of their key decides.
      var linhaQueContinua = continuas.Keys
        .Where(d => !comLinhasProprias.Contains(doDocente(d, d.FK_Professor)))
        .GroupBy(d => doDocente(d, d.FK_Professor)).ToDictionary(
          g => g.Key,
          g => g.OrderBy(d => d.FK_ProfessorTitular.HasValue ? 1 : 0)
            .ThenBy(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave, StringComparer.Ordinal).First());
      var emCurso = new HashSet<ManchaHoraria>();

      // Both functions are declared before they are assigned so that each lambda can call the
      // other.
      Func<ManchaHoraria, string> destino = null;
      Func<ManchaHoraria, string> resolverIdHorario = null;

      // A target with no titular and an existing schedule for its key reuses that schedule.
      // Otherwise it is resolved recursively.
      destino = raiz => (!raiz.FK_ProfessorTitular.HasValue && horarioAtual.TryGetValue(ManchaHorariaAnoLetivo.SubstituicoesGeracao.Chave(raiz), out var existente))
        ? existente
        : resolverIdHorario(raiz);

      resolverIdHorario = m => {
        // A continuing row takes its target's schedule, through ResolveNaVaga when it has no
        // titular or ResolveContinuacao when it has one.
        if (continuas.TryGetValue(m, out var parcial)) {
          return !m.FK_ProfessorTitular.HasValue
            ? alocador.ResolveNaVaga(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, destino(parcial))
            : alocador.ResolveContinuacao(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, m.FK_ProfessorTitular.Value, destino(parcial));
        }

        // A substitute whose titular has a continuing line is linked to that line's schedule.
        // emCurso.Add is evaluated last and succeeds only on the first visit of a row, so a
        // repeated or re-entrant call falls through to the plain substitution branch.
        if (m.FK_ProfessorTitular.HasValue && linhaQueContinua.TryGetValue(doDocente(m, m.FK_ProfessorTitular.Value), out var parcialFinal) && emCurso.Add(m))
          return alocador.ResolveSubstituicaoTotal(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, m.DocenteSubIdMotivo, m.FK_ProfessorTitular.Value, resolverIdHorario(parcialFinal));

        return m.FK_ProfessorTitular.HasValue
          ? alocador.ResolveSubstituicaoTotal(m.IdEscola, m.GrupoRecrutamento, m.FK_Professor, m.DocenteSubIdMotivo, m.FK_ProfessorTitular.Value, null)
          : resolverBase(m);
      };

      var toSave = new List<ManchaHoraria>();
      var toDelete = new List<ManchaHoraria>();
      // Each incoming identity group is compared with the stored rows of the same identity.
      // Compare receives the resolver so new rows get their IdHorario.
      foreach (var gruposDaTurmaDisciplina in registosAulas.GroupBy(x => Tuple.Create(x.AnoLetivo, x.IdEscola, x.GrupoRecrutamento ?? "", x.AppItem, x.FK_Turma, x.FK_Disciplina))) {
        var existente = atuaisPorIdentidade[gruposDaTurmaDisciplina.Key];
        var comparar = HorarioBaseManagerService.Compare(gruposDaTurmaDisciplina.ToList(), existente.ToList(), resolverIdHorario);

        if (comparar.Item1.Any()) toSave.AddRange(comparar.Item1);
        if (comparar.Item2.Any()) toDelete.AddRange(comparar.Item2);
      }

      return new AlteracoesManchaHoraria { ToSave = toSave, ToDelete = toDelete };
    }

    //Algoritmo de decisão relativamente aos cargos domésticos para identificação do que criar, remover ou editar, o sistema lê os cargos que todos os docentes tem atribuido no sistema SIGE
    //e atribui onde faz mais sentido (turmas, ou grupos de turmas, ou sede)
    internal static AlteracoesManchaHoraria AlteracoesCargos(List<ManchaHoraria> cargosCrus, List<ManchaHoraria> atuaisCargos, List<ManchaHoraria> aulasQueFicam, HorarioBaseManagerService.AlocadorIdHorario alocador, EscolasAgrupamentoByTurmaLookup lookupEscolaAgrupamento) {
      var novos = new List<ManchaHoraria>();
      // Only classes without a titular can host a cargo. Substitution rows in which another
      // teacher is titular are excluded.
      var docentesAulas = aulasQueFicam.Where(x => !x.FK_ProfessorTitular.HasValue).ToList();
      var docentesAulasPorProfessor = docentesAulas.ToLookup(x => x.FK_Professor);

      var horariosComAulasComGrupo = new HashSet<string>(docentesAulas.Where(HorarioBaseManagerService.HorarioComGrupoDoDocente).Select(x => x.IdHorario));
      // A stored cargo keeps its placement only when its schedule still holds one of the teacher's
      // qualifying classes. Duplicates by key keep the first.
      var atuaisPorIdentidade = atuaisCargos.Where(x => horariosComAulasComGrupo.Contains(x.IdHorario)).GroupBy(GetChaveIdentidadeCargo).ToDictionary(g => g.Key, g => g.First());

      HashSet<int> comTurma = null;
      string sede = null;
      GrupoRecrutamentoLookup lookupGrupoRecrutamentoDocente = null;

      // Cargos tied to a class are handled first. Once placed, they join novos and can host the
      // same teacher's cargos that have no class.
      foreach (var cru in cargosCrus.OrderBy(x => x.FK_Turma > 0 ? 0 : 1)) {
        if (atuaisPorIdentidade.TryGetValue(GetChaveIdentidadeCargo(cru), out var existente)) {
          cru.IdEscola = existente.IdEscola;
          cru.GrupoRecrutamento = existente.GrupoRecrutamento;
          cru.IdHorario = existente.IdHorario;
          novos.Add(cru);
          continue;
        }

        int? idTurma = cru.FK_Turma > 0 ? cru.FK_Turma : null;
        // The candidate hosts are the teacher's remaining classes plus the cargos already placed
        // in this loop.
        var doDocente = docentesAulasPorProfessor[cru.FK_Professor].Concat(novos.Where(x => x.FK_Professor == cru.FK_Professor));
        var destino = DestinoDoCargo(doDocente, idTurma);

        string idHorario;
        if (destino != null) {
          cru.IdEscola = destino.IdEscola;
          cru.GrupoRecrutamento = destino.GrupoRecrutamento;
          idHorario = destino.IdHorario;
        }
        else {
          // With no host, a cargo tied to a class goes to that class's school. A cargo without a
          // class is skipped when its teacher has any class-linked cargo; otherwise it goes to the
          // head school, which is queried once and cached in sede.
          if (idTurma.HasValue) {
            cru.IdEscola = lookupEscolaAgrupamento.GetCodigoEscolaMISI(idTurma.Value, (InovarMais.Core.Shared.AppItem)cru.AppItem);
          }
          else {
            //cargos sem turma vão para a unidade orgânica do docente, exceção: docentes com cargo com turma vão todos para a sede.
            comTurma = comTurma ?? GetProfessoresComCargoComTurma(cru.AnoLetivo, cargosCrus);
            if (comTurma.Contains(cru.FK_Professor))
              continue;
            cru.IdEscola = sede = sede ?? GetCodigoEscolaSede();
          }

          // Cargos with no resolvable school, such as when EscolaSede returns "", are not created.
          if (string.IsNullOrEmpty(cru.IdEscola))
            continue;

          lookupGrupoRecrutamentoDocente = lookupGrupoRecrutamentoDocente ?? new GrupoRecrutamentoLookup(cargosCrus.Select(x => x.FK_Professor).Distinct());
          var primeiroGrupo = lookupGrupoRecrutamentoDocente.GetPrimeiroGrupo(cru.FK_Professor);
          // A teacher without any recruitment group cannot be given a schedule, so the cargo is
          // skipped.
          if (primeiroGrupo == "")
            continue;
          cru.GrupoRecrutamento = primeiroGrupo;

          idHorario = alocador.Resolve(cru.IdEscola, cru.GrupoRecrutamento, cru.FK_Professor, true, null, false, null);
        }

        cru.IdHorario = idHorario;
        novos.Add(cru);
      }

      // With nothing placed, no deletions are returned either, so the current cargo rows are left
      // untouched.
      if (!novos.Any())
        return new AlteracoesManchaHoraria();

      // IdHorario is already set on every placed cargo, so the resolver simply returns it.
      var comparar = CompareCargos(novos, atuaisCargos, m => m.IdHorario);
      return new AlteracoesManchaHoraria { ToSave = comparar.Item1, ToDelete = comparar.Item2 };
    }

    //Escolhe a mancha do docente onde associar o cargo
    internal static ManchaHoraria DestinoDoCargo(IEnumerable<ManchaHoraria> doDocente, int? idTurma) => doDocente
      .OrderBy(x => HorarioBaseManagerService.HorarioComGrupoDoDocente(x) ? 0 : 1)
      .ThenBy(x => idTurma.HasValue && x.FK_Turma == idTurma.Value ? 0 : 1)
      .ThenBy(x => x.DocenteAtribuido && x.DocenteTipo == "2" ? 1 : 0)
      .ThenBy(x => x.IdHorario)
      .FirstOrDefault();

    //aulas atuais que não foram apagadas, mais as aulas a gravar
    static List<ManchaHoraria> AulasQueFicam(List<ManchaHoraria> atuaisAulas, AlteracoesManchaHoraria alteracoesAulas) {
      // Current classes not being deleted, plus the rows about to be saved.
      var apagadas = new HashSet<int>(alteracoesAulas.ToDelete.Select(x => x.Id));
      return atuaisAulas.Where(x => !apagadas.Contains(x.Id)).Concat(alteracoesAulas.ToSave).ToList();
    }

    //descobre os docentes que têm algum cargo associado a uma turma
    static HashSet<int> GetProfessoresComCargoComTurma(int anoLetivo, List<ManchaHoraria> cargosCrus) {
      // Joins teachers with a class-linked cargo in this batch to those stored with one for the
      // year. A teacher appearing in either source ends up in the set.
      var professores = new HashSet<int>(cargosCrus.Where(x => x.FK_Turma > 0).Select(x => x.FK_Professor));
      var sql = "select distinct FK_Professor from P_ProfessorActividadesNaoLectivas where AnoLectivo = " + anoLetivo + " and FK_Turma > 0 and FK_Professor in (" + string.Join(",", cargosCrus.Select(x => x.FK_Professor).Distinct()) + ")";
      professores.UnionWith(SQL.Q(BdItem.DBs, sql, SQL.EmptyParam).Rows.Cast<DataRow>().Select(r => r[0].ToString().ToInt()));
      return professores;
    }

    //(Para docentes com cargo atribuido na sede que não está ligados a turmas ou subconjunto de turmas)
    static string GetCodigoEscolaSede() {
      // Each school yields its code, whether it points to a head school, and whether it is active.
      var escolas = SQL.Q(BdItem.D, "select CodigoEscolaMISI, case when isnull(Fk_EscolaSede, 0) <> 0 then 1 else 0 end Sede, case when Activa = 1 then 1 else 0 end Ativa from D_EscolasAgrupamento", SQL.EmptyParam).Rows.Cast<DataRow>()
        .Select(r => Tuple.Create(Convert.ToString(r["CodigoEscolaMISI"]), Convert.ToInt32(r["Sede"]) == 1, Convert.ToInt32(r["Ativa"]) == 1));
      return EscolaSede(escolas);
    }

    /// <summary>
    /// Among active schools, the first one flagged as head wins. Otherwise a single active school
    /// is used. For example, two active schools with no flag give "".
    /// </summary>
    internal static string EscolaSede(IEnumerable<Tuple<string, bool, bool>> escolas) {
      var ativas = escolas.Where(e => e.Item3).ToList();
      var sede = ativas.FirstOrDefault(e => e.Item2);
      if (sede != null) return sede.Item1 ?? "";
      return ativas.Count == 1 ? (ativas[0].Item1 ?? "") : "";
    }

    //Determinação em Delete Insert Keep no que toca a cargos nas várias combinações possíveis
    static Tuple<List<ManchaHoraria>, List<ManchaHoraria>> CompareCargos(
       List<ManchaHoraria> novos, List<ManchaHoraria> existentes, Func<ManchaHoraria, string> resolverIdHorario) {
      // Stored cargos are queued per identity key, so duplicates are consumed in order.
      var filasExistentes = new Dictionary<string, Queue<ManchaHoraria>>();
      foreach (var e in existentes) {
        var chave = GetChaveIdentidadeCargo(e);
        if (!filasExistentes.TryGetValue(chave, out var fila)) { fila = new Queue<ManchaHoraria>(); filasExistentes[chave] = fila; }
        fila.Enqueue(e);
      }

      var toSave = new List<ManchaHoraria>();
      var toDelete = new List<ManchaHoraria>();

      // A matched pair is left alone when unchanged. When the event or schedule differs, the old
      // row is deleted and the new one saved. An unmatched new cargo is simply saved.
      foreach (var n in novos) {
        var chave = GetChaveIdentidadeCargo(n);
        if (filasExistentes.TryGetValue(chave, out var fila) && fila.Count > 0) {
          var e = fila.Dequeue();
          if (HorarioBaseManagerService.EventoMudou(e, n) || e.IdHorario != resolverIdHorario(n)) {
            n.IdHorario = resolverIdHorario(n);
            toSave.Add(n);
            toDelete.Add(e);
          }
        }
        else {
          n.IdHorario = resolverIdHorario(n);
          toSave.Add(n);
        }
      }

      // Stored cargos left unmatched are deleted. For example, two stored rows with one key and
      // one new row leave the second stored row for deletion.
      toDelete.AddRange(filasExistentes.Values.SelectMany(fila => fila));
      return Tuple.Create(toSave, toDelete);
    }

    //Chave de identidade de um cargo
    static string GetChaveIdentidadeCargo(ManchaHoraria m) => string.Join("#", m.AnoLetivo, m.AppItem, m.FK_ProfessorActividadeNaoLectiva, m.IdDia, m.HoraInicio, m.HoraFim);
  }
}
