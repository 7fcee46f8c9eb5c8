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
				if (aluno.Matricula == null || aluno.Matricula.trm_p_alu == null)
				{
					continue;
				}

				foreach (TrmPAlu matricula in aluno.Matricula.trm_p_alu)
				{
					if (!String.IsNullOrEmpty(matricula.trm_cod) && String.IsNullOrWhiteSpace(matricula.trm_cod_me) && !turmas.ContainsKey(matricula.trm_cod))
					{
						turmas[matricula.trm_cod] = new TurmaComErro
						{
							IdTurma = matricula.GetIdTurma(),
							App = matricula.GetApp(),
							Turma = String.IsNullOrEmpty(matricula.trm_des) ? matricula.trm_cod : matricula.trm_des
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
