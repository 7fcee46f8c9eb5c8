/*
 * Pairs each student with its enrolment record by external number and keeps one object per
 * distinct student, held only in memory. Construir first indexes the enrolments and then walks the
 * students. The read-only properties return the first entry of each nested list, or null when that
 * entry is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using galnevex.Integrations.IGEFE.RCA.Models;

using static galnevex.Integrations.IGEFE.RCA.Models.JS_Aluno;

namespace galnevex.Integrations.IGEFE.Menu
{
    // Resultado de correr os dados de uma escola pelos geradores do RCA. So existe em
    // memoria; o Contexto identifica a origem do aluno na base local.
    public class AlunoGerado
    {
        public PAln Aluno { get; set; }
        public JS_Matricula.PAln Matricula { get; set; }

        public ContextoAlunoGerado Contexto { get; set; }

        public PDi Documento
        {
            // Returns null when the list is null or empty, so callers must check before reading
            // fields. Morada and EE below follow the same rule.
            get { return Aluno.p_dis != null && Aluno.p_dis.Any() ? Aluno.p_dis[0] : null; }
        }

        public PMor Morada
        {
            get { return Aluno.p_mor != null && Aluno.p_mor.Any() ? Aluno.p_mor[0] : null; }
        }

        public PEe EE
        {
            get { return Aluno.p_ee != null && Aluno.p_ee.Any() ? Aluno.p_ee[0] : null; }
        }

        // Documento e morada do EE ficam dentro de PEe.
        public PDisEe DocumentoEE
        {
            get
            {
                var ee = EE;
                // Returns null when there is no guardian or the guardian has no document list.
                return ee != null && ee.p_dis_ee != null && ee.p_dis_ee.Any() ? ee.p_dis_ee[0] : null;
            }
        }

        public PMorEe MoradaEE
        {
            get
            {
                var ee = EE;
                return ee != null && ee.p_mor_ee != null && ee.p_mor_ee.Any() ? ee.p_mor_ee[0] : null;
            }
        }

        public bool TemEE
        {
            // This depends only on the context's IdEE, not on whether p_ee has entries, so EE can
            // be non-null while TemEE is false.
            get { return Contexto != null && Contexto.IdEE > 0; }
        }

        public string Turma
        {
            get
            {
                // A value that was set takes priority, even an empty string. Otherwise the first
                // class's description is used, or "" when there is no enrolment or class.
                if (_turma != null) return _turma;
                var t = PrimeiraTurma;
                return t != null ? t.trm_des : "";
            }
            set { _turma = value; }
        }

        // Usa-se a primeira turma — notar que um aluno pode ter mais que uma.
        public JS_Matricula.TrmPAlu PrimeiraTurma
        {
            get
            {
                return Matricula != null && Matricula.trm_p_alu != null
                    ? Matricula.trm_p_alu.FirstOrDefault()
                    : null;
            }
        }

        private string _turma;

        // A matricula e indexada pelo num_al_ext (NAM), o identificador comum
        // ao aluno e ao seu subobjecto p_alns.
        public static List<AlunoGerado> Construir(Tuple<JS_Aluno, JS_Matricula> dados)
        {
            // The lookup is built across all schools, and only the first enrolment with a given
            // number is kept.
            var matriculaPorNumero = new Dictionary<string, JS_Matricula.PAln>();
            if (dados.Item2 != null && dados.Item2.p_esc != null)
            {
                foreach (var escola in dados.Item2.p_esc)
                {
                    if (escola.p_alns == null) continue;

                    foreach (var pAln in escola.p_alns)
                    {
                        var numero = pAln.GetNumAlExt();
                        if (string.IsNullOrEmpty(numero)) continue;
                        if (!matriculaPorNumero.ContainsKey(numero))
                            matriculaPorNumero[numero] = pAln;
                    }
                }
            }

            var resultado = new List<AlunoGerado>();
            var jaVistos = new HashSet<string>();

            // With no student data the result is empty, even if enrolments exist.
            if (dados.Item1 == null || dados.Item1.p_alns == null)
                return resultado;

            foreach (var aluno in dados.Item1.p_alns)
            {
                if (string.IsNullOrEmpty(aluno.num_al_ext)) continue;

                // Repeated numbers are skipped. For students A, A, B the result holds one A and
                // one B.
                if (!jaVistos.Add(aluno.num_al_ext)) continue;

                JS_Matricula.PAln matricula;
                // When there is no match, matricula stays null, so Contexto is null and TemEE is
                // false.
                matriculaPorNumero.TryGetValue(aluno.num_al_ext, out matricula);

                resultado.Add(new AlunoGerado
                {
                    Aluno = aluno,
                    Matricula = matricula,
                    Contexto = matricula != null ? matricula.GetContexto() : null
                });
            }

            return resultado;
        }
    }
}
