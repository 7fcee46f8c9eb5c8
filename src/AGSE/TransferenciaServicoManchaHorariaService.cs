/*
 * Moves the timetable rows (ManchaHoraria) of one teacher to the teachers who take over their
 * services, for one school year. Ajustar reads the year's current rows and builds two lists:
 * clones that carry the new teacher's data, and the originals they replace. It then hands both
 * lists to HorarioBaseManagerService to persist, all while holding that service's shared lock. In
 * total mode, every row of the old teacher follows the first service. In partial mode, each
 * service is matched to specific class or non-teaching rows, and each gets its own newly resolved
 * IdHorario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALIDENT;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.TransferenciaDeServico;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Services.Responses;

namespace galnevex.Integrations.AGSE
{
    public class TransferenciaServicoManchaHorariaService
    {
        /// <summary>
        /// Fixed-width year-month-day strings sort the same way ordinally as they do
        /// chronologically, which the period comparison in EncontrarManchasAula depends on.
        /// </summary>
        private const string FormatoData = "yyyy-MM-dd";

        /// <summary>
        /// Returns Ok when there is nothing to change. Any exception is logged and turned into an
        /// error Result rather than rethrown.
        /// </summary>
        public static Result Ajustar(int idProfessorAntigo, int anoLetivo, bool isSubstituicao, bool transferTotal, List<ServicosTransferir> servicos, string user, string ip)
        {
            try
            {
                // A null or empty list returns before the lock is taken or any rows are read.
                if (servicos == null || !servicos.Any())
                {
                    return Result.FromOk();
                }

                // Reading the current rows, allocating IdHorario values and persisting all happen
                // inside one lock, so two callers using this lock cannot interleave between the
                // read and the write.
                lock (HorarioBaseManagerService.LockIdHorario)
                {
                    var atuais = HorarioBaseManagerService.GetAtuais(anoLetivo);

                    // Total mode uses only the first service as the reference for every row of the
                    // old teacher; the other entries are ignored.
                    var alteracoes = transferTotal
                        ? AjustarTotal(atuais, idProfessorAntigo, isSubstituicao, servicos.First())
                        : AjustarParcial(anoLetivo, atuais, idProfessorAntigo, isSubstituicao, servicos);

                    // If no rows matched, persistence is skipped entirely.
                    if (!alteracoes.ToSave.Any() && !alteracoes.ToDelete.Any())
                    {
                        return Result.FromOk();
                    }

                    // Only the originals have meaningful ids here; the clones were reset to Id 0.
                    var idsRemovidos = new HashSet<int>(alteracoes.ToDelete.Select(x => x.Id));
                    var datasAgregadas = HorarioBaseManagerService.AplicarDatasAgregadas(alteracoes.ToSave, atuais, idsRemovidos);

                    HorarioBaseManagerService.RecriarEPersistir(atuais, alteracoes.ToSave, alteracoes.ToDelete, user, ip, "TransferenciaServico", datasAgregadas);
                }

                return Result.FromOk();
            }
            catch (Exception ex)
            {
                // The caller gets a fixed message, while the logged entry keeps the year, user, ip
                // and the exception.
                HorariosImportacaoService.RegistarErro(anoLetivo, user, ip, ex, "ErroTransferenciaServico");
                return Result.FromError("Não foi possível ajustar a mancha horária.");
            }
        }

        /// <summary>
        /// Clones every row of the old teacher with the new teacher's data. Unlike the partial
        /// path, it does not assign a new IdHorario to the clones.
        /// </summary>
        private static AlteracoesManchaHoraria AjustarTotal(List<ManchaHoraria> atuais, int idProfessorAntigo, bool isSubstituicao, ServicosTransferir referencia)
        {
            var alteracoes = new AlteracoesManchaHoraria();

            var doProfessorAntigo = atuais.Where(x => x.FK_Professor == idProfessorAntigo).ToList();
            // Without a start date, nothing is transferred, and an empty change set is returned.
            if (!doProfessorAntigo.Any() || !referencia.ApartirDe.HasValue)
            {
                return alteracoes;
            }

            var nif = ResolverNif(referencia.IDProfessorQueAssumeServico);
            var eventoDocenteInicio = referencia.ApartirDe.Value.ToString(FormatoData);
            var eventoDocenteFim = referencia.Ate.HasValue ? referencia.Ate.Value.ToString(FormatoData) : null;
            // The reason and the attribution date are only carried for substitutions; for a plain
            // transfer they stay null.
            var motivo = isSubstituicao ? referencia.Motivo.ToString() : null;
            string dataAtribuicao;

            if (!isSubstituicao || !referencia.DataAtribuicao.HasValue)
            {
                dataAtribuicao = null;
            }
            else
            {
                dataAtribuicao = referencia.DataAtribuicao.Value.ToString(FormatoData);
            }

            // Each clone and its original are added at the same position, so the two lists stay
            // paired.
            foreach (var original in doProfessorAntigo)
            {
                var clone = ClonarComNovoDocente(original, referencia.IDProfessorQueAssumeServico, nif, isSubstituicao, motivo, dataAtribuicao, eventoDocenteInicio, eventoDocenteFim);

                alteracoes.ToSave.Add(clone);
                alteracoes.ToDelete.Add(original);
            }

            return alteracoes;
        }

        /// <summary>
        /// One allocator is built from the current rows and shared across all services, so
        /// IdHorario resolution sees the ids already resolved for earlier services in this call.
        /// </summary>
        private static AlteracoesManchaHoraria AjustarParcial(int anoLetivo, List<ManchaHoraria> atuais, int idProfessorAntigo, bool isSubstituicao, List<ServicosTransferir> servicos)
        {
            var alteracoes = new AlteracoesManchaHoraria();
            var alocador = new HorarioBaseManagerService.AlocadorIdHorario(anoLetivo, atuais);

            // Services are skipped when they have no receiving teacher id above zero, no start
            // date, or are of type SemAula.
            foreach (var servico in servicos.Where(x => x.IDProfessorQueAssumeServico > 0 && x.ApartirDe.HasValue && x.Tipo != PedidoReagendamentoDestino.TipoDeServico.SemAula))
            {
                // Cargo services match non-teaching rows (TipoEvento "2"); every other type
                // matches class rows by period.
                var correspondentes = servico.Tipo == PedidoReagendamentoDestino.TipoDeServico.Cargo
                    ? EncontrarManchasCargo(atuais, idProfessorAntigo, servico)
                    : EncontrarManchasAula(atuais, idProfessorAntigo, servico);

                if (!correspondentes.Any())
                {
                    continue;
                }

                int? novoFkProfessorActividadeNaoLectiva = null;
                if (servico.Tipo == PedidoReagendamentoDestino.TipoDeServico.Cargo)
                {
                    // A cargo service needs the receiving teacher's own non-teaching activity
                    // record. If the lookup finds none, the service is skipped and the old rows
                    // stay as they are.
                    novoFkProfessorActividadeNaoLectiva = ResolverFkProfessorActividadeNaoLectivaNovo(anoLetivo, servico);
                    if (!novoFkProfessorActividadeNaoLectiva.HasValue)
                    {
                        continue;
                    }
                }

                // The first match supplies the school and recruitment group, so all rows matched
                // for this service share a single new IdHorario.
                var exemplar = correspondentes.First();

                var motivoNovo = isSubstituicao ? servico.Motivo.ToString() : null;
                var novoIdHorario = alocador.Resolve(exemplar.IdEscola, exemplar.GrupoRecrutamento, servico.IDProfessorQueAssumeServico, true, null, isSubstituicao, motivoNovo);

                var nif = ResolverNif(servico.IDProfessorQueAssumeServico);
                var eventoDocenteInicio = servico.ApartirDe.Value.ToString(FormatoData);
                var eventoDocenteFim = servico.Ate.HasValue ? servico.Ate.Value.ToString(FormatoData) : null;
                string dataAtribuicao;

                if (!isSubstituicao || !servico.DataAtribuicao.HasValue)
                {
                    dataAtribuicao = null;
                }
                else
                {
                    dataAtribuicao = servico.DataAtribuicao.Value.ToString(FormatoData);
                }

                foreach (var original in correspondentes)
                {
                    var clone = ClonarComNovoDocente(original, servico.IDProfessorQueAssumeServico, nif, isSubstituicao, motivoNovo, dataAtribuicao, eventoDocenteInicio, eventoDocenteFim);
                    // Overrides whatever IdHorario the clone copied from the original.
                    clone.IdHorario = novoIdHorario;

                    if (servico.Tipo == PedidoReagendamentoDestino.TipoDeServico.Cargo)
                    {
                        clone.FK_ProfessorActividadeNaoLectiva = novoFkProfessorActividadeNaoLectiva;
                    }

                    alteracoes.ToSave.Add(clone);
                    alteracoes.ToDelete.Add(original);
                }
            }

            return alteracoes;
        }

        /// <summary>
        /// Copies a row and detaches it from the original's id, audit fields and export id, then
        /// sets the new teacher's data. DocenteTipo becomes "2" for a substitution and "1"
        /// otherwise.
        /// </summary>
        private static ManchaHoraria ClonarComNovoDocente(ManchaHoraria original, int idProfessorNovo, string nifNovo, bool isSubstituicao, string motivo, string dataAtribuicao, string eventoDocenteInicio, string eventoDocenteFim)
        {
            var clone = original.Clone();

            clone.Id = 0;
            clone.CreatedOn = null;
            clone.CreatedBy = null;
            clone.ModifiedOn = null;
            clone.ModifiedBy = null;
            clone.IdExportacao = null;

            clone.FK_Professor = idProfessorNovo;
            clone.DocenteId = nifNovo;
            clone.DocenteAtribuido = true;
            clone.DocenteTipo = isSubstituicao ? "2" : "1";
            // The reason is assigned even when null, so a plain transfer clears any reason the
            // original carried.
            clone.DocenteSubIdMotivo = motivo;
            clone.GrupoNecessidade = null;

            // A null attribution date or end date keeps the value copied from the original instead
            // of clearing it.
            if (dataAtribuicao != null)
            {
                clone.DocenteDataAtribuicao = dataAtribuicao;
            }

            clone.EventoDocenteInicio = eventoDocenteInicio;
            if (eventoDocenteFim != null)
            {
                clone.EventoDocenteFim = eventoDocenteFim;
            }

            return clone;
        }

        /// <summary>
        /// Matches class rows of the old teacher for the same class, subject, shift and source app
        /// whose own interval contains the offer period. The row must start on or before the
        /// offer's start and end on or after its end.
        /// </summary>
        private static List<ManchaHoraria> EncontrarManchasAula(List<ManchaHoraria> atuais, int idProfessorAntigo, ServicosTransferir servico)
        {
            var periodo = ResolverPeriodoOferta(servico);
            if (periodo == null)
            {
                return new List<ManchaHoraria>();
            }

            // With ordinal comparison, a null string sorts before any other, so a null
            // DocenteDataInicio passes the start check and a null DocenteDataFim fails the end
            // check.
            return atuais.Where(x => x.TipoEvento != "2"
                && x.FK_Professor == idProfessorAntigo
                && x.FK_Turma == servico.IDTurma
                && x.FK_Disciplina == servico.IDAtividade
                && x.Turno == servico.NumeroDeTurno
                && x.AppItem == (int)servico.AplicacaoOrigem
                && string.CompareOrdinal(x.DocenteDataInicio, periodo.Inicio) <= 0
                && string.CompareOrdinal(x.DocenteDataFim, periodo.Fim) >= 0).ToList();
        }

        /// <summary>
        /// Non-teaching rows are matched by class and the old teacher's activity record only, with
        /// no date check. An id of zero or less matches nothing.
        /// </summary>
        private static List<ManchaHoraria> EncontrarManchasCargo(List<ManchaHoraria> atuais, int idProfessorAntigo, ServicosTransferir servico)
        {
            if (servico.FK_ProfessorActividadeNaoLectiva <= 0)
            {
                return new List<ManchaHoraria>();
            }

            return atuais.Where(x => x.TipoEvento == "2"
                && x.FK_Professor == idProfessorAntigo
                && x.FK_Turma == servico.IDTurma
                && x.FK_ProfessorActividadeNaoLectiva == servico.FK_ProfessorActividadeNaoLectiva).ToList();
        }

        /// <summary>
        /// Builds a lookup for just this one key and returns its Pk, or null when the lookup has no
        /// entry.
        /// </summary>
        private static int? ResolverFkProfessorActividadeNaoLectivaNovo(int anoLetivo, ServicosTransferir servico)
        {
            var chave = Tuple.Create(servico.IDProfessorQueAssumeServico, servico.IDAtividade, servico.IDTurma);

            var lookup = new ProfessorActividadeNaoLectivaLookup(anoLetivo, new List<Tuple<int, int, int>> { chave });

            var info = lookup.GetInfo(servico.IDProfessorQueAssumeServico, servico.IDAtividade, servico.IDTurma);

            return info?.Pk;
        }

        /// <summary>
        /// Reads the start and end of the service's offer. It reads from the shift table in the
        /// Identificacao database when the service comes from that app, and from the offer table
        /// otherwise. Returns null when there is no id or no row.
        /// </summary>
        private static PeriodoOferta ResolverPeriodoOferta(ServicosTransferir servico)
        {
            if (servico.IDOfertaProfessor <= 0)
            {
                return null;
            }

            var identificacao = servico.AplicacaoOrigem == AppItem.Identificacao;
            var bd = identificacao ? BdItem.Identificacao : BdItem.Oferta;
            var tabela = identificacao ? "M_ProfessorTurno" : "M_OfertaProfessor";
            var colunaPk = identificacao ? "PK_ProfessorTurno" : "PK_OfertaProfessor";

            // Only constant table and column names are interpolated here; the id goes in as a
            // parameter.
            var query = $"SELECT Inicio, Fim FROM {tabela} WHERE {colunaPk} = @id";

            var row = SQL.Q(bd, query, SQL.Parameter("id", servico.IDOfertaProfessor))
                .ToTypedList<PeriodoOfertaRow>()
                .FirstOrDefault();

            if (row == null)
            {
                return null;
            }

            // The dates are converted to FormatoData strings so they can be compared ordinally
            // with the row dates.
            return new PeriodoOferta
            {
                Inicio = row.Inicio.ToString(FormatoData),
                Fim = row.Fim.ToString(FormatoData)
            };
        }

        /// <summary>
        /// Returns the teacher's NumeroContribuinte, or null when the lookup has no entry for that
        /// id.
        /// </summary>
        private static string ResolverNif(int idProfessor)
        {
            var professores = UtilService.DaIdentProfs(new List<int> { idProfessor });
            if (!professores.ContainsKey(idProfessor))
            {
                return null;
            }

            return professores[idProfessor].NumeroContribuinte;
        }

        /// <summary>
        /// Change set for one call; ToSave and ToDelete are filled in pairs.
        /// </summary>
        private class AlteracoesManchaHoraria
        {
            public List<ManchaHoraria> ToSave { get; } = new List<ManchaHoraria>();
            public List<ManchaHoraria> ToDelete { get; } = new List<ManchaHoraria>();
        }

        /// <summary>
        /// Offer period as FormatoData strings, ready for ordinal comparison.
        /// </summary>
        private class PeriodoOferta
        {
            public string Inicio { get; set; }
            public string Fim { get; set; }
        }

        /// <summary>
        /// Typed shape of the Inicio/Fim row returned by the offer query.
        /// </summary>
        private class PeriodoOfertaRow
        {
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
        }
    }
}
