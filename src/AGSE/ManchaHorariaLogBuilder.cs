/*
 * Builds one audit entry for each timetable id touched by a save, comparing the rows stored now
 * with the rows about to be written. Construir collects the affected ids, splits the current and
 * new rows by id and copies identifying fields from a reference row. DescreverAlteracao turns each
 * before/after pair into a message, with AdicionarSeMudou and Normalizar comparing one field at a
 * time as order-free sets of trimmed strings. Nothing is persisted here; the caller receives the
 * list.
 */
using InovarDal.IdentOrmModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    public static class ManchaHorariaLogBuilder
    {
        public static List<ManchaHorariaLog> Construir(
            List<ManchaHoraria> atuais,
            List<ManchaHoraria> todosParaGravar,
            List<ManchaHoraria> toDelete,
            HashSet<string> idsHorarioRecriados,
            string origem)
        {

            // Rows in toDelete contribute only their ids; the "before" content for every id comes
            // from atuais, so a deleted id with no row in atuais gets no entry.
            List<string> horariosAfetados = todosParaGravar
                .Select(x => x.IdHorario)
                .Concat(toDelete.Select(x => x.IdHorario))
                .Distinct()
                .ToList();

            List<ManchaHorariaLog> logs = new List<ManchaHorariaLog>();

            foreach (string idHorario in horariosAfetados)
            {
                List<ManchaHoraria> antes = atuais
                    .Where(x => x.IdHorario == idHorario)
                    .ToList();

                List<ManchaHoraria> depois = todosParaGravar
                    .Where(x => x.IdHorario == idHorario)
                    .ToList();

                // The new state is the preferred source for the copied fields, and the old row is
                // used only when the id is being removed. If neither list has a row for the id, no
                // entry is produced.
                ManchaHoraria referencia = depois.FirstOrDefault()
                    ?? antes.FirstOrDefault();

                if (referencia == null)
                    continue;

                // An id in idsHorarioRecriados is tagged "RecriacaoExportacao" whatever origem was
                // passed; for example, origem "Manual" with the id in that set still yields
                // "RecriacaoExportacao".
                logs.Add(new ManchaHorariaLog
                {
                    IdHorario = idHorario,
                    AnoLetivo = referencia.AnoLetivo,
                    IdEscola = referencia.IdEscola,
                    GrupoRecrutamento = referencia.GrupoRecrutamento,
                    AppItem = referencia.AppItem,
                    FK_Turma = referencia.FK_Turma,
                    FK_Disciplina = referencia.FK_Disciplina,
                    FK_Professor = referencia.FK_Professor,
                    FK_ProfessorActividadeNaoLectiva = referencia.FK_ProfessorActividadeNaoLectiva,
                    Operacao = idsHorarioRecriados.Contains(idHorario)
                        ? "RecriacaoExportacao"
                        : origem,
                    Mensagem = DescreverAlteracao(antes, depois)
                });
            }

            return logs;
        }

        private static string DescreverAlteracao(
            List<ManchaHoraria> antes,
            List<ManchaHoraria> depois)
        {
            if (!antes.Any() && depois.Any())
                return "Registo criado.";

            if (antes.Any() && !depois.Any())
                return "Registo removido.";

            // Both lists are non-empty here, because Construir skips ids with no rows on either
            // side. Only shift, professor, need group and recruitment group are compared, so a
            // change in any other column ends in the "no content change" message.
            List<string> partes = new List<string>();

            AdicionarSeMudou(
                partes,
                "Turno",
                antes.Select(x => x.Turno.ToString()),
                depois.Select(x => x.Turno.ToString())
            );

            AdicionarSeMudou(
                partes,
                "Professor",
                antes.Select(x => x.FK_Professor.ToString()),
                depois.Select(x => x.FK_Professor.ToString())
            );

            AdicionarSeMudou(
                partes,
                "Grupo de necessidade",
                antes.Select(x => x.GrupoNecessidade),
                depois.Select(x => x.GrupoNecessidade)
            );

            AdicionarSeMudou(
                partes,
                "Grupo de recrutamento",
                antes.Select(x => x.GrupoRecrutamento),
                depois.Select(x => x.GrupoRecrutamento)
            );

            if (!partes.Any())
                return "Recriado sem alteração de conteúdo (ex: exportação).";

            return string.Join("; ", partes);
        }

        private static void AdicionarSeMudou(
            List<string> partes,
            string nomeCampo,
            IEnumerable<string> valoresAntes,
            IEnumerable<string> valoresDepois)
        {
            List<string> antes = Normalizar(valoresAntes);
            List<string> depois = Normalizar(valoresDepois);

            // Values are compared as sorted distinct sets, so row count and order are ignored: a
            // before Turno of 1,1,2 and an after of 2,1 both become ["1","2"], and nothing is
            // added.
            if (antes.SequenceEqual(depois))
                return;

            partes.Add($"{nomeCampo} alterado de {string.Join(",", antes)} para {string.Join(",", depois)}");
        }

        private static List<string> Normalizar(IEnumerable<string> valores)
        {
            // A null value becomes an empty string, so a null before and an empty string after
            // count as equal.
            return valores
                .Select(x => (x ?? string.Empty).Trim())
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }
    }
}
