/*
 * Checks a timetable export for missing data, and each check returns null when nothing is wrong or
 * an ErroGeral with an empty class list and a menu path otherwise. Name and NIF lookups come in as
 * delegates and are called once with distinct teacher ids. Each teacher is listed by name, or as
 * "Docente" plus the id when the name is missing or blank, and the list is sorted alphabetically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.Exportacao;

namespace galnevex.Integrations.IGEFE.Menu
{
	// Regras do lado do cliente sobre os Horários.

	public static class RegrasHorarios
	{
		public static bool ExistemManchas(int anoLetivo)
		{
			// The query yields 1 only when at least one slot row exists for the school year.
			return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.IDENT,
				"select top 1 1 from H_ManchaHoraria where AnoLetivo = @AnoLetivo",
				InovarMais.Core.SQL.Parameter("AnoLetivo", anoLetivo))
				.FirstCell<int>(0) == 1;
		}

		public static ErroGeral SemManchas(bool existem)
		{
			if (existem)
			{
				return null;
			}

			return new ErroGeral
			{
				Tipo = "SemManchasHorarias",
				Titulo = TiposErro.Titulo("SemManchasHorarias"),
				Turmas = new List<TurmaComErro>(),
				Onde = "EduConnect » Mancha horária"
			};
		}

		public static ErroGeral GruposPorPreencher(List<ManchaHoraria> aExportar)
		{
			// Rows whose TipoEvento is "2" are not checked; any other row with an empty group
			// triggers the error.
			if (!aExportar.Any(x => x.TipoEvento != "2" && String.IsNullOrEmpty(x.GrupoRecrutamento)))
			{
				return null;
			}

			return new ErroGeral
			{
				Tipo = "GrupoRecrutamentoPorPreencher",
				Titulo = TiposErro.Titulo("GrupoRecrutamentoPorPreencher"),
				Turmas = new List<TurmaComErro>(),
				Onde = "EduConnect » Grupos de recrutamento"
			};
		}

		public static ErroGeral HorasExtraSemAprovador(List<ManchaHoraria> aExportar, Func<List<int>, Dictionary<int, string>> nomes)
		{
			List<int> ids = aExportar
				.Where(x => HorarioBaseManagerService.HoraExtraSemAprovador(x))
				.Select(x => x.FK_Professor)
				.Distinct()
				.ToList();

			// The name lookup is not called when no teacher is flagged.
			if (ids.Count == 0)
			{
				return null;
			}

			Dictionary<int, string> porId = nomes(ids);
			// Example: with ids 7 and 3 where only 7 has a name, the list holds that name beside
			// "Docente 3", and the title becomes "2 " plus the stored text; a single id uses the
			// singular title instead.
			List<string> docentes = ids
				.Select(id => porId.ContainsKey(id) && !String.IsNullOrWhiteSpace(porId[id]) ? porId[id] : "Docente " + id)
				.OrderBy(x => x)
				.ToList();

			return new ErroGeral
			{
				Tipo = "HoraExtraSemAprovador",
				Titulo = ids.Count == 1 ? "1 docente com horas extra sem NIF e/ou nome do aprovador" : ids.Count + " " + TiposErro.Titulo("HoraExtraSemAprovador"),
				Turmas = new List<TurmaComErro>(),
				Onde = "Área administrativa » Docente » Horário » botão HE",
				Docentes = docentes
			};
		}

		public static ErroGeral DocentesNifInvalido(List<ManchaHoraria> aExportar, Func<List<int>, Dictionary<int, Tuple<string, string>>> professores, string nifAgrupamento)
		{
			// Only the first row of each (schedule, teacher) pair is kept.
			List<ManchaHoraria> horarios = aExportar
				.GroupBy(x => Tuple.Create(x.IdHorario, x.FK_Professor))
				.Select(g => g.First())
				.ToList();

			if (!horarios.Any())
			{
				return null;
			}

			Dictionary<int, Tuple<string, string>> porId = professores(horarios.Select(x => x.FK_Professor).Distinct().ToList());
			// Item2 is the NIF and Item1 the name; a teacher missing from the lookup gets a null
			// NIF.
			Func<int, string> nif = id => porId.ContainsKey(id) ? porId[id].Item2 : null;

			// A teacher is listed when HorarioPodeSair rejects a schedule with that NIF and
			// NifDocente.Vaga is false for it; each teacher counts once however many schedules
			// fail.
			List<string> docentes = horarios
				.Where(m => !NasaScheduleExportService.HorarioPodeSair(m, nif(m.FK_Professor), nifAgrupamento) && !NifDocente.Vaga(nif(m.FK_Professor), nifAgrupamento))
				.Select(m => m.FK_Professor)
				.Distinct()
				.Select(id => porId.ContainsKey(id) && !String.IsNullOrWhiteSpace(porId[id].Item1) ? porId[id].Item1 : "Docente " + id)
				.OrderBy(x => x)
				.ToList();

			if (docentes.Count == 0)
			{
				return null;
			}

			return new ErroGeral
			{
				Tipo = "DocenteNifInvalido",
				Titulo = docentes.Count == 1 ? "1 docente com horário e NIF inválido" : docentes.Count + " " + TiposErro.Titulo("DocenteNifInvalido"),
				Turmas = new List<TurmaComErro>(),
				Onde = "Área administrativa » Docente » Ficha (NIF)",
				Docentes = docentes
			};
		}
	}
}
