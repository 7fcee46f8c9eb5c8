/*
 * Builds the assessment-instrument export (JS_Instrumento) for one school year. Raw rows come from
 * up to three SQL queries. School ids, teacher ids and instrument ids are then resolved through
 * dictionaries built once, and rows that cannot be resolved are dropped. The rest are grouped into
 * a school → class → subject/teacher → instrument tree. Generate is the single public entry, and
 * _ctx supplies the year, the professional flag and the header fields. LookupCodigoPostal is an
 * independent helper that loads postal codes up front and answers lookups from memory.
 */
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Models;
using IgefeLIB.Models;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    /// <summary>
    /// Loads every requested postal code in one call at construction, so each later GetCodigoPostal
    /// is only a dictionary read.
    /// </summary>
    public class LookupCodigoPostal
    {

        /// <summary>
        /// Keyed by postal-code id and filled only in the constructor; it is never modified
        /// afterwards.
        /// </summary>
        private readonly Dictionary<int, InovarDal.DALMISI.T_Codigos_Postai> _hash;

        public LookupCodigoPostal(List<int> idsCP)
        {
            _hash = UtilService.HashCodigoPostal(idsCP);
        }

        /// <summary>
        /// Returns (4-digit code, 3-digit suffix, locality); an unknown id gives ("0000", "000",
        /// ""). Null parts become empty before padding, so Codigo "123" with a null CP3 gives
        /// "0123" and "000". PadLeft never truncates, so longer values pass through unchanged.
        /// </summary>
        public Tuple<string, string, string> GetCodigoPostal(int idCP)
        {
            if (_hash.TryGetValue(idCP, out var cp) == false)
            {
                return Tuple.Create("0000", "000", "");
            }

            return Tuple.Create(
                (cp.Codigo ?? "").PadLeft(4, '0'),
                (cp.CP3 ?? "").PadLeft(3, '0'),
                cp.Localidade ?? ""
            );
        }
    }
    public class ExpInstrumentos
    {
        private readonly ContextoExportacao _ctx;

        /// <summary>
        /// Internal, so instances are created only within this assembly; the context is kept for
        /// Generate and GetDataSource.
        /// </summary>
        internal ExpInstrumentos(ContextoExportacao ctx)
        {
            _ctx = ctx;
        }

        public JS_Instrumento Generate()
        {
            var bruto = GetDataSource();

            // Both lookups are built from distinct ids. A row whose school or teacher has no entry
            // is skipped by the filter on the loop below.
            var hashEscolas = UtilService.HashEscolaAgrupamento(bruto.Select(x => x.FK_Escola).Distinct().ToList());
            var hashProfessores = LoaderHelpers.GetHashProfessoresNif(bruto.Select(x => x.FK_Professor).Distinct().ToList());

            var listaInstrumentos = bruto.Where(x => x.IdInstrumento.HasValue).Select(x => x.IdInstrumento.Value).Distinct().ToList();
            // Only rows from the first query carry IdInstrumento. With no such rows the catalogue
            // call is skipped and an empty dictionary is used.
            var hashInstrumentos = listaInstrumentos.Any() ? CriteriosV2Factory.GetInstrumentosByIds(listaInstrumentos).ToDictionary(k => k.Id, v => v.Instrumento) : new Dictionary<int, string>();

            var dados = new List<registo>();
            foreach (var registo in bruto.Where(x => hashEscolas.ContainsKey(x.FK_Escola) && hashProfessores.ContainsKey(x.FK_Professor)))
            {
                var instrumentoFinal = registo.Instrumento;
                // With an id, the instrument name comes from the catalogue, and a row whose id is
                // not there is dropped. Without an id, the Instrumento column text is used as is.
                if (registo.IdInstrumento.HasValue)
                {
                    if (!hashInstrumentos.ContainsKey(registo.IdInstrumento.Value))
                    {
                        continue;
                    }

                    instrumentoFinal = hashInstrumentos[registo.IdInstrumento.Value];
                }

                dados.Add(new registo
                {
                    CodigoEscolaMISI = hashEscolas[registo.FK_Escola].CodigoEscolaMISI,
                    PK_Turma = registo.PK_Turma,
                    FK_Ano = registo.FK_Ano,
                    Igefe = registo.Igefe,
                    NumeroContribuinte = hashProfessores[registo.FK_Professor],
                    Data = registo.Data,
                    Instrumento = instrumentoFinal,
                    AplicacaoOrigem = registo.AplicacaoOrigem,
                });
            }

            // Maps PK_Turma to the (Item1, Item2) pair used to build class codes. The professional
            // map is loaded only when TemProfissional is set and otherwise stays empty.
            var dAgrupados = SharedFunctions.GetDicionarioDeAgrupacoesRegular(_ctx.AnoLetivo);
            var dAgrupadosPro = new Dictionary<int, Tuple<int, string>>();
            if (_ctx.TemProfissional)
            {
                dAgrupadosPro = SharedFunctions.GetDicionarioDeAgrupacoesProfissional(_ctx.AnoLetivo);
            }

            // Year designations are only needed for regular-origin rows, so only their FK_Ano
            // values are loaded.
            var hashAnos = UtilService.HashNomeAnoEscolar(dados.Where(x => x.AplicacaoOrigem == (int)AppItem.OLMatrizPrincipal).Select(x => x.FK_Ano).Distinct().ToList());

            // Chooses the map by AplicacaoOrigem; the dictionary indexer throws
            // KeyNotFoundException if a class is missing from the chosen map.
            Func<registo, Tuple<int, string>> turmaEnviada = (x) => (x.AplicacaoOrigem == (int)AppItem.OLMatrizPrincipal ? dAgrupados : dAgrupadosPro)[x.PK_Turma];

            // Collects all distinct (Item1, origin) pairs so the ME class numbers are resolved
            // together before grouping.
            var codigoTurmaME = new LookupCodigoTurmaME(dados.Select(x => new Tuple<int, AppItem>(turmaEnviada(x).Item1, (AppItem)x.AplicacaoOrigem)).Distinct().ToList());
            var hashCacheDisciplina = new Dictionary<string, Disciplina>();

            var escolas = new List<JS_Instrumento.pesc>();
            foreach (var escola in dados.GroupBy(x => x.CodigoEscolaMISI))
            {
                var turmas = new List<JS_Instrumento.ptrm>();

                // Several PK_Turma values fall into one group when they share origin, year and
                // mapped (Item1, Item2) pair.
                foreach (var turma in escola.GroupBy(x => new { x.AplicacaoOrigem, Turma = turmaEnviada(x), x.FK_Ano }))
                {
                    var turmaInfo = turma.Key.Turma;
                    var codigoTurma = "";

                    var numTurmaME = codigoTurmaME.GetCodigoTurmaME(turmaInfo.Item1, (AppItem)turma.Key.AplicacaoOrigem);

                    // Regular code: RegularTurma prefix, Item1, "-", year designation, then Item2.
                    // For example, Item1 5, designation "X" and Item2 "A" give the prefix followed
                    // by "5-XA"; a year missing from hashAnos leaves the designation empty.
                    if (turma.Key.AplicacaoOrigem == (int)AppItem.OLMatrizPrincipal)
                    {
                        var designacaoAno = "";
                        if (hashAnos.TryGetValue(turma.Key.FK_Ano, out var ano))
                        {
                            designacaoAno = ano.Designacao;
                        }

                        codigoTurma = $"{Prefixos.RegularTurma}{turmaInfo.Item1}-{designacaoAno}{turmaInfo.Item2}";
                    }
                    else
                    {
                        var anoCurso = "";
                        // Professional FK_Ano 14, 15 and 16 become "10", "11" and "12"; any other
                        // value leaves anoCurso empty in the code.
                        if (turma.Key.FK_Ano == 14)
                        {
                            anoCurso = "10";
                        }
                        if (turma.Key.FK_Ano == 15)
                        {
                            anoCurso = "11";
                        }
                        if (turma.Key.FK_Ano == 16)
                        {
                            anoCurso = "12";
                        }

                        codigoTurma = $"{Prefixos.ProfissionalTurma}{turmaInfo.Item1}-{anoCurso}{turmaInfo.Item2}";
                    }

                    // True when the group merged more than one PK_Turma; the same instrument may
                    // then appear once per merged class and is de-duplicated further down.
                    var repetirCodigoTurma = turma.Select(x => x.PK_Turma).Distinct().Count() > 1;

                    // Agrupar nif+igefe
                    var listaProf = new List<JS_Instrumento.pdscpl>();
                    foreach (var n in turma.GroupBy(x => new { x.Igefe, x.NumeroContribuinte }))
                    {
                        // A null, empty or "{}" Igefe payload yields no subject entry for that
                        // teacher.
                        if (string.IsNullOrEmpty(n.Key.Igefe) || n.Key.Igefe == "{}")
                        {
                            continue;
                        }

                        Disciplina disciplina = null;
                        // The parsed subject is cached by its raw JSON text, so identical strings
                        // are parsed once across all schools and classes.
                        if (hashCacheDisciplina.TryGetValue(n.Key.Igefe, out disciplina) == false)
                        {
                            disciplina = n.Key.Igefe.FromJson<Disciplina>();
                            hashCacheDisciplina[n.Key.Igefe] = disciplina;
                        }
                        var lstInstrumentos = new List<JS_Instrumento.pinstr>();
                        foreach (var x in n)
                        {
                            // An unrecognised description gives an empty type code, but the
                            // instrument is still exported.
                            var tpInstr = GetTipoInstrumento(x.Instrumento);
                            lstInstrumentos.Add(new JS_Instrumento.pinstr(tpInstr, x.Instrumento, x.Data.To_ddmmyyyy_ZeroPadded()));
                        }

                        if (repetirCodigoTurma)
                        {
                            // Keeps the first of each (type, description, formatted date) triple,
                            // so instruments differing only in time of day on the same date also
                            // collapse.
                            lstInstrumentos = lstInstrumentos.GroupBy(i => Tuple.Create(i.tp_instr, i.des_instr, i.dt_instr))
                                                             .Select(g => g.First())
                                                             .ToList();
                        }

                        // Convert.ToInt32 throws FormatException on a non-numeric NIF string and
                        // returns 0 for null.
                        listaProf.Add(new JS_Instrumento.pdscpl(disciplina.cod_disciplina, Convert.ToInt32(n.Key.NumeroContribuinte), lstInstrumentos));
                    }
                    // Classes without subject entries are omitted, and schools without classes are
                    // omitted below.
                    if (listaProf.Any())
                    {
                        turmas.Add(new JS_Instrumento.ptrm(codigoTurma, numTurmaME, listaProf));
                    }
                }

                if (turmas.Any())
                {
                    escolas.Add(new JS_Instrumento.pesc(escola.Key, turmas));
                }
            }

            // Two last digits of the start year followed by those of the next year: AnoLetivo 2100
            // gives "00" + "01" = "0001". A value with fewer than four digits makes Substring
            // throw.
            var anoLetivo = _ctx.AnoLetivo.ToString().Substring(2, 2) + (_ctx.AnoLetivo + 1).ToString().Substring(2, 2);

            return new JS_Instrumento(_ctx.DataExportacao.To_ddmmyyyy_ZeroPadded(), _ctx.Software, _ctx.Versao, _ctx.CodUnidadeOrganica, anoLetivo, escolas);
        }

        /// <summary>
        /// Constrói o dicionário de sinónimos uma vez na inicialização.
        /// </summary>
        private static readonly Dictionary<string, string> TiposInstrumento = ConstruirTiposInstrumento();

        /// <summary>
        /// Keys go through the same ToLower().StripAccents() chain as GetTipoInstrumento, so both
        /// must stay in step. A repeated key would overwrite the earlier code.
        /// </summary>
        private static Dictionary<string, string> ConstruirTiposInstrumento()
        {
            var mapa = new Dictionary<string, string>();

            foreach (var instrumento in new[] { "Teste", "Exame" })
            {
                mapa[instrumento.ToLower().StripAccents()] = "TES";
            }

            foreach (var instrumento in new[] { "Trabalho", "projeto individual", "projeto em grupo" })
            {
                mapa[instrumento.ToLower().StripAccents()] = "TRA";
            }

            mapa["Apresentação oral".ToLower().StripAccents()] = "APR";
            mapa["Ficha de trabalho".ToLower().StripAccents()] = "FIC";
            mapa["Questionário".ToLower().StripAccents()] = "QST";
            mapa["Portefólio".ToLower().StripAccents()] = "PRT";
            mapa["Questão de aula".ToLower().StripAccents()] = "QAL";
            mapa["Relatório".ToLower().StripAccents()] = "REL";

            return mapa;
        }

        /// <summary>
        /// Exact match after normalisation with no trimming, so surrounding spaces miss and give
        /// "". A null description throws NullReferenceException at ToLower.
        /// </summary>
        private static string GetTipoInstrumento(string descricao)
        {
            var clean = descricao.ToLower().StripAccents();

            return TiposInstrumento.TryGetValue(clean, out var tipo) ? tipo : "";
        }

        /// <summary>
        /// Concatenates the rows of up to three queries into one list. DISTINCT applies only within
        /// each query, not across them.
        /// </summary>
        private List<registoBruto> GetDataSource()
        {
            var pRegular = SQL.Parameter("AnoLetivo", _ctx.AnoLetivo);

            // Regular rows from the criteria table in the Avaliacao2 database supply IdInstrumento
            // rather than text. AplicacaoOrigem is a literal, and the isnull(…, 0) comparisons let
            // a missing subject type match a null type.
            var sql = $@"select distinct t.fk_escola FK_Escola, PK_Turma, FK_Ano, dtmisi.Igefe, c.IdProfessor FK_Professor, Data, c.IdInstrumento, {(int)AppItem.OLMatrizPrincipal} AplicacaoOrigem
from M_Turma t
join M_OfertaCurricular oc on PK_Turma = oc.FK_Turma
join C_MatrizCurricular mc on oc.FK_MatrizCurricular = mc.PK_MatrizCurricular

Left Join C_CorrespondenciaTipoDisciplinasSecundario cTipoSec on cTipoSec.Fk_MatrizCurricular = PK_MatrizCurricular

join D_DisciplinaTurmaMISI dtmisi on
	PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and
	PK_Turma = dtmisi.FK_Turma and
	dtmisi.AppItem = {(int)AppItem.OLMatrizPrincipal} and (dtmisi.fk_nivel = t.FK_Ano or isnull(dtmisi.fk_nivel, 0) = 0)

join {SQL.GetBdName(BdItem.Avaliacao2)}.dbo.D_CriteriosAvalV2Avaliacao c on
	PK_Turma = c.IdTurma and
	FK_Disciplina = IdDisciplina and
	FK_GrupoOpcaoDisciplinar = IdGrupo and
	isnull(cTipoSec.Fk_TipoDisciplina, 0) = isnull(IdTipo, 0)

where T.AnoLectivo = @AnoLetivo And dtmisi.ExportarParaMISI = 1";

            var l = sql.Q(BdItem.Default, pRegular).ToTypedList<registoBruto>();

            var pPro = SQL.Parameter("AnoLetivo", _ctx.AnoLetivo);

            // Also regular-origin rows, taken from p_professorteste with a descriptive instrument
            // text. IdInstrumento stays null, so Generate uses the text directly.
            var sqlPro = $@"select distinct t.fk_escola FK_Escola, PK_Turma, t.FK_Ano, dtmisi.Igefe, c.FK_Professor, Data, c.DescricaoInstrumento Instrumento, c.AplicacaoOrigem
from M_Turma t
join M_OfertaCurricular oc on PK_Turma = oc.FK_Turma
join C_MatrizCurricular mc on oc.FK_MatrizCurricular = mc.PK_MatrizCurricular

Left Join C_CorrespondenciaTipoDisciplinasSecundario cTipoSec on cTipoSec.Fk_MatrizCurricular = PK_MatrizCurricular

join D_DisciplinaTurmaMISI dtmisi on
	PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and
	PK_Turma = dtmisi.FK_Turma and
	dtmisi.AppItem = {(int)AppItem.OLMatrizPrincipal} and (dtmisi.fk_nivel = t.FK_Ano or isnull(dtmisi.fk_nivel, 0) = 0)

join p_professorteste c on
	PK_Turma = c.FK_Turma and
	mc.FK_Disciplina = c.FK_Disciplina and
	mc.FK_GrupoOpcaoDisciplinar = c.FK_GrupoOpcaoDisciplinar and
	c.AplicacaoOrigem = {(int)AppItem.OLMatrizPrincipal} and
	isnull(cTipoSec.Fk_TipoDisciplina, 0) = isnull(c.FK_TipoDisciplina, 0)

where T.AnoLectivo = @AnoLetivo And dtmisi.ExportarParaMISI = 1";

            l.AddRange(sqlPro.Q(BdItem.Default, pPro).ToTypedList<registoBruto>());


            // The professional query runs only when TemProfissional is set. It executes on the
            // Profissional database and joins back to the default database by name, using
            // FK_EscolaAgrupamento as the school.
            if (_ctx.TemProfissional)
            {
                var pProfissional = SQL.Parameter("AnoLetivo", _ctx.AnoLetivo);

                var sqlProfissional = $@"select distinct t.FK_EscolaAgrupamento FK_Escola, PK_Turma, t.FK_Ano, dtmisi.Igefe, c.FK_Professor, Data, c.DescricaoInstrumento Instrumento, c.AplicacaoOrigem
from M_Turma t
join M_OfertaCurricular oc on PK_Turma = oc.FK_Turma
join C_DistribuicaoCurricular dc on oc.FK_DistribuicaoCurricular = dc.PK_DistribuicaoCurricular
join C_MatrizCurricular mc on dc.FK_MatrizCurricular = mc.PK_MatrizCurricular

join {SQL.GetBdName(BdItem.Default)}.dbo.D_DisciplinaTurmaMISI dtmisi on
	PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and
	PK_Turma = dtmisi.FK_Turma and
	dtmisi.AppItem = {(int)AppItem.OLMatrizSecundaria}

join {SQL.GetBdName(BdItem.Default)}.dbo.p_professorteste c on
	PK_Turma = c.FK_Turma and
	mc.FK_Disciplina = c.FK_Disciplina and
	isnull(mc.FK_GrupoOpcaoDisciplinar, 0) = isnull(c.FK_GrupoOpcaoDisciplinar, 0) and
	c.AplicacaoOrigem = {(int)AppItem.OLMatrizSecundaria}

where T.AnoLectivo = @AnoLetivo And dtmisi.ExportarParaMISI = 1 ";

                l.AddRange(sqlProfissional.Q(BdItem.Profissional, pProfissional).ToTypedList<registoBruto>());

            }

            return l;
        }

        /// <summary>
        /// Resolved row: MISI school code and teacher NIF replace the raw ids, and Instrumento
        /// holds the final name.
        /// </summary>
        class registo
        {
            public string CodigoEscolaMISI { get; set; }
            public int PK_Turma { get; set; }
            public int FK_Ano { get; set; }
            public string Igefe { get; set; }
            public string NumeroContribuinte { get; set; }
            public DateTime Data { get; set; }
            public string Instrumento { get; set; }
            public int AplicacaoOrigem { get; set; }
        }

        /// <summary>
        /// Raw query row mapped by column alias. IdInstrumento is filled only by the first query
        /// and Instrumento only by the other two.
        /// </summary>
        class registoBruto
        {
            public int FK_Escola { get; set; }
            public int PK_Turma { get; set; }
            public int FK_Ano { get; set; }
            public string Igefe { get; set; }
            public int FK_Professor { get; set; }
            public DateTime Data { get; set; }
            public string Instrumento { get; set; }
            public int? IdInstrumento { get; set; }
            public int AplicacaoOrigem { get; set; }
        }
    }
}
