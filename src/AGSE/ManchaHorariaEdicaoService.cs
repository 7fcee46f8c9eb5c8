using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Mappers;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal.IdentOrmModel;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static InovarMais.Core.SQL;


namespace galnevex.Integrations.AGSE
{
    /// <summary>
    /// ManchaHorariaEdicaoService.
    /// Camada de serviço para o ecrã de gestão manual da mancha horária (CRUD de
    /// edição da pré-carga).
    /// </summary>
    public class ManchaHorariaEdicaoService
    {
        /// <summary>
        /// Get. Obtém a mancha horária completa de uma pré-carga para edição, com os
        /// nomes legíveis já resolvidos (turmas, disciplinas e, nos eventos de
        /// atividade não-letiva, o nome do cargo).
        /// </summary>
        public static Result<ManchaHorariaCompleta> Get(string idHorario, int anoLetivo, int app)
        {
            // Any exception ends as the same generic error, and nothing about it is returned.
            try
            {
                // Loads every current row of the year and filters in memory by IdHorario and app.
                var all = HorarioBaseManagerService.GetAtuais(anoLetivo);
                var atuais = all.Where(x => x.IdHorario == idHorario && x.AppItem == app).ToList();
                if (!atuais.Any())
                {
                    return Result<ManchaHorariaCompleta>.FromError("Mancha horária não encontrada.");
                }

                // O cabeçalho (docente, estado) é comum a todos os eventos da pré-carga,
                // por isso basta lê-lo do primeiro evento encontrado
                var cab = atuais[0];

                var idsTurma = atuais.Select(x => x.FK_Turma).Distinct().ToList();
                var idsDisciplina = atuais.Select(x => x.FK_Disciplina).Distinct().ToList();

                // Name lookups run once for all ids. A missing turma or cargo gets an empty name.
                var nomesTurmas = InovarServices.EnsinoBasico.UtilService.HashNomesTurmas(idsTurma, true, " ", "");
                var disciplinas = InovarServices.EnsinoBasico.UtilService.HashDisciplinas(idsDisciplina);
                // Only the header teacher is looked up, since every event shares it.
                var nomesProfessores = InovarServices.EnsinoBasico.UtilService.HashNomesProfessores(new List<int> { cab.FK_Professor });

                // Cargos das atividades não-letivas, resolvidos para nome legível
                var idsCargo = atuais
                    .Where(x => x.TipoEvento == "2" && x.FK_ProfessorActividadeNaoLectiva != null)
                    .Select(x => x.FK_ProfessorActividadeNaoLectiva.Value)
                    .Distinct();
                var nomesCargos = InovarServices.EnsinoBasico.UtilService.HashActividadesNaoLectivasProfessor(idsCargo);

                EscolaService escolaSrv = new();
                // A subject missing from the catalogue takes the entry stored under key 0.
                var data = new ManchaHorariaCompleta
                {
                    IdHorario = idHorario,
                    AnoLetivo = anoLetivo,
                    AppItem = app,
                    IdEscola = cab.IdEscola,
                    Escola = escolaSrv.DaNomeEscolaMISI(cab.IdEscola.ToInt()),

                    GrupoRecrutamento = cab.GrupoRecrutamento,
                    IdDocente = cab.FK_Professor,
                    DocenteNome = nomesProfessores.Try(cab.FK_Professor, ""),
                    DocenteId = cab.DocenteId,

                    JaExportada = JaFoiExportada(idHorario, atuais),

                    // Cabeçalho de estado/docente, igual para todos os eventos nas colunas existentes no modelo
                    Estado = cab.Estado,
                    DocenteDataAtribuicao = cab.DocenteDataAtribuicao,
                    DocenteDataInicio = cab.DocenteDataInicio,
                    DocenteDataFim = cab.DocenteDataFim,
                    DocenteAtivo = cab.DocenteAtivo,
                    DocenteTipo = cab.DocenteTipo,
                    DocenteSubIdMotivo = cab.DocenteSubIdMotivo,

                    Eventos = (from r in atuais
                               let disciplina = disciplinas.ContainsKey(r.FK_Disciplina) ? disciplinas[r.FK_Disciplina] : disciplinas[0]
                               // Na não-docência (tipo 2) o nome vem do cargo resolvido, não do catálogo da disciplina
                               let nomeDisciplina = (r.TipoEvento == "2" && r.FK_ProfessorActividadeNaoLectiva != null)
                                   ? nomesCargos.Try(r.FK_ProfessorActividadeNaoLectiva.Value, "")
                                   : disciplina.NomeReduzido
                               let nomeTurma = nomesTurmas.Try(r.FK_Turma, "")
                               select new ManchaHorariaEventoV2
                               {
                                   // Exportado reflects only this row's IdExportacao. JaExportada
                                   // also looks at stored versions.
                                   Id = r.Id,
                                   IdDia = r.IdDia,
                                   HoraInicio = r.HoraInicio,
                                   HoraFim = r.HoraFim,
                                   FkTurma = r.FK_Turma,
                                   NomeTurma = nomeTurma,
                                   FkDisciplina = r.FK_Disciplina,
                                   NomeDisciplina = nomeDisciplina,
                                   // A descrição já vem pronta do lado do serviço, para os consumidores
                                   // tomarem-na diretamente; reutiliza o MontarDescricao existente
                                   Descricao = HorarioBaseService.MontarDescricao(nomeTurma, nomeDisciplina, r.Local),
                                   Turno = r.Turno,
                                   Local = r.Local,
                                   TipoEvento = r.TipoEvento,
                                   Regime = r.IdRegime,
                                   Exportado = r.IdExportacao != null,
                                   HoraExtraDataAprovacao = r.HoraExtraDataAprovacao,
                                   HoraExtraIdAprovador = r.HoraExtraIdAprovador,
                                   HoraExtraPrimeiraHora = r.HoraExtraPrimeiraHora
                               }).ToList()
                };
                return Result<ManchaHorariaCompleta>.FromOk(data);
            }
            catch
            {
                return Result<ManchaHorariaCompleta>.FromError("Não foi possível concluir a operação.");
            }
        }
        #nullable enable

