/*
 * Builds the AGSE dashboard for a school year from its current schedule rows. It computes three
 * totals, exported schedules, filled schedules and open needs, plus two chart series. The needs
 * come from the vacancies still to be placed, totalled per recruitment group. Any exception
 * returns a generic error Result.
 */
using InovarDal.IdentOrmModel;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    public class AgseDashboardService
    {
        public static Result<AgseDashboardData> GetDashboard(int anoLetivo)
        {
            try
            {
                List<ManchaHoraria> atuais = HorarioBaseManagerService.GetAtuais(anoLetivo, null, null);

                // Counts distinct schedules that have at least one exported row. For example,
                // three exported rows for schedule 5 and one for schedule 7 give 2.
                int totalHorariosExportados = atuais
                    .Where(x => x.IdExportacao != null)
                    .Select(x => x.IdHorario)
                    .Distinct()
                    .Count();

                // Keeps one row per schedule for today's date and counts those that have a teacher
                // assigned.
                int totalHorariosPreenchidos = DocentesAtuais(atuais, DateTime.Today)
                    .Count(x => x.DocenteAtribuido);

                List<NecessidadesTotaisGrupo> porGrupo = AgseNecessidadesService.TotaisPorGrupoRecrutamento(
                    ManchaHorariaAnoLetivo.SubstituicoesGeracao.VagasPorColocar(atuais));

                int totalNecessidades = porGrupo.Sum(x => x.Necessidades);

                // The chart groups needs by Grupo again and sums them, so repeated group names
                // merge into one item. For example, two "110" entries of 2 and 3 give one item of
                // 5.
                return Result<AgseDashboardData>.FromOk(new AgseDashboardData()
                {
                    TotalHorariosExportados = totalHorariosExportados,
                    TotalHorariosPreenchidos = totalHorariosPreenchidos,
                    TotalNecessidades = totalNecessidades,
                    PreenchidosVsNecessidades = new List<GraficoItem>()
                    {
                        new GraficoItem() { Nome = "Preenchidos", Valor = totalHorariosPreenchidos },
                        new GraficoItem() { Nome = "Necessidades", Valor = totalNecessidades },
                    },
                    NecessidadesPorGrupo = porGrupo
                        .GroupBy(x => x.Grupo)
                        .Select(g => new GraficoItem()
                        {
                            Nome = g.Key,
                            Valor = g.Sum(x => x.Necessidades),
                        })
                        .ToList(),
                });
            }
            catch
            {
                return Result<AgseDashboardData>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Groups rows by IdHorario and lets SemanaExportacao.DocenteAtual pick one row per group
        /// for the given date. The result has one element for each distinct schedule.
        /// </summary>
        internal static List<ManchaHoraria> DocentesAtuais(List<ManchaHoraria> atuais, DateTime hoje)
        {
            return atuais
                .GroupBy(x => x.IdHorario)
                .Select(g => SemanaExportacao.DocenteAtual(g, hoje))
                .ToList();
        }

    }
}
