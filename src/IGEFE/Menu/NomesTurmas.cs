/*
 * Replaces class names on generated students, on the classes listed in general errors and on
 * excluded students with names looked up per (app, class id) pair. Aplicar gathers every key from
 * the three sources, calls the reader once and writes the results back. It then re-sorts each
 * error's classes by their new names. Ler, the default reader, splits the keys by app and queries
 * the regular or the professional lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarProfissionalDAL.DAL;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_.Profissional;
using galnevex.Integrations.IGEFE.RCA.Models;
using static galnevex.Integrations.IGEFE.RCA.Models.JS_Matricula;

namespace galnevex.Integrations.IGEFE.Menu
{
	// Os nomes das turmas são do servidor: resolvem-se com HashNomesTurmas/HashNomesTurmasProfissional,
	// sobre o que o cliente enviou.
	internal static class NomesTurmas
	{
		internal static void Aplicar(List<AlunoGerado> alunos, List<ErroGeral> gerais, List<AlunoExcluido> excluidos = null)
		{
			Aplicar(alunos, gerais, Ler, excluidos);
		}

		/// <summary>
		/// The reader is a parameter so the lookup can be replaced; the overload without one passes
		/// Ler.
		/// </summary>
		internal static void Aplicar(List<AlunoGerado> alunos, List<ErroGeral> gerais, Func<IEnumerable<Tuple<int, int>>, Dictionary<Tuple<int, int>, string>> ler, List<AlunoExcluido> excluidos = null)
		{
			List<ErroGeral> comErro = gerais.Where(g => g.Turmas != null).ToList();
			List<TurmaComErro> turmas = comErro.SelectMany(g => g.Turmas).ToList();
			List<AlunoGerado> comTurma = alunos.Where(a => a.PrimeiraTurma != null).ToList();
			List<AlunoExcluido> fora = excluidos ?? new List<AlunoExcluido>();

			// One call covers all three sources, so a class shared by several students is looked
			// up only once.
			Dictionary<Tuple<int, int>, string> nomes = ler(
				comTurma.Select(a => Chave(a.PrimeiraTurma))
					.Concat(turmas.Select(t => Tuple.Create(t.App, t.IdTurma)))
					.Concat(fora.Select(e => Tuple.Create(e.App, e.IdTurma))));

			foreach (AlunoGerado aluno in comTurma)
			{
				aluno.Turma = nomes.Try(Chave(aluno.PrimeiraTurma), aluno.Turma);
			}

			foreach (TurmaComErro turma in turmas)
			{
				turma.Turma = nomes.Try(Tuple.Create(turma.App, turma.IdTurma), turma.Turma);
			}

			foreach (AlunoExcluido excluido in fora)
			{
				excluido.Turma = nomes.Try(Tuple.Create(excluido.App, excluido.IdTurma), excluido.Turma);
			}

			// Sorting has to run after the renaming, because the order depends on the resolved
			// names.
			foreach (ErroGeral g in comErro)
			{
				g.Turmas = g.Turmas.OrderBy(t => NomesTurmas.Ordem(t.Turma)).ToList();
			}
		}

		internal static Dictionary<Tuple<int, int>, string> Ler(IEnumerable<Tuple<int, int>> turmas)
		{
			Dictionary<Tuple<int, int>, string> nomes = new Dictionary<Tuple<int, int>, string>();

			// Ids of zero or below are dropped, and Distinct removes repeated pairs because Tuple
			// compares by value.
			foreach (System.Linq.IGrouping<int, Tuple<int, int>> porApp in turmas.Where(t => t.Item2 > 0).Distinct().GroupBy(t => t.Item1))
			{
				List<int> ids = porApp.Select(t => t.Item2).ToList();

				Dictionary<int, string> resolvidas;
				if (porApp.Key == (int)AppItem.Regular)
				{
					resolvidas = InovarServices.EnsinoBasico.UtilService.HashNomesTurmas(ids, true, " ", "");
				}
				else if (porApp.Key == (int)AppItem.Profissional && InovarServices.SubSistema.TemProfissional(false))
				{
					resolvidas = InovarServices.EnsinoBasico.UtilService.HashNomesTurmasProfissional(ids, true, AnoCurricular123(), " ", "");
				}
				else
				{
					// Apps other than these two get no entries, and neither does the professional
					// app when that subsystem is absent.
					continue;
				}

				// Blank names are skipped and the rest are trimmed.
				foreach (KeyValuePair<int, string> resolvida in resolvidas.Where(kv => !String.IsNullOrWhiteSpace(kv.Value)))
				{
					nomes[Tuple.Create(porApp.Key, resolvida.Key)] = resolvida.Value.Trim();
				}
			}

			return nomes;
		}

		internal static bool AnoCurricular123()
		{
			Configuracao config = ProfisionalService.GetConfig(IgefeEscola.IdEscola);

			// False when the setting has no value.
			return config.AnoCurricular123HasValue && config.AnoCurricular123;
		}

		private static Tuple<int, int> Chave(TrmPAlu t) => Tuple.Create(t.GetApp(), t.GetIdTurma());

		// "A2" antes de "A10", e "9ºA1" antes de "10ºA1".
		internal static string Ordem(string turma)
		{
			// Null becomes empty, and runs longer than six digits stay whole because PadLeft never
			// truncates.
			return Regex.Replace(turma ?? "", @"\d+", m => m.Value.PadLeft(6, '0'));
		}
	}
}
