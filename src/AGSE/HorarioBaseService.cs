/*
 * Builds a compact summary list of the current schedules for a school year. GetHorariosResumo
 * loads the current schedule rows once and prefetches school names, school abbreviations and the
 * names of assigned teachers. It then groups the rows by schedule ID and hands each group, with
 * those lookups, to Resumo, so names are not queried per schedule. Failures come back as an error
 * Result instead of an exception.
 */
using InovarDal.IdentOrmModel;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using InovarMais.Core.Extensions.Collections;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    public class HorarioBaseService
    {
        /// <summary>Junta as partes presentes com um separador, ignorando as em branco.</summary>
        internal static string MontarDescricao(params string[] partes)
        {
            // Example: ("EB1", " ", "Sede") gives "EB1 - Sede"; if every part is blank the result
            // is an empty string.
            return string.Join(" - ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>Lista compacta dos horários atuais no ano letivo.</summary>
        public static Result<List<HorarioResumo>> GetHorariosResumo(int anoLetivo)
        {
            try
            {
                var linhas = HorarioBaseManagerService.GetAtuais(anoLetivo, null, null, false);

                var nomesEscolas = AgseNecessidadesService.GetNomesEscolas();
                // Uma só consulta para os nomes dos docentes
                var idDocentes = linhas.Where(x => x.DocenteAtribuido).Select(x => x.FK_Professor).Distinct();
                var nomesProfessores = UtilService.HashNomesProfessores(idDocentes);
                var siglasEscolas = AgseNecessidadesService.GetSiglasEscolas();

                // Each group holds every row of one schedule and is never empty, which Resumo
                // relies on when it reads linhas[0]; the summaries are sorted by schedule ID.
                var horarios = linhas.GroupBy(x => x.IdHorario)
                    .Select(g => Resumo(g.ToList(), nomesEscolas, siglasEscolas, nomesProfessores))
                    .OrderBy(x => x.IdHorario)
                    .ToList();

                return Result<List<HorarioResumo>>.FromOk(horarios);
            }
            catch
            {
                // Any exception from loading or summarising becomes this fixed message, so the
                // caller does not receive the cause.
                return Result<List<HorarioResumo>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>Resumo de um horário, com o docente vigente hoje. Os nomes chegam já preenchidos a quem chama, para evitar uma consulta por horário.</summary>
        internal static HorarioResumo Resumo(List<ManchaHoraria> linhas, Dictionary<string, string> nomesEscolas, Dictionary<string, string> siglasEscolas, Dictionary<int, string> nomesProfessores)
        {
            // Schedule-level fields are read from the first row, on the assumption that all rows
            // of the group share them; an empty list would throw here.
            var primeira = linhas[0];
            // The DocenteAtribuido flag of the row chosen for today's date decides the teacher ID
            // (0 when none), the displayed name and ComDocente.
            var vigente = SemanaExportacao.DocenteAtual(linhas, DateTime.Today);
            // A group "510" yields the name "Horário Gr510", while a null or empty group yields
            // "Horário sem grupo".
            return new HorarioResumo
            {
                IdHorario = primeira.IdHorario,
                Nome = string.IsNullOrEmpty(primeira.GrupoRecrutamento) ? "Horário sem grupo" : "Horário Gr" + primeira.GrupoRecrutamento,
                IdEscola = primeira.IdEscola,
                Escola = nomesEscolas.Try(primeira.IdEscola, primeira.IdEscola),
                SiglaEscola = siglasEscolas.Try(primeira.IdEscola ?? "", primeira.IdEscola),
                Grupo = primeira.GrupoRecrutamento,
                IdDocente = vigente.DocenteAtribuido ? vigente.FK_Professor : 0,
                DocenteNome = vigente.DocenteAtribuido ? nomesProfessores.Try(vigente.FK_Professor, "") : "Sem docente atribuído",
                ComDocente = vigente.DocenteAtribuido,
                Docentes = ManchaHorariaEcraService.DocentesDoHorario(linhas, vigente, nomesProfessores),
                // Sincronizado quando todas as linhas têm exportação
                Sincronizado = linhas.All(x => x.IdExportacao.HasValue),
                // O regime 2 assinala horas extra
                ComHorasExtra = linhas.Any(x => x.IdRegime == "2")
            };
        }
    }
}
