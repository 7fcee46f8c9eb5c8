/*
 * Manages which recruitment group covers each pair of subject and education level (optionally
 * narrowed to one class), and returns those mappings for the AGSE export screens. GetAll joins the
 * stored mappings with subject–level pairs taken from this year's curricular matrices that have no
 * general mapping yet. It then adds to each row the subject name, the cycle label, whether
 * unassigned current timetable slots exist for that pair and, for vocational rows, the courses,
 * years and classes that offer the subject. The string key from ChaveDisciplinaNivel is what links
 * these sources and removes duplicates between them. GetTurmas and GetProfessoresTurmas give the
 * form its classes and the teachers of a subject in them, each with their registered groups. Save
 * inserts or updates rows in one transaction, and Eliminar deletes a row by id.
 */
using InovarDal;
using static InovarDal.IdentDataConnection;
using ServiceStack.OrmLite;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.Exportacao.Lookups;
using galnevex.Integrations.AGSE.Mappers;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.MISI;
using InovarServices.GLOBAL_.Profissional;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>
    /// All members are static and hold no state: each call opens its own connections, so calls can
    /// come in any order.
    /// </summary>
    public class GrupoRecrutamentoDisciplinaService
    {
        /// <summary>
        /// Makes one list from stored mappings and generated unmapped pairs, then enriches it using
        /// lookups that are each built once for the whole list.
        /// </summary>
        public static Result<List<GrupoRecrutamentoDisciplina>> GetAll(int anoLetivo)
        {
            try
            {
                List<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina> registos;
                using (var c = DBFactory.OpenDbConnection())
                {
                    // Keeps the general rows, which Save stores with a null year, together with
                    // the class-specific rows of this year only.
                    registos = c.Select<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina>(x => x.AnoLetivo == null || x.AnoLetivo == anoLetivo);
                }

                // Only general rows (no class) count as already configured, so a class override
                // for subject 12, level 3 still lets a general "12_3" row be generated.
                var existentes = new HashSet<string>(
                    from r in registos where !r.IdTurma.HasValue select ChaveDisciplinaNivel(r.IdDisciplina, r.IdNivel));

                // Fetched once and used twice: for generating vocational pairs and for building
                // the course descriptions.
                var ofertaProfissional = GetOfertaProfissional(anoLetivo);
                // The callee adds every generated key to existentes, so the set grows during the
                // call.
                var semConfiguracao = GetDisciplinaNivelSemConfiguracao(anoLetivo, existentes, ofertaProfissional);

                // Stored rows come first and generated rows after them, with a null group and no
                // class.
                var lista = registos.Concat(semConfiguracao).ToList();

                // A null app item is treated as regular teaching, both here and in the name lookup
                // below, so the lookup keys match.
                var disciplinas = new galnevex.Integrations.AGSE.Exportacao.Lookups.DisciplinaNomeLookup(
                    from x in lista select Tuple.Create(x.AppItem ?? (int)InovarMais.Core.Shared.AppItem.Ensino, x.IdDisciplina));

                // The vocational level is left out because its cycle label is the fixed text
                // "Ensino profissional".
                var niveis = new NivelEnsino().GetAllIn(
                    (from x in lista where x.IdNivel != (int)NivelEnsinoENSINOBASICO.Profissional select x.IdNivel).Distinct());

                var horariosSemGrupo = GetCombosComHorariosSemGrupo(anoLetivo);

                var cursosProfissional = GetCursosProfissional(ofertaProfissional);

                // The unassigned-timetable flag depends only on subject and level, so every class
                // override of a pair shows the same value. Cursos is filled only for vocational
                // app items and falls back to "Sem turmas no ano letivo" when the subject has no
                // offering this year.
                return Result<List<GrupoRecrutamentoDisciplina>>.FromOk(lista
                    .Select(r => new GrupoRecrutamentoDisciplina()
                    {
                        Id = r.Id,
                        IdDisciplina = r.IdDisciplina,
                        IdNivel = r.IdNivel,
                        GrupoRecrutamento = r.GrupoRecrutamento,
                        IdTurma = r.IdTurma,
                        App = r.AppItem,
                        Disciplina = disciplinas.GetNomeExtenso(r.AppItem ?? (int)InovarMais.Core.Shared.AppItem.Ensino, r.IdDisciplina),
                        Ciclo = r.IdNivel == (int)NivelEnsinoENSINOBASICO.Profissional ? "Ensino profissional" : (niveis.ContainsKey(r.IdNivel) ? niveis[r.IdNivel] : ""),
                        TemHorariosSemGrupo = horariosSemGrupo.Contains(ChaveDisciplinaNivel(r.IdDisciplina, r.IdNivel)),
                        Cursos = r.AppItem == (int)InovarMais.Core.Shared.AppItem.EnsinoProfissional
                            ? (cursosProfissional.TryGetValue(r.IdDisciplina, out string cursos) ? cursos : "Sem turmas no ano letivo")
                            : null
                    })
                    .ToList());
            }
            catch
            {
                // The exception is discarded and only a generic message reaches the caller.
                return Result<List<GrupoRecrutamentoDisciplina>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Returns an empty list when the vocational subsystem is inactive, which turns off both
        /// the vocational pair generation and the course descriptions.
        /// </summary>
        private static List<OfertaProfissionalRow> GetOfertaProfissional(int anoLetivo)
        {
            if (!SubSistema.TemProfissional(false))
            {
                return new List<OfertaProfissionalRow>();
            }

            // Gives one row per distinct subject, course, school year, class and load flag.
            // ComCarga is 1 when the matrix has a total hour load greater than zero.
            var sql = "SELECT DISTINCT MC.FK_Disciplina IdDisciplina, MC.FK_Curso IdCurso, C.Nome Curso, T.FK_Ano IdAno, T.Designacao Turma, CASE WHEN MC.CargaHorariaTotal > 0 THEN 1 ELSE 0 END ComCarga FROM M_Turma T JOIN M_OfertaCurricular OC ON OC.FK_Turma = T.PK_Turma JOIN C_DistribuicaoCurricular DC ON OC.FK_DistribuicaoCurricular = DC.PK_DistribuicaoCurricular JOIN C_MatrizCurricular MC ON DC.FK_MatrizCurricular = MC.PK_MatrizCurricular JOIN C_Curso C ON C.PK_Curso = MC.FK_Curso WHERE T.AnoLectivo = " + anoLetivo;
            // Runs on the vocational database. Column aliases in the query match the
            // OfertaProfissionalRow properties.
            return SQL.Q(BdItem.Profissional, sql, SQL.EmptyParam).ToTypedList<OfertaProfissionalRow>();
        }

        /// <summary>
        /// Returns, for each subject id, a newline-joined text with one line per course that offers
        /// it.
        /// </summary>
        private static Dictionary<int, string> GetCursosProfissional(List<OfertaProfissionalRow> oferta)
        {
            if (!oferta.Any())
            {
                return new Dictionary<int, string>();
            }

            // The offering is known to be non-empty here, so the IN list always has at least one
            // id.
            string idsAnos = string.Join(",", oferta.Select(x => x.IdAno).Distinct());
            // Year designations come from the global database, keyed by year id.
            var anos = SQL.Q(BdItem.Global,
                "SELECT PK_NomeAnoEscolar, Designacao FROM D_NomeAnoEscolar WHERE PK_NomeAnoEscolar IN (" + idsAnos + ")", SQL.EmptyParam)
                .ToTypedList<NomeAnoEscolarRow>()
                .ToDictionary(x => x.PK_NomeAnoEscolar, x => x.Designacao);

            // Vários cursos de ensino profissional podem dar acesso à mesma disciplina, por isso
            // aqui a disciplina junta uma linha por curso (e, dentro de cada curso, os anos e turmas em que o curso dá a disciplina).
            return oferta
                .GroupBy(x => x.IdDisciplina)
                .ToDictionary(
                    porDisciplina => porDisciplina.Key,
                    porDisciplina => string.Join("\n", porDisciplina
                        .GroupBy(x => x.IdCurso)
                        .Select(porCurso =>
                        {
                            // Years without a designation are dropped. Ordering is by string, so
                            // "10.º" sorts before "9.º".
                            var anosDoCurso = porCurso.Select(x => x.IdAno).Distinct()
                                .Where(a => anos.ContainsKey(a))
                                .Select(a => anos[a] + ".º")
                                .OrderBy(a => a)
                                .ToList();
                            // Blank class names are trimmed away and dropped before distinct and
                            // sort.
                            var turmasDoCurso = porCurso.Select(x => (x.Turma ?? "").Trim()).Where(t => t != "").Distinct().OrderBy(t => t).ToList();

                            // Every row in the group shares IdCurso, so the first row's name
                            // stands for the course.
                            var curso = (porCurso.First().Curso ?? "").Trim();
                            // For a course "Técnico X" with years 10 and 11 and classes A and B,
                            // this builds "Técnico X - 10.º, 11.º ano" and then "Técnico X - 10.º,
                            // 11.º ano (A, B)".
                            var cursoComAnos = anosDoCurso.Any()
                                ? $"{curso} - {string.Join(", ", anosDoCurso)} ano"
                                : curso;

                            // With no named classes, only the course and years text is used.
                            return turmasDoCurso.Any()
                                ? $"{cursoComAnos} ({string.Join(", ", turmasDoCurso)})"
                                : cursoComAnos;
                        })
                        .Distinct()
                        .OrderBy(x => x)));
        }

        /// <summary>
        /// Returns the subject–level keys that have at least one current timetable slot with no
        /// recruitment group and no export id, for regular or vocational teaching.
        /// </summary>
        private static HashSet<string> GetCombosComHorariosSemGrupo(int anoLetivo)
        {
            // Procuram-se as manchas atuais que ficaram por atribuir (sem grupo e sem exportação)
            // para depois saber, combo a combo, se havia realmente algo para atribuir.
            var manchas = HorarioBaseManagerService.GetAtuais(anoLetivo)
                .Where(x => (x.AppItem == (int)InovarMais.Core.Shared.AppItem.Ensino || x.AppItem == (int)InovarMais.Core.Shared.AppItem.EnsinoProfissional)
                         && string.IsNullOrEmpty(x.GrupoRecrutamento) && !x.IdExportacao.HasValue)
                .ToList();

            // Returning early avoids the class-level lookup when there is nothing to map.
            if (!manchas.Any())
            {
                return new HashSet<string>();
            }

            // Para cada turma, o ciclo (nível de ensino) correspondente.
            var turmas = manchas.Select(x => Tuple.Create(x.FK_Turma, (InovarMais.Core.Shared.AppItem)x.AppItem)).Distinct().ToList();
            // Maps each (class, app item) pair to its education level. Slots whose pair is missing
            // from the map are skipped below.
            var nivelPorTurma = DisciplinaGrupoRecrutamentoLookup.GetNivelPorTurma(turmas);

            // A slot for subject 7 in a class whose level is 2 produces key "7_2".
            return new HashSet<string>(
                from x in manchas
                where nivelPorTurma.ContainsKey(Tuple.Create(x.FK_Turma, (InovarMais.Core.Shared.AppItem)x.AppItem))
                select ChaveDisciplinaNivel(x.FK_Disciplina, nivelPorTurma[Tuple.Create(x.FK_Turma, (InovarMais.Core.Shared.AppItem)x.AppItem)]));
        }

        /// <summary>
        /// Creates placeholder rows with no group for pairs that have teaching load but are not yet
        /// in existentes, and adds each new key to that set.
        /// </summary>
        private static List<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina> GetDisciplinaNivelSemConfiguracao(int anoLetivo, HashSet<string> existentes, List<OfertaProfissionalRow> ofertaProfissional)
        {
            var resultado = new List<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina>();

            // Toda a disciplina com carga lançada na matriz curricular do ano letivo.
            var sql = "SELECT DISTINCT PK_Disciplina, FK_NivelEnsino FROM M_Turma JOIN M_OfertaCurricular ON FK_Turma = PK_Turma JOIN C_MatrizCurricular ON FK_MatrizCurricular = PK_MatrizCurricular JOIN C_Disciplina ON FK_Disciplina = PK_Disciplina JOIN C_Curso ON FK_Curso = PK_Curso WHERE AnoLectivo = " + anoLetivo + " AND CargaHorariaSemanal > 0";
            // Regular teaching is read from the UsrGlobal database and only counts matrix entries
            // with weekly hours greater than zero.
            var disciplinasNivel = SQL.Q(BdItem.UsrGlobal, sql, SQL.EmptyParam).ToTypedList<DisciplinaNivelRow>();

            foreach (var d in disciplinasNivel)
            {
                var chave = ChaveDisciplinaNivel(d.PK_Disciplina, d.FK_NivelEnsino);
                // HashSet.Add returns false for a key that is already present, which skips both
                // configured pairs and repeats within the query result.
                if (existentes.Add(chave))
                {
                    resultado.Add(new InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina()
                    {
                        IdDisciplina = d.PK_Disciplina,
                        IdNivel = d.FK_NivelEnsino,
                        GrupoRecrutamento = null,
                        IdTurma = null,
                        AppItem = (int)InovarMais.Core.Shared.AppItem.Ensino
                    });
                }
            }

            // E cada disciplina de ensino profissional com carga lançada em alguma das suas matrizes curriculares.
            foreach (var idDisciplina in ofertaProfissional.Where(x => x.ComCarga == 1).Select(x => x.IdDisciplina).Distinct())
            {
                // Vocational subjects always use the single vocational level, whatever course
                // offers them.
                var chave = ChaveDisciplinaNivel(idDisciplina, (int)NivelEnsinoENSINOBASICO.Profissional);
                // A subject that appears under several courses or classes yields one placeholder
                // only.
                if (existentes.Add(chave))
                {
                    resultado.Add(new InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina()
                    {
                        IdDisciplina = idDisciplina,
                        IdNivel = (int)NivelEnsinoENSINOBASICO.Profissional,
                        GrupoRecrutamento = null,
                        IdTurma = null,
                        AppItem = (int)InovarMais.Core.Shared.AppItem.EnsinoProfissional
                    });
                }
            }

            // Rows are in query order: regular pairs first, then vocational ones.
            return resultado;
        }

        /// <summary>
        /// The underscore keeps pairs apart: (1, 23) gives "1_23" and (12, 3) gives "12_3".
        /// </summary>
        private static string ChaveDisciplinaNivel(int idDisciplina, int idNivel)
        {
            return idDisciplina + "_" + idNivel;
        }

        /// <summary>
        /// Códigos e designações dos grupos de recrutamento, ordenados pela designação.
        /// </summary>
        public static Result<List<NamedItem<string>>> GetGruposRecrutamento()
        {
            try
            {
                // Each item's Name is "code - description" and the list is sorted by that Name, so
                // the code leads the ordering.
                return Result<List<NamedItem<string>>>.FromOk(
                    EstadoNacionalAulaMapper.GetGruposRecrutamento()
                        .Select(g => new NamedItem<string>(g.Key, $"{g.Key} - {g.Value}"))
                        .OrderBy(x => x.Name)
                        .ToList());
            }
            catch
            {
                return Result<List<NamedItem<string>>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Turmas do ano letivo, no ensino regular e no profissional, para seleção no formulário.
        /// </summary>
        public static Result<List<DadosTurma>> GetTurmas(int anoLetivo)
        {
            try
            {
                // Regular classes keep their own education level from the class list.
                var turmas = new TurmaService()
                    .DaListaTurmas(1, anoLetivo)
                    .Select(t => new DadosTurma() { IdTurma = t.PK_Turma, NomeTurma = t.NomeTurmaComNomeAnoEscolar, IdNivelEnsino = t.FK_NivelEnsino })
                    .ToList();

                // As turmas de ensino profissional têm um nível de ensino próprio, diferente dos do ensino regular.
                if (SubSistema.TemProfissional(false))
                {
                    // Vocational classes all get the fixed vocational level, which is what
                    // GetProfessoresTurmas filters on when asked for that level.
                    var turmasProfissional = ProfisionalService.DevolveTurmasProfissional(1, anoLetivo, false, false);

                    turmas.AddRange(turmasProfissional
                        .Select(t => new DadosTurma() { IdTurma = t.PK_Turma, NomeTurma = t.NomeTurmaComNomeAnoEscolar, IdNivelEnsino = (int)NivelEnsinoENSINOBASICO.Profissional }));
                }

                // An empty class list is returned as an error rather than an empty success, and
                // GetProfessoresTurmas passes that message on.
                return turmas.Any()
                    ? Result<List<DadosTurma>>.FromOk(turmas)
                    : Result<List<DadosTurma>>.FromError("Não foi possível concluir a operação.");
            }
            catch
            {
                return Result<List<DadosTurma>>.FromError("Não foi possível concluir a operação.");
            }
        }


        /// <summary>
        /// Os professores da disciplina e ciclo indicados que dão aulas nas turmas do ano letivo,
        /// com os grupos de recrutamento que cada um tem registados para a disciplina.
        /// </summary>
        public static Result<List<ProfessorTurmaGrupo>> GetProfessoresTurmas(int anoLetivo, int idDisciplina, int idNivel)
        {
            try
            {
                // Reuses GetTurmas so regular and vocational classes go through the same level
                // assignment.
                var turmas = GetTurmas(anoLetivo);
                if (!turmas.Ok)
                {
                    return Result<List<ProfessorTurmaGrupo>>.FromError(turmas.Message);
                }

                // Grouping by class id keeps one name per id if the same id shows up twice; the
                // first name wins.
                var nomesTurmas = turmas.Value.Where(t => t.IdNivelEnsino == idNivel)
                    .GroupBy(t => t.IdTurma).ToDictionary(g => g.Key, g => g.First().NomeTurma);
                // Having no classes at this level means no teachers, and it also avoids an empty
                // IN list in the queries below.
                if (!nomesTurmas.Any())
                {
                    return Result<List<ProfessorTurmaGrupo>>.FromOk(new List<ProfessorTurmaGrupo>());
                }

                // Class ids are joined into a comma list for the IN clauses.
                var ids = string.Join(",", nomesTurmas.Keys);

                // O ensino profissional tem o seu próprio curso por disciplina, matriz curricular e oferta curricular,
                // por isso os professores dessas turmas vão para outra estrutura que a do ensino regular.
                List<TurmaProfessorRow> docentes;
                // Vocational teacher assignments are read through the curricular distribution
                // table on the vocational database. Regular ones link the matrix directly on
                // UsrGlobal.
                if (idNivel == (int)NivelEnsinoENSINOBASICO.Profissional)
                {
                    // With the subsystem inactive, the vocational branch returns an empty list
                    // instead of querying.
                    if (!SubSistema.TemProfissional(false))
                    {
                        return Result<List<ProfessorTurmaGrupo>>.FromOk(new List<ProfessorTurmaGrupo>());
                    }

                    var sqlProfissional = "SELECT DISTINCT OC.FK_Turma IdTurma, OP.Fk_Professor IdProfessor FROM M_ProfessorTurno OP JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = OP.Fk_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular JOIN C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular WHERE MC.FK_Disciplina = " + idDisciplina + " AND OC.FK_Turma IN (" + ids + ")";
                    docentes = SQL.Q(BdItem.Profissional, sqlProfissional, SQL.EmptyParam).ToTypedList<TurmaProfessorRow>();
                }
                else
                {
                    var sqlEnsino = "SELECT DISTINCT OC.FK_Turma IdTurma, OP.FK_Professor IdProfessor FROM M_OfertaProfessor OP JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = OP.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular WHERE MC.FK_Disciplina = " + idDisciplina + " AND OC.FK_Turma IN (" + ids + ")";
                    docentes = SQL.Q(BdItem.UsrGlobal, sqlEnsino, SQL.EmptyParam).ToTypedList<TurmaProfessorRow>();
                }

                // Returning here avoids an empty professor IN list.
                if (!docentes.Any())
                {
                    return Result<List<ProfessorTurmaGrupo>>.FromOk(new List<ProfessorTurmaGrupo>());
                }

                // Distinct professor ids are shared by the name query and the group query.
                var idsProf = string.Join(",", docentes.Select(p => p.IdProfessor).Distinct());
                var nomes = SQL.Q(BdItem.Global,
                    "SELECT PK_Professor, Nome FROM D_Professor WHERE PK_Professor IN (" + idsProf + ")", SQL.EmptyParam)
                    .ToTypedList<ProfessorNomeRow>().ToDictionary(p => p.PK_Professor, p => p.Nome);

                var nomesGrupo = EstadoNacionalAulaMapper.GetGruposRecrutamento();

                // Each registered group is turned into a code with GrupoDoDocente, and empty codes
                // are dropped. Per teacher, codes are made distinct and sorted, and labelled "code
                // - name" when the code has a known name, otherwise just the code.
                var gruposPorProfessor = SQL.Q(BdItem.Global,
                    "SELECT FK_Professor, IdEnumGrupo FROM D_ProfessorGrupo WHERE FK_Professor IN (" + idsProf + ")", SQL.EmptyParam)
                    .ToTypedList<ProfessorGrupoRow>()
                    .Select(g => new { g.FK_Professor, Codigo = HorarioBaseManagerService.GrupoDoDocente(g.IdEnumGrupo) })
                    .Where(g => g.Codigo != "")
                    .GroupBy(g => g.FK_Professor)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Codigo).Distinct().OrderBy(x => x)
                        .Select(codigo => new NamedItem<string>(codigo, nomesGrupo.TryGetValue(codigo, out string n) ? $"{codigo} - {n}" : codigo))
                        .ToList());

                // The class indexer cannot miss, because the queries were limited to ids in
                // nomesTurmas. A teacher with no name gets "", and one with no groups gets an
                // empty list. Results are sorted by class, then teacher.
                return Result<List<ProfessorTurmaGrupo>>.FromOk(docentes
                    .Select(p => new ProfessorTurmaGrupo()
                    {
                        IdTurma = p.IdTurma,
                        Turma = nomesTurmas[p.IdTurma],
                        IdProfessor = p.IdProfessor,
                        Professor = nomes.TryGetValue(p.IdProfessor, out string n) ? n : "",
                        Grupos = gruposPorProfessor.TryGetValue(p.IdProfessor, out var grupos) ? grupos : new List<NamedItem<string>>()
                    })
                    .OrderBy(x => x.Turma).ThenBy(x => x.Professor)
                    .ToList());
            }
            catch
            {
                return Result<List<ProfessorTurmaGrupo>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Properties match the aliases in the offering query.
        /// </summary>
        private class OfertaProfissionalRow
        {
            public int IdDisciplina { get; set; }

            // Curso e designação para descrever onde a disciplina é dada na lista da vista.
            public int IdCurso { get; set; }
            public string Curso { get; set; }
            public int IdAno { get; set; }
            public string Turma { get; set; }

            // 1 quando a matriz curricular tem carga horária lançada.
            public int ComCarga { get; set; }
        }

        /// <summary>
        /// Holds one row of the year designation query used by GetCursosProfissional.
        /// </summary>
        private class NomeAnoEscolarRow
        {
            public int PK_NomeAnoEscolar { get; set; }
            public string Designacao { get; set; }
        }

        /// <summary>
        /// Holds one row of the regular subject–level query in GetDisciplinaNivelSemConfiguracao.
        /// </summary>
        private class DisciplinaNivelRow
        {
            public int PK_Disciplina { get; set; }
            public int FK_NivelEnsino { get; set; }
        }

        /// <summary>
        /// Used for both the regular and the vocational teacher assignment queries.
        /// </summary>
        private class TurmaProfessorRow
        {
            public int IdTurma { get; set; }
            public int IdProfessor { get; set; }
        }

        /// <summary>
        /// Holds one row of the professor name query.
        /// </summary>
        private class ProfessorNomeRow
        {
            public int PK_Professor { get; set; }
            public string Nome { get; set; }
        }

        /// <summary>
        /// IdEnumGrupo is passed through GrupoDoDocente to get a group code.
        /// </summary>
        private class ProfessorGrupoRow
        {
            public int FK_Professor { get; set; }
            public string IdEnumGrupo { get; set; }
        }

        /// <summary>
        /// Updates existing rows or inserts new ones for every entry, all in one transaction, so a
        /// failure commits none of them.
        /// </summary>
        public static Result Save(List<GrupoRecrutamentoDisciplina> registos, string user, string ip, int anoLetivo)
        {
            // A null list fails before any connection is opened.
            if (registos == null)
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
            // The user and IP text is built once, outside the try block, and passed to every save.
            string userIp = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);

            try
            {
                using (var c = DBFactory.OpenDbConnection())
                using (var trans = c.OpenTransaction())
                {
                    foreach (var registo in registos)
                    {
                        InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina linha = null;

                        // Only a positive Id is looked up. A zero Id, or an Id with no stored row,
                        // leads to an insert.
                        if (registo.Id > 0)
                        {
                            linha = c.GetByIdParam<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina>(registo.Id);
                        }

                        if (linha == null)
                        {
                            linha = new InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina();
                        }

                        linha.IdDisciplina = registo.IdDisciplina;
                        linha.IdNivel = registo.IdNivel;
                        linha.GrupoRecrutamento = registo.GrupoRecrutamento;
                        linha.IdTurma = registo.IdTurma;
                        linha.AppItem = registo.App;
                        // General rows are stored without a year so they apply to every year,
                        // while class overrides are tied to anoLetivo. GetAll's year filter relies
                        // on this.
                        linha.AnoLetivo = registo.IdTurma == null ? null : anoLetivo;

                        c.Save(linha, userIp);
                    }
                    // An exception before this point skips the commit, and disposing the
                    // transaction then rolls back the rows already saved.
                    trans.Commit();
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Deletes one mapping row by primary key.
        /// </summary>
        public static Result Eliminar(int id, int anoLetivo, string user, string ip)
        {
            try
            {
                using (var c = DBFactory.OpenDbConnection())
                {
                    // The number of rows deleted is ignored, so the result is Ok even when no row
                    // had that id.
                    c.DeleteById<InovarDal.IdentOrmModel.GrupoRecrutamentoDisciplina>(id);
                }
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível eliminar o registo.");
            }
        }
    }
}
