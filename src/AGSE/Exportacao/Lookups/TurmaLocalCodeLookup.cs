/*
 * Builds local class codes for the regular and professional classes of one school year. The
 * constructor loads everything once: school-year names from the administration database and, per
 * subsystem, a map from each class id to a principal class id and name. Classes grouped for export
 * point to their principal; other classes point to themselves. BuildCodigoTurma only reads these
 * maps, so no query runs per call. The professional map stays empty unless temProfissional is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
    public class TurmaLocalCodeLookup
    {

        private const string RegularPrefix = "REG_";

        //use same as in RCA
        private const string ProfissionalPrefix = "PRO_";

        private readonly Dictionary<int, string> _anosEscolares;

        /// <summary>
        /// Not readonly, and it starts empty. The constructor replaces it only when the
        /// professional subsystem exists; otherwise every lookup misses.
        /// </summary>
        private Dictionary<int, Tuple<int, string>> _turmasAgrupadasProfissional = new Dictionary<int, Tuple<int, string>>();

        /// <summary>
        /// Each value is (principal class id, principal name). For an ungrouped class, the
        /// principal is the class itself.
        /// </summary>
        private readonly Dictionary<int, Tuple<int, string>> _turmasAgrupadasRegular;




        /// <summary>
        /// LoadAnosEscolares writes into _anosEscolares, so the dictionary must be created before
        /// that call.
        /// </summary>
        public TurmaLocalCodeLookup(int anoLetivo, bool temProfissional)
        {
            _anosEscolares = new Dictionary<int, string>();
            LoadAnosEscolares();

            _turmasAgrupadasRegular = LoadTurmasAgrupadasRegular(anoLetivo);
            if (temProfissional)
            {
                _turmasAgrupadasProfissional = LoadTurmasAgrupadasProfissional(anoLetivo);
            }
        }

        private void LoadAnosEscolares()
        {
            const string query = @"SELECT PK_NomeAnoEscolar, Designacao FROM D_NomeAnoEscolar";
            foreach (var anoEscolar in SQL
                .Q(BdItem.Administracao, query, SQL.EmptyParam)
                .ToTypedList<AnoEscolarRow>())
            {
                // If a key repeats, the last row's name wins.
                _anosEscolares[anoEscolar.PK_NomeAnoEscolar] = anoEscolar.Designacao;
            }
        }
        /// <summary>
        /// First maps every class of the year to itself, then overwrites each grouped class with
        /// its principal. If the principal row is not found, the name is empty.
        /// </summary>
        private Dictionary<int,Tuple<int, string>> LoadTurmasAgrupadasRegular(int anoLetivo)
        {
            var turmaRows = SQL
                .Q( BdItem.ESECEP, "SELECT PK_Turma, Designacao FROM M_Turma WHERE AnoLectivo = " + anoLetivo, SQL.EmptyParam )
                .ToTypedList<TurmaRow>();
            var result = new Dictionary<int, Tuple<int, string>>();

            foreach (var t in turmaRows)
            {
                result[t.PK_Turma] = Tuple.Create( t.PK_Turma, t.Designacao );
            }

            // With no classes, the grouping query is skipped, which avoids an empty IN list.
            if ( !turmaRows.Any() )
            {
                return result;
            }
            var turmaIds = turmaRows.Select( t => t.PK_Turma ).Distinct().ToList();
            const string agrupadasQueryFormat = @"SELECT FK_TurmaPrincipal, FK_TurmaAgrupada FROM M_TurmaAgrupadaParaMISI WHERE Regular <> 0 AND FK_TurmaAgrupada IN ({0})";
            var agrupadaRows = SQL
                .Q( BdItem.ESECEP,
                    string.Format( agrupadasQueryFormat, string.Join( ",", turmaIds ) ),
                    SQL.EmptyParam )
                .ToTypedList<AgrupacaoRow>();
            // Runs one query per grouping row to read the principal's name by id. The lookup has
            // no year filter.
            foreach ( var agrupadaRow in agrupadaRows )
            {
                const string agrupadasQueryPrincipalFormat = @"SELECT Designacao FROM M_Turma WHERE PK_Turma = {0}";
                var principalRow = SQL
                    .Q( BdItem.ESECEP,
                        string.Format( agrupadasQueryPrincipalFormat, agrupadaRow.FK_TurmaPrincipal ),
                        SQL.EmptyParam )
                    .ToTypedList<DesignacaoRow>();
                result[agrupadaRow.FK_TurmaAgrupada] = Tuple.Create( agrupadaRow.FK_TurmaPrincipal, principalRow.Any() ? principalRow.First().Designacao : "" );
            }

            return result;
        }

        /// <summary>
        /// Works like the regular loader, except that classes and principal names come from the
        /// professional database. The grouping table is still read from the regular one, with
        /// Profissional &lt;&gt; 0.
        /// </summary>
        private Dictionary<int, Tuple<int, string>> LoadTurmasAgrupadasProfissional( int anoLetivo )
        {
            var turmaRows = SQL
                .Q( BdItem.E_Digital,
                    "select PK_Turma, Designacao from m_turma where anolectivo = " + anoLetivo,
                    SQL.EmptyParam )
                .ToTypedList<TurmaRow>();
            var result = new Dictionary<int, Tuple<int, string>>();

            foreach ( var t in turmaRows )
            {
                result[t.PK_Turma] = Tuple.Create( t.PK_Turma, t.Designacao );
            }

            if ( !turmaRows.Any() )
            {
                return result;
            }
            var turmaIds = turmaRows.Select( t => t.PK_Turma ).Distinct().ToList();
            const string agrupadasQueryFormat = @"SELECT FK_TurmaPrincipal, FK_TurmaAgrupada FROM M_TurmaAgrupadaParaMISI WHERE Profissional <> 0 AND FK_TurmaAgrupada IN ({0})";
            var agrupadaRows = SQL
                .Q( BdItem.ESECEP,
                    string.Format( agrupadasQueryFormat, string.Join( ",", turmaIds ) ),
                    SQL.EmptyParam )
                .ToTypedList<AgrupacaoRow>();
            foreach ( var agrupadaRow in agrupadaRows )
            {
                const string agrupadasQueryPrincipalFormat = @"select Designacao from m_turma where pk_turma = {0}";
                var principalRow = SQL
                    .Q( BdItem.E_Digital,
                        string.Format( agrupadasQueryPrincipalFormat, agrupadaRow.FK_TurmaPrincipal ),
                        SQL.EmptyParam )
                    .ToTypedList<DesignacaoRow>();
                result[agrupadaRow.FK_TurmaAgrupada] = Tuple.Create( agrupadaRow.FK_TurmaPrincipal, principalRow.Any() ? principalRow.First().Designacao : "" );
            }

            return result;
        }
        /// <summary>
        /// Throws KeyNotFoundException when idTurma is missing from the relevant map. For example,
        /// any professional call fails when that map was never loaded.
        /// </summary>
        public string BuildCodigoTurma(AppItem appItem, int idTurma, int idAno)
        {
            if (appItem == AppItem.E_Digital)
            {
                // Only year ids 14, 15 and 16 give a year part, computed as idAno minus 4, so 15
                // gives "11". For a class mapped to (42, "A") with idAno 15, the code is
                // PRO_42-11A.
                var designacaoAno = idAno == 14 || idAno == 15 || idAno == 16 ? (idAno - 4).ToString() : "";
                var turmaProfissional = _turmasAgrupadasProfissional[idTurma];
                return ProfissionalPrefix + turmaProfissional.Item1 + "-" + designacaoAno + turmaProfissional.Item2;
            }
            // An unknown year id leaves the year part empty instead of failing. With principal 7,
            // name "B" and no year, the code is REG_7-B.
            if (!_anosEscolares.TryGetValue(idAno, out var designacaoAnoEscolar))
            {
                designacaoAnoEscolar = "";
            }

            var turmaRegular = _turmasAgrupadasRegular[idTurma];
            return RegularPrefix + turmaRegular.Item1 + "-" + designacaoAnoEscolar + turmaRegular.Item2;
        }

        private class AnoEscolarRow
        {
            public int PK_NomeAnoEscolar { get; set; }
            public string Designacao { get; set; }
        }

        private class TurmaRow
        {
            public int PK_Turma { get; set; }
            public string Designacao { get; set; }
        }

        private class AgrupacaoRow
        {
            public int FK_TurmaPrincipal { get; set; }
            public int FK_TurmaAgrupada { get; set; }
        }

        private class DesignacaoRow
        {
            public string Designacao { get; set; }
        }
    }
}
