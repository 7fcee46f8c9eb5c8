/*
 * Counts, for one class over a date range, how many lessons per subject the current timetable
 * schedules and how many of them lack a national state. GetByTurma filters the timetable rows,
 * loads accepted submissions for those rows, then expands each row into dated lessons and tallies
 * them per subject.
 */
using InovarMais.Core.Shared;
using System.Collections.Generic;
using System.Data.Common;
using System;
using InovarServices;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Linq;
using galnevex.Integrations.AGSE.Exportacao;

namespace galnevex.Integrations.AGSE
{
    public class AGSE_EstadoAulasService
    {
        /// <summary>
        /// Por disciplina da turma, as aulas previstas no período pela mancha horária atual e, destas, as que não têm
        /// estado nacional (o AGSE não as tem por nenhum envio aceite que as contenha).
        /// </summary>
        public List<EstadoAulas> GetByTurma(DateTime inicio, DateTime fim, AppItem app, int idTurma, int? idDisciplina)
        {
            // The school year starts in September, so a start in October of year Y gives Y and a
            // start in March gives Y-1.
            int anoLetivo = inicio.Month >= 9 ? inicio.Year : inicio.Year - 1;
            var linhas = HorarioBaseManagerService.GetAtuais(anoLetivo)
                .Where(m => m.TipoEvento != "2" && m.AppItem == (int)app && m.FK_Turma == idTurma && (idDisciplina == null || m.FK_Disciplina == idDisciplina.Value))
                .ToList();
            // With no matching rows, submissions are never loaded and the result is empty.
            if (!linhas.Any())
                return new List<EstadoAulas>();

            var aceites = RegistoEnvios.Aceites(HorarioBaseManagerService.GetEnvios(anoLetivo, linhas.Select(m => m.IdHorario).Distinct()), HorarioBaseManagerService.GetExportadas(anoLetivo));
            return linhas.GroupBy(m => m.FK_Disciplina).OrderBy(g => g.Key).Select(g =>
            {
                // Bounds compare whole days, so lessons on the last day count regardless of fim's
                // time.
                var dias = g.SelectMany(m => RegistoEnvios.EstadoAulas(m, m.IdHorario, aceites)).Where(d => d.Item1 >= inicio.Date && d.Item1 <= fim.Date).ToList();
                return new EstadoAulas { IdTurma = idTurma, IdDisciplina = g.Key, Previstas = dias.Count, SemEstadoNacional = dias.Count(d => d.Item2 == null) };
            }).ToList();
        }
    }


    public class EstadoAulas {
        public int IdTurma { get; set; }
        public int IdDisciplina { get; set; }
        public int Previstas { get; set; }
        public int SemEstadoNacional { get; set; }
    }
}