        /// <summary>
        /// Guardar. Aplica as alterações manuais à mancha horária de uma pré-carga:
        /// cancela os eventos removidos, cria nova versão dos eventos existentes que
        /// foram alterados e cria os eventos novos (enviados com Id igual a zero).
        /// </summary>
        public static Result Guardar(GuardarManchaHorariaRequest request, string? user, string? ip)
        {
            // Checked before the lock, so an invalid request never waits on it.
            if (request == null || string.IsNullOrEmpty(request.IdHorario))
            {
                return Result.FromError("Pedido inválido.");
            }

            try
            {
                // Reutiliza o mesmo lock global para que as operações sobre a pré-carga
                // fiquem serializadas
                lock (HorarioBaseManagerService.LockIdHorario)
                {
                    // Read inside the lock, so no other save changes these rows between this read
                    // and the persist. Unlike Get, this is not filtered by AppItem.
                    var all = HorarioBaseManagerService.GetAtuais(request.AnoLetivo);
                    var atuais = all
                        .Where(x => x.IdHorario == request.IdHorario)
                        .ToList();
                    if (!atuais.Any())
                    {
                        return Result.FromError("Mancha horária não encontrada.");
                    }

                    // O cabeçalho (docente, estado) é comum a todos os eventos da pré-carga,
                    // por isso basta lê-lo do primeiro evento encontrado
                    var cab = atuais[0];

                    var aGravar = new List<ManchaHoraria>();
                    var cancelarExistentes = new List<ManchaHoraria>();

                    // Eliminados — cancelar a versão atual do respetivo registo, se ainda estiver ativa
                    var idsRemovidos = new HashSet<int>(request.EventosRemovidosIds ?? new List<int>());
                    // Eventos enviados no pedido (lista vazia quando não vêm preenchidos)
                    var eventos = request.Eventos ?? new List<ManchaHorariaEventoV2>();

                    // Ids not among the current rows are ignored, and repeated ids count once
                    // through the set.
                    foreach (var id in idsRemovidos)
                    {
                        var existente = atuais.FirstOrDefault(x => x.Id == id);
                        if (existente != null)
                        {
                            cancelarExistentes.Add(existente);
                        }
                    }

                    // Eventos enviados com Id > 0 (existentes): compara com a versão atual e,
                    // se houver diferenças, cria nova versão com as alterações.
                    foreach (var evento in eventos.Where(e => e.Id > 0))
                    {
                        var existente = atuais.FirstOrDefault(x => x.Id == evento.Id);
                        if (existente == null)
                        {
                            // O registo não pertence a esta pré-carga; ignora para não corromper outros dados
                            continue;
                        }

                        // Clona a versão atual para preservar o AppItem e os campos originais
                        var novaVersao = existente.Clone();
                        // Request header fields are applied too. A change only to general data
                        // therefore versions every existing event sent, while events not sent keep
                        // their old header.
                        AplicarCamposEvento(novaVersao, evento);
                        AplicarDadosGerais(novaVersao, request);

                        // Unchanged events are neither saved nor cancelled.
                        if (SaoIguais(existente, novaVersao))
                        {
                            continue;
                        }

                        // Cria nova versão: com o Id a 0 e sem dados de auditoria é gravada como
                        // novo registo; o IdExportacao é limpo porque a nova versão ainda não foi exportada
                        novaVersao.Id = 0;
                        novaVersao.CreatedOn = null;
                        novaVersao.CreatedBy = null;
                        novaVersao.ModifiedOn = null;
                        novaVersao.ModifiedBy = null;
                        novaVersao.IdExportacao = null;

                        aGravar.Add(novaVersao);
                        // The old version is cancelled in the same persist call that creates the
                        // new one.
                        cancelarExistentes.Add(existente);
                    }

                    // Eventos novos (Id == 0): resolver IdTurma e IdDisciplina antes de criar.
                    var turmasReferenciadas = eventos
                        .Where(e => e.Id == 0)
                        .Select(e => e.FkTurma)
                        .Distinct()
                        .ToList();

                    // Tuple compares by value, so Distinct removes repeated combos.
                    var combosReferenciados = eventos
                        .Where(e => e.Id == 0)
                        .Select(e => new Tuple<int, int, int>(e.FkTurma, e.FkDisciplina, e.Turno))
                        .Distinct()
                        .ToList();

                    // Chamada única com todos os IDs: devolve os mapas já indexados
                    var codigosExternos = ResolverCodigosExternos(request.AppItem,
                        turmasReferenciadas,
                        combosReferenciados);

                    // A turma or combo without an external code gets an empty IdTurma or
                    // IdDisciplina, and the event is still saved.
                    foreach (var ev in eventos.Where(e => e.Id == 0))
                    {
                        // Built from scratch, not cloned. Fields not set here or by the two
                        // Aplicar methods keep their defaults.
                        var novo = new ManchaHoraria
                        {
                            AnoLetivo = request.AnoLetivo,
                            AppItem = request.AppItem,

                            // Cabeçalho comum, copiado do primeiro evento existente
                            IdEscola = cab.IdEscola,
                            GrupoRecrutamento = cab.GrupoRecrutamento,
                            IdHorario = request.IdHorario,
                            FK_Professor = cab.FK_Professor,
                            DocenteId = cab.DocenteId,
                            DocenteAtribuido = cab.DocenteAtribuido,

                            IdTurma = codigosExternos.Turmas.Try(ev.FkTurma, ""),
                            IdDisciplina = codigosExternos.Disciplinas.Try(new Tuple<int, int, int>(ev.FkTurma, ev.FkDisciplina, ev.Turno), "")
                        };

                        AplicarCamposEvento(novo, ev);
                        AplicarDadosGerais(novo, request);

                        aGravar.Add(novo);
                    }

                    // Called even when nothing changed, with empty lists.
                    HorarioBaseManagerService.RecriarEPersistir(atuais, aGravar, cancelarExistentes, user, ip, "EdicaoManual");

                    // Ok is returned even when no event changed.
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// GetOpcoesEvento. Devolve as combinações turma/disciplina/turno que o docente
        /// leciona no ano letivo, filtradas pelo grupo de recrutamento indicado.
        /// </summary>
        public static Result<List<OpcaoTurmaDisciplina>> GetOpcoesEvento(int idDocente, int anoLetivo, string grupoRecrutamento, int app)
        {
            try
            {
                // Ofertas do docente no ano letivo, com turma, disciplina e turno
                const string sql = @"SELECT DISTINCT OC.FK_Turma FkTurma, MC.FK_Disciplina FkDisciplina, OT.Numero Turno, D.NomeExtenso NomeDisciplina
                            FROM M_OfertaProfessor OP
                            JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = OP.FK_OfertaTurno
                            JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                            JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular
                            JOIN C_Disciplina D ON D.PK_Disciplina = MC.FK_Disciplina
                            JOIN M_Turma MT ON MT.PK_Turma = OC.FK_Turma
                            WHERE OP.FK_Professor = @idDocente AND MT.AnoLectivo = @anoLetivo";

                // Parameterised read of the ministry database. DISTINCT drops repeats of the same
                // turma, disciplina, turno and name.
                var dt = Q(BdItem.Ministerio, sql, EmptyParam,
                    Parameter("idDocente", idDocente),
                    Parameter("anoLetivo", anoLetivo));

                var linhas = dt.ToTypedList<OpcaoRow>();
                if (!linhas.Any())
                {
                    return Result<List<OpcaoTurmaDisciplina>>.FromOk(new List<OpcaoTurmaDisciplina>());
                }

                // Grupo de recrutamento de cada disciplina/turma, para filtrar pelo grupo pedido
                var lookupGrupo = new DisciplinaGrupoRecrutamentoLookup(
                    linhas.Select(x => x.FkDisciplina).Distinct(),
                    linhas.Select(x => x.FkTurma).Distinct(),
                    anoLetivo);

                // The int is cast to AppItem with no range check.
                var appItem = (AppItem)app;

                // Exact string comparison, so a null grupoRecrutamento only keeps lines whose
                // group is also null.
                var filtradas = linhas
                    .Where(x => lookupGrupo.GetGrupoRecrutamento(x.FkDisciplina, x.FkTurma, appItem) == grupoRecrutamento)
                    .ToList();

                if (!filtradas.Any())
                {
                    return Result<List<OpcaoTurmaDisciplina>>.FromOk(new List<OpcaoTurmaDisciplina>());
                }

                // Resolução unificada de nomes de turma e disciplina
                var nomesTurmas = InovarServices.EnsinoBasico.UtilService.HashNomesTurmas(
                    filtradas.Select(x => x.FkTurma).Distinct(), true, " ", "");

                var opcoes = filtradas
                    .Select(x => new OpcaoTurmaDisciplina
                    {
                        FkTurma = x.FkTurma,
                        NomeTurma = nomesTurmas.Try(x.FkTurma, ""),
                        FkDisciplina = x.FkDisciplina,
                        Turno = x.Turno,
                        // A BD expõe a mesma disciplina repetida por cada turno que o professor leciona,
                        // o que dá ao utilizador duas opções quase idênticas. Quando isso acontece,
                        // a descrição do turno é um sufixo auxiliar para diferenciar a
                        // disciplina (aplicado mais abaixo quando o caso ocorre).
                        NomeDisciplina = x.NomeDisciplina
                    })
                    .ToList();

                // Atualiza NomeDisciplina com a nomenclatura do turno na descrição
                // apenas onde existem múltiplos turnos para a mesma turma e disciplina.
                var ofertasPorDisciplinaTurma = opcoes
                    .GroupBy(o => new Tuple<int, int>(o.FkTurma, o.FkDisciplina))
                    .ToDictionary(g => g.Key, g => g.Select(o => o.Turno).Distinct().Count());

                foreach (var opcao in opcoes)
                {
                    // Distinct turnos are counted, so repeated lines with the same turno don't get
                    // the suffix.
                    if (ofertasPorDisciplinaTurma[new Tuple<int, int>(opcao.FkTurma, opcao.FkDisciplina)] <= 1)
                    {
                        continue;
                    }
                    opcao.NomeDisciplina = $"{opcao.NomeDisciplina} (Turno {opcao.Turno})";
                }

                return Result<List<OpcaoTurmaDisciplina>>.FromOk(opcoes);
            }
            catch
            {
                return Result<List<OpcaoTurmaDisciplina>>.FromError("Não foi possível concluir a operação.");
            }
        }
        #nullable disable

        /// <summary>
        /// Property names are the column aliases of the GetOpcoesEvento query.
        /// </summary>
        private class OpcaoRow
        {
            public int FkTurma { get; set; }
            public int FkDisciplina { get; set; }
            public int Turno { get; set; }
            public string NomeDisciplina { get; set; }
        }

        /// <summary>
        /// Linha (turma, disciplina, turno) com o respetivo IdOfertaTurno,
        /// lida da base ministerial.
        /// </summary>
        private class OfertaTurmaDisciplinaRow
        {
            public int FkTurma { get; set; }
            public int FkDisciplina { get; set; }
            public int Turno { get; set; }
            public int IdOfertaTurno { get; set; }
        }

        /// <summary>
        /// JaFoiExportada. A pré-carga está exportada se algum dos eventos atuais tem
        /// IdExportacao preenchido ou, não sendo o caso, se alguma versão gravada do
        /// mesmo IdHorario o tiver.
        /// </summary>
        private static bool JaFoiExportada(string idHorario, List<ManchaHoraria> atuais)
        {
            // Current rows are checked first, so the query only runs when none of them was
            // exported.
            if (atuais.Any(x => x.IdExportacao != null))
            {
                return true;
            }

            // Looks at every stored row of the IdHorario, of any app, not only the current ones.
            const string sql = "SELECT TOP 1 1 FROM H_ManchaHoraria WHERE IdHorario = @idHorario AND IdExportacao IS NOT NULL";

            return Q(BdItem.Predefinida, sql, EmptyParam, Parameter("idHorario", idHorario)).Rows.Count > 0;
        }

        /// <summary>
        /// GetListasAuxiliares. Devolve as listas de escolha usadas nos campos da
        /// mancha horária: tipo de evento, regime, estado, tipo de docente, motivo de
        /// substituição e confirmação sim/não.
        /// Todas as listas têm o Value em string; os valores vêm dos mappers.
        /// </summary>
        public static Result<ManchaHorariaListasAuxiliares> GetListasAuxiliares()
        {
            try
            {
                // Keys become strings through ToString, so the client matches on text. SimNao uses
                // the same shape with "1" and "0".
                var data = new ManchaHorariaListasAuxiliares
                {
                    TiposEvento = ManchaHorariaListasMapper.GetTiposEvento().Select(kv => new NamedItem<string>(kv.Key.ToString(), kv.Value)).ToList(),
                    Regimes = ManchaHorariaListasMapper.GetRegimesEvento().Select(kv => new NamedItem<string>(kv.Key.ToString(), kv.Value)).ToList(),
                    Estados = ManchaHorariaListasMapper.GetEstados().Select(kv => new NamedItem<string>(kv.Key.ToString(), kv.Value)).ToList(),
                    TiposDocente = ManchaHorariaListasMapper.GetTiposDocente().Select(kv => new NamedItem<string>(kv.Key.ToString(), kv.Value)).ToList(),
                    Motivos = ManchaHorariaListasMapper.GetMotivos().Select(kv => new NamedItem<string>(kv.Key.ToString(), kv.Value)).ToList(),
                    SimNao = new List<NamedItem<string>>
                    {
                        new("1", "Sim"),
                        new("0", "Não")
                    }
                };
                return Result<ManchaHorariaListasAuxiliares>.FromOk(data);
            }
            catch
            {
                return Result<ManchaHorariaListasAuxiliares>.FromError("Não foi possível concluir a operação.");
            }
        }
        #nullable enable

        #region "Métodos Privados"

        /// <summary>
        /// Copia os campos do evento editado para a linha destino.
        /// </summary>
        private static void AplicarCamposEvento(ManchaHoraria destino, ManchaHorariaEventoV2 evento)
        {
            destino.IdDia = evento.IdDia;
            destino.HoraInicio = evento.HoraInicio;
            destino.HoraFim = evento.HoraFim;
            destino.FK_Turma = evento.FkTurma;
            destino.FK_Disciplina = evento.FkDisciplina;
            destino.Turno = evento.Turno;
            destino.Local = evento.Local;
            destino.TipoEvento = evento.TipoEvento;
            destino.IdRegime = evento.Regime;
            destino.HoraExtraDataAprovacao = evento.HoraExtraDataAprovacao;
            destino.HoraExtraIdAprovador = evento.HoraExtraIdAprovador;
            destino.HoraExtraPrimeiraHora = evento.HoraExtraPrimeiraHora;
        }

        /// <summary>
        /// Copia os campos gerais do docente/estado do pedido para a linha destino.
        /// </summary>
        private static void AplicarDadosGerais(ManchaHoraria destino, GuardarManchaHorariaRequest request)
        {
            // The same values go to every event saved in the request, new or versioned.
            destino.Estado = request.Estado;
            destino.DocenteDataAtribuicao = request.DocenteDataAtribuicao;
            destino.DocenteDataInicio = request.DocenteDataInicio;
            destino.DocenteDataFim = request.DocenteDataFim;
            destino.DocenteAtivo = request.DocenteAtivo;
            destino.DocenteTipo = request.DocenteTipo;
            destino.DocenteSubIdMotivo = request.DocenteSubIdMotivo;
        }

        /// <summary>
        /// Um evento só é criado como nova versão quando algo nele realmente muda.
        /// Compara apenas os campos que o utilizador pode alterar.
        /// </summary>
        private static bool SaoIguais(ManchaHoraria a, ManchaHoraria b)
        {
            // Must cover every field that AplicarCamposEvento and AplicarDadosGerais write. A
            // field left out here never produces a new version when only it changes.
            return a.IdDia == b.IdDia
                && a.HoraInicio == b.HoraInicio
                && a.HoraFim == b.HoraFim
                && a.FK_Turma == b.FK_Turma
                && a.FK_Disciplina == b.FK_Disciplina
                && a.Turno == b.Turno
                && a.Local == b.Local
                && a.TipoEvento == b.TipoEvento
                && a.IdRegime == b.IdRegime
                && a.HoraExtraDataAprovacao == b.HoraExtraDataAprovacao
                && a.HoraExtraIdAprovador == b.HoraExtraIdAprovador
                && a.HoraExtraPrimeiraHora == b.HoraExtraPrimeiraHora
                && a.Estado == b.Estado
                && a.DocenteDataAtribuicao == b.DocenteDataAtribuicao
                && a.DocenteDataInicio == b.DocenteDataInicio
                && a.DocenteDataFim == b.DocenteDataFim
                && a.DocenteAtivo == b.DocenteAtivo
                && a.DocenteTipo == b.DocenteTipo
                && a.DocenteSubIdMotivo == b.DocenteSubIdMotivo;
        }

        /// <summary>
        /// Resolve de uma só vez os códigos externos das turmas e das combinações
        /// (turma, disciplina, turno) dos eventos novos, evitando chamadas individuais.
        /// </summary>
        private static CodigosExternos ResolverCodigosExternos(int appItem, List<int> idsTurma, List<Tuple<int, int, int>> combosTurmaDisciplinaTurno)
        {
            // Both maps start empty, so callers can use Try even when nothing is resolved.
            var resultado = new CodigosExternos
            {
                Turmas = new Dictionary<int, string>(),
                Disciplinas = new Dictionary<Tuple<int, int, int>, string>()
            };

            if (!idsTurma.Any() && !combosTurmaDisciplinaTurno.Any())
            {
                return resultado;
            }

            var app = (AppItem)appItem;

            // Turmas without an external code are left out of the map.
            if (idsTurma.Any())
            {
                var lookupTurma = new CodigoTurmaMeLookup(idsTurma.Select(id => Tuple.Create(id, app)).Distinct());
                resultado.Turmas = idsTurma
                    .Select(id => new { id, cod = lookupTurma.GetCodigoTurmaME(id, app) })
                    .Where(x => !string.IsNullOrEmpty(x.cod))
                    .ToDictionary(x => x.id, x => x.cod);
            }

            if (combosTurmaDisciplinaTurno.Any())
            {
                // O código da disciplina depende do turno, não só da turma e disciplina:
                // obtém o IdOfertaTurno de cada combinação numa única consulta.

                var idsTurmaUnicos = combosTurmaDisciplinaTurno.Select(c => c.Item1).Distinct().ToList();
                var idsDisciplinaUnicos = combosTurmaDisciplinaTurno.Select(c => c.Item2).Distinct().ToList();

                // One query for all combos, with IN lists built from the int ids. It can return
                // turma and disciplina pairs not asked for, and the filter below drops them.
                string sql = @"SELECT OC.FK_Turma FkTurma, MC.FK_Disciplina FkDisciplina, OT.Numero Turno, OT.PK_OfertaTurno IdOfertaTurno FROM M_OfertaCurricular OC JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular JOIN M_OfertaTurno OT ON OT.FK_OfertaCurricular = OC.PK_OfertaCurricular WHERE OC.FK_Turma IN (" + string.Join(",", idsTurmaUnicos) + ") AND MC.FK_Disciplina IN (" + string.Join(",", idsDisciplinaUnicos) + ")";

                var linhas = Q(BdItem.Ministerio, sql, EmptyParam).ToTypedList<OfertaTurmaDisciplinaRow>();

                // Each (turma, disciplina, turno) must appear once in the result. A repeat makes
                // ToDictionary throw, which Guardar turns into its generic error.
                var idOfertaTurnoPorCombo = linhas.ToDictionary(
                    x => Tuple.Create(x.FkTurma, x.FkDisciplina, x.Turno),
                    x => x.IdOfertaTurno);

                var lookupDisciplina = new DisciplinaCodeLookupByOfertaTurno(linhas.Select(x => x.IdOfertaTurno).Distinct(), new[] { app });
                // Combos with no offer row or an empty code are left out, so the event gets an
                // empty IdDisciplina.
                resultado.Disciplinas = combosTurmaDisciplinaTurno
                    .Where(idOfertaTurnoPorCombo.ContainsKey)
                    .Select(c => new { chave = c, cod = lookupDisciplina.GetCodDisciplina(idOfertaTurnoPorCombo[c], app) })
                    .Where(x => !string.IsNullOrEmpty(x.cod))
                    .ToDictionary(x => x.chave, x => x.cod);
            }

            return resultado;
        }

        /// <summary>
        /// Códigos externos previamente resolvidos para os eventos que ainda não existem.
        /// </summary>
        private class CodigosExternos
        {
            /// <summary>
            /// Turmas is keyed by FK_Turma, and Disciplinas by (FK_Turma, FK_Disciplina, Turno).
            /// </summary>
            public Dictionary<int, string> Turmas { get; set; }
            public Dictionary<Tuple<int, int, int>, string> Disciplinas { get; set; }
        }

        #endregion
    }
}
