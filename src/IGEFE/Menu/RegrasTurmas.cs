/*
 * Collects, across all students' enrollments, the classes that have a code but no ME code and
 * reports them as one error, sorted in natural order, with a Gizmox correction event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.IGEFE.RCA.Models;
using static galnevex.Integrations.IGEFE.RCA.Models.JS_Matricula;

namespace galnevex.Integrations.IGEFE.Menu
{
	public static class RegrasTurmas
	{
		public static ErroGeral TurmasSemCodigoME(List<AlunoGerado> alunos)
		{
			Dictionary<string, TurmaComErro> turmas = new Dictionary<string, TurmaComErro>();

			foreach (AlunoGerado aluno in alunos)
			{
				// Students without an enrollment or class list are skipped.
				if (aluno.Matricula == null || aluno.Matricula.trm_p_alu == null)
				{
					continue;
				}

				foreach (TrmPAlu turma in aluno.Matricula.trm_p_alu)
				{
					// Classes are keyed by code, so the first occurrence wins and classes without
					// a code are ignored; the display name falls back to the code when the
					// description is empty.
					if (!String.IsNullOrEmpty(turma.trm_cod) && String.IsNullOrWhiteSpace(turma.trm_cod_me) && !turmas.ContainsKey(turma.trm_cod))
					{
						turmas[turma.trm_cod] = new TurmaComErro
						{
							IdTurma = turma.GetIdTurma(),
							App = turma.GetApp(),
							Turma = String.IsNullOrEmpty(turma.trm_des) ? turma.trm_cod : turma.trm_des
						};
					}
				}
			}

			if (!turmas.Any())
			{
				return null;
			}

			return new ErroGeral
			{
				Tipo = "TurmaSemCodigoME",
				Titulo = turmas.Count + " " + TiposErro.Titulo("TurmaSemCodigoME"),
				// Ordem NATURAL, não alfabética: por nome de string, uma turma com mais de uma casa
				// decimal fica à frente doutra de nível inferior ("10ºA3-CET" < "9ºA3-ECG").
				Turmas = turmas.Values.OrderBy(t => NomesTurmas.Ordem(t.Turma)).ToList(),
				Correcao = new Correcao { Acao = "Gizmox", Evento = "AbrirJTurmasIgefe", Payload = "" }
			};
		}
	}

}
