/*
 * Builds the teacher data exported for each lesson. Build combines a teacher's identity with the
 * offer assigned to them on a given day in LookupDistribuicaoContainer, and marks them as a
 * substitute when that offer carries a replacement reason. BuildAula maps the taught, assigned and
 * temporary roles of an AtribuicaoAula into DocentesAula. It looks each teacher up by id, uses the
 * tax number as the exported id, and drops the organisational unit's own tax number.
 * TitularDoHorario chooses which teacher counts as the holder in a lesson's timetable.
 */
using System;
using System.Collections.Generic;
using InovarDal.DALIDENT;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_.MonitorizacaoSumarios;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    /// <summary>
    /// Output of BuildAula. Each role stays null when its teacher is missing, has no period, or
    /// carries the unit's tax number.
    /// </summary>
    public class DocentesAula
    {
        public AssignedFacultyMember Atribuido { get; set; }
        public LocalTemporaryFacultyMember Temporario { get; set; }
        public long? NifLecionou { get; set; }
        public string NomeLecionou { get; set; }
        public string TipoLecionou { get; set; }
    }


    /// <summary>
    /// Info do docente a exportar para uma aula.
    /// </summary>
    public class DocenteAssignmentInfo
    {
        public int NifDoc { get; set; }
        public string NomeDoc { get; set; }
        public int MinDoc { get; set; }
        /// <summary>1 = titular; 2 = substituto</summary>
        public string TpDocAula { get; set; }

        public DateTime? PeriodoInicio { get; set; }
        public DateTime? PeriodoFim { get; set; }
        public string MotivoSubDoc { get; set; }
        /// <summary>
        /// Build fills this only for substitutes.
        /// </summary>
        public int? NifAprDoc { get; set; }
    }

    public static class DocenteAssignmentBuilder
    {
        /// <summary>
        /// DocenteAssignmentInfo de um docente num dia: o tipo (titular/substituto), o periodo e o motivo
        /// de substituicao vem da oferta que lhe esta atribuida nesse dia.
        /// </summary>
        public static DocenteAssignmentInfo Build(
            LookupDistribuicaoContainer helperDistribuicao,
            AppItem appItem,
            int idProfessor,
            DateTime dia,
            int idTurma,
            int idDisciplina,
            int idGrupo,
            int idTipoD,
            int turno,
            int nifDoc,
            string nomeDoc,
            int minDoc,
            int nifAprovadorSubstituicao)
        {
            // info is null when the container has no offer for this teacher, day, class, subject,
            // group, type and shift. The result is then a holder with no period.
            var info = helperDistribuicao.GetOfertaProfessorInfo(
                appItem, idProfessor, dia, idTurma, idDisciplina, idGrupo, idTipoD, turno);

            // The only test for substitute is a replacement reason on the offer. A null info
            // counts as holder.
            var eSubstituto = info != null && info.Fk_MotivoSubstituicao != null;

            return new DocenteAssignmentInfo
            {
                NifDoc = nifDoc,
                NomeDoc = nomeDoc,
                MinDoc = minDoc,
                TpDocAula = eSubstituto ? "2" : "1",
                PeriodoInicio = info?.Inicio,
                PeriodoFim = info?.Fim,
                MotivoSubDoc = eSubstituto ? info.Fk_MotivoSubstituicao.Value.ToString() : "",
                NifAprDoc = eSubstituto ? (int?)nifAprovadorSubstituicao : null
            };
        }

        /// <summary>
        /// Professor titular que surge no horario de uma aula:
        ///  - o titular atribuido, se existir;
        ///  - senao, o planeado, apenas se for substituicao e o titular resolvido for o proprio professor.
        /// </summary>
        internal static int? TitularDoHorario(AtribuicaoAula atribuicao, Func<int, LookupDistribuicaoRegular.OfertaProfessorInfo> porId)
        {
            // An assigned holder takes precedence over the planned teacher.
            if (atribuicao.Titular != null)
            {
                return atribuicao.Titular.IdProfessor;
            }

            // A planned entry that is not a substitution has no holder to report.
            if (!atribuicao.Planeado.IsSubstituicao)
            {
                return null;
            }

            // The planned teacher is returned only when resolving the holder through porId leads
            // back to that same teacher. For example, planned teacher 7 resolving to holder 7
            // gives 7, while resolving to 9 gives null.
            var titular = LookupDistribuicaoContainer.ResolverTitular(atribuicao.Planeado.Info, porId);
            return (titular != null && titular.IdProfessor == atribuicao.Planeado.IdProfessor)
                ? (int?) atribuicao.Planeado.IdProfessor
                : null;
        }

        /// <summary>
        /// Os três papéis que uma atribuição pode carregar, projectados até ao layout do AGSE:
        /// número de contribuinte como ID, datas yyyy-MM-dd.
        /// </summary>
        public static DocentesAula BuildAula(
            AtribuicaoAula atribuicao,
            Dictionary<int, Professor> professores,
            string nifUnidadeOrganica,
            int nifAprovadorSubstituicao)
        {
            var result = new DocentesAula();

            // The taught role needs only the teacher id, not a period.
            var lecionou = GetProfessor(professores, atribuicao.IdProfessorLecionou, nifUnidadeOrganica);
            if (lecionou != null)
            {
                result.NifLecionou = GetNif(lecionou);
                result.NomeLecionou = lecionou.Nome;
                result.TipoLecionou = atribuicao.TipoLecionou;
            }

            // The assigned and temporary roles need a DocenteAula with Info; otherwise the role
            // stays null.
            var atribuido = GetProfessorComPeriodo(professores, atribuicao.Titular, nifUnidadeOrganica);
            if (atribuido != null)
            {
                // Info is non-null here because GetProfessorComPeriodo returns a teacher only when
                // Titular and its Info both exist.
                var info = atribuicao.Titular.Info;
                result.Atribuido = new AssignedFacultyMember
                {
                    FacultyMemberId = GetNif(atribuido),
                    FacultyMemberName = atribuido.Nome,
                    AssignmentDate = GetDataAtribuicao(info),
                    StartDate = info.Inicio.ToString(LessonMappingHelpers.ApiDateFormat),
                    EndDate = info.Fim.ToString(LessonMappingHelpers.ApiDateFormat),
                };
            }

            var temporario = GetProfessorComPeriodo(professores, atribuicao.Temporario, nifUnidadeOrganica);
            if (temporario != null)
            {
                var info = atribuicao.Temporario.Info;
                result.Temporario = new LocalTemporaryFacultyMember
                {
                    FacultyMemberId = GetNif(temporario),
                    FacultyMemberName = temporario.Nome,
                    ReplacementReasonId = atribuicao.Temporario.Motivo,
                    ApproverId = nifAprovadorSubstituicao,
                    AssignmentDate = GetDataAtribuicao(info),
                    StartDate = info.Inicio.ToString(LessonMappingHelpers.ApiDateFormat),
                    EndDate = info.Fim.ToString(LessonMappingHelpers.ApiDateFormat),
                };
            }

            return result;
        }

        private static Professor GetProfessor(Dictionary<int, Professor> professores, int idProfessor, string nifUnidadeOrganica)
        {
            // An unknown id returns null, so the role is dropped instead of throwing.
            if (!professores.TryGetValue(idProfessor, out var professor))
            {
                return null;
            }

            // o NIF da unidade organica nao e professor
            return GetNif(professor).ToString() == nifUnidadeOrganica ? null : professor;
        }

        private static Professor GetProfessorComPeriodo(
            Dictionary<int, Professor> professores,
            DocenteAula docente,
            string nifUnidadeOrganica)
        {
            // A missing docente or a missing period drops the role.
            if (docente == null || docente.Info == null)
            {
                return null;
            }

            return GetProfessor(professores, docente.IdProfessor, nifUnidadeOrganica);
        }

        private static int GetNif(Professor professor)
        {
            // This integer is both the exported teacher id and the value compared, as text, with
            // the unit's tax number.
            return professor.NumeroContribuinte.CInteger();
        }

        private static string GetDataAtribuicao(LookupDistribuicaoRegular.OfertaProfessorInfo info)
        {
            // The assignment date falls back to the period start when DataAtribuicao is null.
            return (info.DataAtribuicao ?? info.Inicio).ToString(LessonMappingHelpers.ApiDateFormat);
        }
    }
}
