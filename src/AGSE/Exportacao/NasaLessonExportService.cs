using galnevex.Services.CredentialManager;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarProfissionalDAL;
using InovarServices.GLOBAL_;
using Newtonsoft.Json;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public class NasaLessonExportService
    {
        public NasaLessonRequest Generate(PeriodoAulas periodo, int anoLetivo, string nifUnidadeOrganica, bool soHorariosConhecidosDaAgse = false, IEnumerable<string> horariosAceites = null)
        {
            if (string.IsNullOrWhiteSpace(nifUnidadeOrganica))
                nifUnidadeOrganica = EscolaService.GetNIFEscolaComFallbackProfissional(1);

            var horarios = HorarioBaseManagerService.GetAtuais(anoLetivo, null, null, true);
            var alocadorIdHorario = new HorarioBaseManagerService.AlocadorIdHorario(anoLetivo, horarios);

            var disciplinasDocentes = new InovarServices.GLOBAL_.MonitorizacaoSumarios.LookupDistribuicaoContainer(anoLetivo, 0);

            var lessons = new List<Lesson>();
            lessons.AddRange(new LessonBuilder().Build(periodo, anoLetivo, nifUnidadeOrganica, alocadorIdHorario, disciplinasDocentes));
            lessons = FundirPorLessonId(DescartarSemDocenteComAulaReal(lessons));
            if (soHorariosConhecidosDaAgse)
                lessons = SoDeHorariosConhecidos(lessons, HorarioBaseManagerService.GetIdsHorarioConhecidosDaAgse(lessons.Select(l => l.ScheduleId).Distinct().ToList()), horariosAceites);
            LimparDocentes(lessons, nifUnidadeOrganica);
            return new NasaLessonRequest
            {
                Lessons = lessons
            };
        }

        internal static List<Lesson> SoDeHorariosConhecidos(List<Lesson> lessons, HashSet<string> conhecidos, IEnumerable<string> aceitesNaChamada = null)
        {
            var aceites = new HashSet<string>(aceitesNaChamada ?? Enumerable.Empty<string>());
            return lessons.Where(l => conhecidos.Contains(l.ScheduleId) || aceites.Contains(l.ScheduleId)).ToList();
        }

        /// <summary>
        /// Uma aula sem docente nenhum fica sem membros (NULL), nunca com uma
        /// lista vazia.
        /// </summary>
        internal static void LimparDocentes(List<Lesson> lessons, string nifUnidadeOrganica)
        {
            foreach (var lesson in lessons)
            {
                if (lesson.AssignedFacultyMember != null)
                {
                    lesson.AssignedFacultyMember.RemoveAll(x => !NifDocente.Docente(x.FacultyMemberId.ToString(), nifUnidadeOrganica));
                    if (!lesson.AssignedFacultyMember.Any())
                        lesson.AssignedFacultyMember = null;
                }

                if (lesson.LocalTemporaryFacultyMember != null)
                {
                    lesson.LocalTemporaryFacultyMember.RemoveAll(x => !NifDocente.Docente(x.FacultyMemberId.ToString(), nifUnidadeOrganica));
                    if (!lesson.LocalTemporaryFacultyMember.Any())
                        lesson.LocalTemporaryFacultyMember = null;
                }

                var quantos = (lesson.AssignedFacultyMember?.Count ?? 0) + (lesson.LocalTemporaryFacultyMember?.Count ?? 0);
                lesson.FacultyMembersNumber = quantos > 0 ? quantos : (int?)null;
            }
        }

        internal static List<Lesson> DescartarSemDocenteComAulaReal(List<Lesson> lessons)
        {
            var comDocente = new HashSet<string>(lessons.Where(l => !l.SemDocenteColocado).Select(l => l.LessonId));
            return lessons.Where(l => !l.SemDocenteColocado || !comDocente.Contains(l.LessonId)).ToList();
        }

        internal static List<Lesson> FundirPorLessonId(List<Lesson> lessons)
        {
            var resultado = new List<Lesson>();

            foreach (var grupo in lessons.GroupBy(l => Tuple.Create(l.LessonId, l.ScheduleId)))
            {
                var partes = grupo.OrderBy(l => l.LessonRecord != null && l.LessonRecord.Any(r => r.LessonAttendance != null) ? 0 : 1).ToList();
                var aula = partes[0];

                if (partes.Count > 1)
                {
                    aula.EscritoForaDoPrazo = partes.Any(l => l.EscritoForaDoPrazo);
                    var dia = DiaDaAula(aula.StartDateTime);
                    aula.AssignedFacultyMember = UnirSemRepetir(partes.Select(l => l.AssignedFacultyMember), a => a.FacultyMemberId,
                        p => JuntarAtribuido(p, dia));
                    aula.LocalTemporaryFacultyMember = UnirSemRepetir(partes.Select(l => l.LocalTemporaryFacultyMember), t => t.FacultyMemberId,
                        p => JuntarTemporario(p, dia));
                    aula.LessonRecord = partes.Where(l => l.LessonRecord != null).SelectMany(l => l.LessonRecord)
                        .GroupBy(r => r.FacultyMemberId)
                        .Select(g =>
                        {
                            var escolhido = g.FirstOrDefault(r => r.NationalLessonState == NationalStateEnum.N01.Codigo);
                            if (escolhido != null)
                                return escolhido;
                            var representante = g.First();
                            representante.LessonAttendance = UnirSemRepetir(g.Select(r => r.LessonAttendance), p => p.StudentId);
                            return representante;
                        })
                        .ToList();
                }

                resultado.Add(aula);
            }

            return resultado;
        }

        private static List<T> UnirSemRepetir<T, TChave>(IEnumerable<List<T>> listas, Func<T, TChave> chave, Func<List<T>, T> juntar = null)
        {
            var existentes = listas.Where(l => l != null).ToList();
            if (!existentes.Any())
                return null;
            return existentes.SelectMany(l => l).GroupBy(chave).Select(g => juntar != null ? juntar(g.ToList()) : g.First()).ToList();
        }

        private static string DiaDaAula(string inicioAula)
        {
            if (string.IsNullOrEmpty(inicioAula) || inicioAula.Length < 10)
                return null;
            return inicioAula.Substring(0, 10);
        }

        internal static AssignedFacultyMember JuntarAtribuido(List<AssignedFacultyMember> partes, string diaAula)
        {
            partes = QueCobrem(partes, p => p.StartDate, p => p.EndDate, diaAula);
            var docente = partes[0];
            docente.AssignmentDate = Menor(partes.Select(p => p.AssignmentDate));
            docente.StartDate = Menor(partes.Select(p => p.StartDate));
            docente.EndDate = Maior(partes.Select(p => p.EndDate));
            return docente;
        }

        internal static LocalTemporaryFacultyMember JuntarTemporario(List<LocalTemporaryFacultyMember> partes, string diaAula)
        {
            partes = QueCobrem(partes, p => p.StartDate, p => p.EndDate, diaAula);
            var ordenadas = partes
                .OrderBy(p => string.IsNullOrEmpty(p.ReplacementReasonId) ? 1 : 0)
                .ThenBy(p => p.StartDate, StringComparer.Ordinal)
                .ThenBy(p => int.TryParse(p.ReplacementReasonId, out var motivo) ? motivo : int.MaxValue)
                .ThenBy(p => p.ApproverId != 0 ? 0 : 1)
                .ToList();
            var docente = ordenadas[0];
            docente.ApproverId = ordenadas.Select(p => p.ApproverId).FirstOrDefault(a => a != 0);
            docente.AssignmentDate = Menor(partes.Select(p => p.AssignmentDate));
            docente.StartDate = Menor(partes.Select(p => p.StartDate));
            docente.EndDate = Maior(partes.Select(p => p.EndDate));
            return docente;
        }

        private static List<T> QueCobrem<T>(List<T> partes, Func<T, string> inicio, Func<T, string> fim, string dia)
        {
            if (string.IsNullOrEmpty(dia))
                return partes;
            var aDataDaAula = partes.Where(p => !string.IsNullOrEmpty(inicio(p)) && !string.IsNullOrEmpty(fim(p))
                && string.CompareOrdinal(inicio(p), dia) <= 0 && string.CompareOrdinal(dia, fim(p)) <= 0).ToList();
            return aDataDaAula.Any() ? aDataDaAula : partes;
        }

        private static string Menor(IEnumerable<string> datas)
        {
            return datas.Where(d => !string.IsNullOrEmpty(d)).OrderBy(d => d, StringComparer.Ordinal).FirstOrDefault();
        }

        private static string Maior(IEnumerable<string> datas)
        {
            return datas.Where(d => !string.IsNullOrEmpty(d)).OrderByDescending(d => d, StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
