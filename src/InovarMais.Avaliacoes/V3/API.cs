/*
 * Reads stored evaluations of one origin and application from the identity database's Avaliacao
 * table. The API instance fixes origin and application. ListarTodasAsAvaliacoes narrows by school
 * year in SQL, then by type and pupil in memory, mapping each row to an Avaliacao.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarMais.Avaliacoes.V3
{
    public enum TiposDeAvaliacaoAPI
    {
        AI
    }

    /// <summary>The subject key of an evaluation, stored as its JSON.</summary>
    public class DTODisciplina
    {
        public int IdDisciplina { get; set; }
        public int IdGrupoOpcaoDisciplinar { get; set; }
        public int IdTipoDisciplina { get; set; }

        public DTODisciplina(int idDisciplina, int idGrupoOpcaoDisciplinar, int idTipoDisciplina)
        {
            IdDisciplina = idDisciplina;
            IdGrupoOpcaoDisciplinar = idGrupoOpcaoDisciplinar;
            IdTipoDisciplina = idTipoDisciplina;
        }
    }

    public class Avaliacao
    {
        public int Id { get; set; }
        public string Aluno { get; set; }
        public string Momento { get; set; }
        public string Disciplina { get; set; }
        public string Actividade { get; set; }
        public string NotaValor { get; set; }
        public bool NotaPositiva { get; set; }
    }

    /// <summary>The evaluations of an origin and application, kept in the Avaliacao table of the identity database.</summary>
    public class API
    {
        private readonly string _origem;
        /// <summary>
        /// Passed to SQL as its number, so AppItem names sharing a value read the same rows: an API
        /// built with AppItem.Ident queries AppItem = 2, as Regular does.
        /// </summary>
        private readonly AppItem _app;

        public API(string origem, AppItem app)
        {
            _origem = origem;
            _app = app;
        }

        public IEnumerable<Avaliacao> ListarTodasAsAvaliacoes(int anoLetivo, List<string> tipos, List<string> alunos)
        {
            var dt = SQL.Q(BdItem.Ident,
                "SELECT Id, Tipo, Aluno, Momento, Disciplina, Actividade, NotaValor, NotaPositiva FROM Avaliacao WHERE Origem = @origem AND AppItem = @app AND AnoLetivo = @ano",
                SQL.Parameter("origem", _origem), SQL.Parameter("app", (int)_app), SQL.Parameter("ano", anoLetivo));
            // Both lists are required: a null list throws on Contains, and an empty one yields no
            // results. Rows whose Tipo or Aluno is NULL pass only when the list holds null, and a
            // NULL NotaPositiva maps to false. ToList builds the result once, so enumerating it
            // again does not re-run the filter.
            return dt.Rows.Cast<DataRow>()
                .Where(r => tipos.Contains(r["Tipo"] as string) && alunos.Contains(r["Aluno"] as string))
                .Select(r => new Avaliacao
                {
                    Id = Convert.ToInt32(r["Id"]),
                    Aluno = r["Aluno"] as string,
                    Momento = r["Momento"] as string,
                    Disciplina = r["Disciplina"] as string,
                    Actividade = r["Actividade"] as string,
                    NotaValor = r["NotaValor"] as string,
                    NotaPositiva = !r.IsNull("NotaPositiva") && Convert.ToBoolean(r["NotaPositiva"])
                })
                .ToList();
        }
    }
}
