using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Funções auxiliares de mapeamento para satisfazerem os dados obrigatórios
    /// </summary>
    public static class LessonMappingHelpers
    {
        public const string ApiDateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        public const string ApiDateFormat = "yyyy-MM-dd";
        public const string CompactDateFormat = "yyyyMMdd";
        public const string CompactTimeFormat = "HHmm";
        public const string FaltaLookupDateKeyFormat = "ddMMyyyy";

        /// <summary>
        /// 1: 1 = falta injustificada [1]
        /// 4: 2 = falta justificada [2]
        /// 3: 3 = falta disciplinar [3]
        /// 2: 4 = falta material [4]
        /// 5: 5 = falta pontualidade [5]
        /// </summary>
        public static string GetTipoFalta(int idTipo)
        {
            // Source ids 2 and 4 are crossed. 4 becomes justified ("2") and 2 becomes material
            // ("4"). Any other id gives null.
            if (idTipo == 1) { return AbsenceTypeEnum.Tipo1.Codigo; }
            if (idTipo == 4) { return AbsenceTypeEnum.Tipo2.Codigo; }
            if (idTipo == 3) { return AbsenceTypeEnum.Tipo3.Codigo; }
            if (idTipo == 2) { return AbsenceTypeEnum.Tipo4.Codigo; }
            if (idTipo == 5) { return AbsenceTypeEnum.Tipo5.Codigo; }
            return null;
        }

        /// <summary>
        /// Regra difusa em [3.3.4] e [8.3.4]
        /// O valor pode variar consoante cada escola (ao contrário dos restantes campos)
        /// </summary>
        public static string GetFormacao(string tipoDisciplinaSecundario)
        {
            // Null or empty counts as general training. "GERAL" matches anywhere after
            // upper-casing, so "Formação Geral" gives "FG".
            if (string.IsNullOrEmpty(tipoDisciplinaSecundario) || (tipoDisciplinaSecundario.ToUpper().Contains("GERAL")))
            {
                return "FG";
            }
            return "FE";
        }

        /// <summary>
        /// Combina Data da aula de geral e Hora da aula de geral na string de obrigatoriedades em [8.3.4]
        /// </summary>
        public static DateTime CombineDateAndTime(DateTime date, string hhmm)
        {
            // An empty or unparseable time returns date with its own time kept. A parsed time
            // replaces it, so "08:30" gives that day at 08:30.
            if (string.IsNullOrEmpty(hhmm) || !TimeSpan.TryParse(hhmm, out TimeSpan ts))
            {
                return date;
            }
            return date.Date.Add(ts);
        }

        /// <summary>
        /// Example: classId "T1", subjectId "MAT", start 08:30, 50 minutes gives
        /// "T1_MAT_&lt;yyyyMMdd&gt;_0830_50". The time uses 24-hour HHmm.
        /// </summary>
        public static string BuildLessonId(string classId, string subjectId, DateTime startDateTime, int durationMinutes)
        {
            return classId + "_" +
                   subjectId + "_" +
                   startDateTime.ToString(CompactDateFormat) + "_" +
                   startDateTime.ToString(CompactTimeFormat) + "_" +
                   durationMinutes;
        }

        /// <summary>
        /// O docente indicado na aula de geral responsável vale apenas para RT. 
        /// Isto é, não vale para a posição N_INTERVENIENTES_LECCIONA
        /// </summary>
        internal static LessonRecord RegistoAulaNaoDada(IEnumerable<Lookups.DocentesAula> docentes, string subjectId, string subjectParam,
            string subjectTraining, DateTime inicio, string estado, string regime)
        {
            // Entries with no NIF or NIF 0 are dropped. Among the rest, the first whose
            // TipoLecionou is not "2" wins, else the first of type "2". With none left, the
            // faculty fields stay null.
            var candidatos = docentes.Where(d => d.NifLecionou.HasValue && d.NifLecionou.Value != 0).ToList();
            var doc = candidatos.FirstOrDefault(d => d.TipoLecionou != "2") ?? candidatos.FirstOrDefault(d => d.TipoLecionou == "2");
            return new LessonRecord
            {
                FacultyMemberId = doc?.NifLecionou,
                FacultyMemberName = doc?.NomeLecionou,
                FacultyMemberType = doc?.TipoLecionou,
                SubjectId = subjectId,
                SubjectParam = subjectParam,
                SubjectTraining = subjectTraining,
                StartDateTime = inicio.ToString(ApiDateTimeFormat),
                NationalLessonState = estado,
                RemunerationRegimen = regime
            };
        }
    }
}
