/*
 * Builds the two RCA export payloads for one academic year: a student file (JS_Aluno) and an
 * enrolment file grouped by school (JS_Matricula). GetDataSource reads enrolment lines from the
 * regular database and, when the context enables it, the professional one, turning each into a
 * registo with guardian data, subject codes, grades and situation codes. Generate collects the ids
 * those rows reference and loads students, schools, postal codes, nationalities, class codes and
 * consents for them in bulk. It then groups rows by school and student and emits one enrolment and
 * one student record per student and school. Students whose identity document type cannot be
 * mapped are reported through SetExcluidos instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IgefeLIB.Services;
using InovarDal;
using InovarDal.DALENSINOBASICO;
using InovarDal.DALIDENT;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.EnsinoSecundario;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Profissional;
using galnevex.Integrations.IGEFE.RCA.Common;
using galnevex.Integrations.IGEFE.RCA.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Validacao;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using ServiceStack;
using static InovarMais.Core.Extensions.Collections.Dictionaries;
using static InovarServices.EnsinoBasico.UtilService;
using Disciplina = IgefeLIB.Models.Disciplina;
using ProfDAL = InovarProfissionalDAL.DAL;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao
{
    /// <summary>
    /// Keeps no state besides the context, and Generate builds everything in locals, so each call
    /// reloads from the databases and repeated calls with the same context start from scratch.
    /// </summary>
    public class ExpAluno
    {
        /// <summary>
        /// Every input Generate and GetDataSource read besides the databases: AnoLetivo,
        /// DataExportacao, the period end dates, the evaluation moments, the Semestres and
        /// TemProfissional switches and the header fields written into both files.
        /// </summary>
        private readonly ContextoExportacao _ctx;

        // Disciplinas do plano de estudos cujas notas são avaliadas por UFCD.
        private static readonly HashSet<string> CodigosDisciplinaPorUfcd = new HashSet<string>
        {
            "--", "DACEF996", "DACP0997"
        };

        /// <summary>
        /// Only stores the context; nothing is read from any database until Generate runs.
        /// </summary>
        internal ExpAluno(ContextoExportacao ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// A null code returns false before the set is consulted. Matching is exact and
        /// case-sensitive because the HashSet uses the default string comparer. Generate uses this
        /// to decide whether a plan subject is expanded into one subject entry per UFCD.
        /// </summary>
        internal static bool EDisciplinaPorUfcd(string codDisciplina)
        {
            return codDisciplina != null && CodigosDisciplinaPorUfcd.Contains(codDisciplina);
        }

        /// <summary>
        /// Builds the key passed to DisciplinasManager.SearchUFCD. For example ("UC", "123", true)
        /// gives "UC123" and ("UC", "123", false) gives "UFCD123". Generate passes an empty prefix,
        /// so a UC-type module is searched by its bare code "123".
        /// </summary>
        internal static string CodigoPesquisaModulo(string prefixoUC, string codModulo, bool doTipoUC)
        {
            return (doTipoUC ? prefixoUC : "UFCD") + codModulo;
        }

        /// <summary>
        /// Contact type codes written into the student contact entries (PCon) and the guardian
        /// contact entries (PConEe).
        /// </summary>
        private const string TelefoneResidencia = "TLF_RES";
        private const string TelefoneEmprego = "TLF_EMP";
        private const string Telemovel = "TLM";
        private const string Email = "EML";
        /// <summary>
        /// Grade type codes. TipoAvaliacao picks QTA for numeric grades and QLA otherwise, and
        /// professional final classifications are always written as QTA.
        /// </summary>
        private const string Qualitativa = "QLA";
        private const string Quantitativa = "QTA";

        /// <summary>
        /// Returns the student file and the enrolment file as a pair that shares the generation
        /// date, software, version, unit code and year code. Rows are grouped school by school, and
        /// within a school student by student. Each student gets at most one enrolment entry and
        /// one student record per school, taken from the highest-year enrolment that yields at
        /// least one class with subjects.
        /// </summary>
        public Tuple<JS_Aluno, JS_Matricula> Generate()
        {
            var dataGeracao = _ctx.DataExportacao.To_ddmmyyyy_ZeroPadded();
            // Validity end shared by enrolments, guardians and consents: August 31 of the year
            // after AnoLetivo, so AnoLetivo 2023 gives August 31, 2024, formatted by
            // To_ddmmyyyy_ZeroPadded.
            var dataFim = new DateTime(_ctx.AnoLetivo + 1, 08, 31).To_ddmmyyyy_ZeroPadded();
            // Two-digit year pair: AnoLetivo 2023 gives "23" + "24" = "2324". Substring(2, 2)
            // assumes a year with at least four digits and would throw on a shorter one.
            var anoLetivo = _ctx.AnoLetivo.ToString().Substring(2, 2) + (_ctx.AnoLetivo + 1).ToString().Substring(2, 2);

            // One registo per regular enrolment line and one per professional row. Rows for
            // students with several enrolments have already been pruned to the most recent class.
            var dataSource = GetDataSource();

            // These id sets are filled in a single pass so that each lookup below is loaded once
            // for all rows. The HashSets drop duplicates, while the two guardian lists keep them.
            var lEscolas = new HashSet<int>();
            var lAlunos = new HashSet<int>();
            var lCps = new HashSet<int>();
            var lTurmas = new HashSet<Tuple<int, AppItem>>();
            // Guardians of regular rows and of professional rows are kept apart because
            // GetConsentimentos fetches consents separately for each application and keys them by
            // application.
            var lIdEEAlunos = new List<int>();
            var lIdEEProf = new List<int>();

            // Agrupamento por escola preservando a ordem de inserção
            var porEscola = new Dictionary<int, List<registo>>();

            foreach (var ae in dataSource)
            {
                lEscolas.Add(ae.FK_Escola);
                lAlunos.Add(ae.FK_IdentAluno);
                lCps.Add(ae.id_cp_ee);
                // The class key pairs the class id with App, so the same numeric id coming from
                // the regular and the professional source stays distinct in the ME class code
                // lookup.
                lTurmas.Add(Tuple.Create(ae.IdTurma, (AppItem)ae.App));

                if (ae.regular || ae.efa)
                    lIdEEAlunos.Add(ae.IdEE);

                if (ae.profissional)
                    lIdEEProf.Add(ae.IdEE);

                // The first row of a school creates its list. Later rows append to it, so each
                // list keeps the order GetDataSource returned.
                if (!porEscola.TryGetValue(ae.FK_Escola, out var lista))
                {
                    lista = new List<registo>();
                    porEscola[ae.FK_Escola] = lista;
                }
                lista.Add(ae);
            }

            // Schools and students are fetched after the loop, in bulk, for exactly the ids the
            // rows referenced.
            var dbEscolas = HashEscolaAgrupamento(lEscolas.ToList());
            // DaAlunosLite returns an entry for every requested id, with an empty AlunoLite for
            // ids not found, plus an entry for id 0.
            var dbAlunos = DaAlunosLite(lAlunos.ToList());

            // Student postal codes are added to the guardian ones before the lookup is built, so
            // one LookupCodigoPostal serves both the student address and the guardian address.
            foreach (var aluno in dbAlunos.Values)
                lCps.Add(aluno.Id_Codigo_Postal);

            var codigosPostaisDb = new LookupCodigoPostal(lCps.ToList());
            var lookupNacionalidade = new LookupNacionalidade();
            var lookupTurmaMe = new LookupCodigoTurmaME(lTurmas.ToList());

            // Cache from the raw DisciplinaIgefe JSON text to the parsed Disciplina, so each
            // distinct JSON string is deserialized once per Generate call.
            var dicCodigos = new Dictionary<string, Disciplina>();

            // Keyed by (guardian id, AppSecundario or AppProfissional), matching the key built for
            // the consent section below.
            var dictConsentimentos = GetConsentimentos(lIdEEAlunos, lIdEEProf);

            var ListPEsc = new List<JS_Matricula.PEsc>();
            var alunos = new List<JS_Aluno.PAln>();
            var alunosExcluidos = new List<AlunoExcluido>();
            // Guards the exclusion report: a student with several enrolments, or in several
            // schools, is reported once, by the first enrolment that failed the document check.
            var idsExcluidosJaAdicionados = new HashSet<int>();

            foreach (var escola in porEscola)
            {
                // This school's enrolment entries. A school that ends with none is left out of the
                // enrolment file.
                var ListPAln = new List<JS_Matricula.PAln>();
                var groupEscola = escola.Value;

                // A school missing from dbEscolas is skipped as a whole, so none of its students
                // get an enrolment entry or a student record from this school.
                if (!dbEscolas.TryGetValue(escola.Key, out var dbEscola))
                {
                    // sem dados da escola
                    continue;
                }

                // When the school has no MISI code, the fallback comes from the first row of the
                // group. GetDataSource sets CodEscolaFallback only on professional rows.
                var CodEscola = dbEscola.CodigoEscolaMISI;
                if (string.IsNullOrEmpty(CodEscola))
                    CodEscola = groupEscola.First().CodEscolaFallback;

                foreach (var registos in groupEscola.GroupBy(x => x.FK_IdentAluno))
                {
                    // One representative per (IdMatricula, App): the row with the highest
                    // FK_AnoAluno, then the highest FK_Ano. For example, an enrolment with rows at
                    // FK_AnoAluno 15 and 14 is represented by a row at 15. The anonymous type key
                    // compares by value.
                    var registosSelecionados = registos
                        .GroupBy(x => new { x.IdMatricula, x.App })
                        .Select(g => g.OrderByDescending(x => x.FK_AnoAluno).ThenByDescending(x => x.FK_Ano).First())
                        .ToList();

                    // Covers all of the student's rows in this school, not just the selected
                    // enrolment. The single enrolment entry built below therefore lists the
                    // classes of every enrolment the student has here.
                    var turmasPorApp = registos.GroupBy(x => new { x.App, x.IdTurma, x.IdMatricula }).ToList();

                    // Enrolments are tried from the highest year down. The break after a
                    // successful entry means lower-year enrolments are only used when higher ones
                    // produce no class with subjects.
                    foreach (var ae in registosSelecionados.OrderByDescending(x => x.FK_AnoAluno))
                    {
                        // A student id absent from the dictionary gets an empty AlunoLite. Its
                        // Id_TipoDocIdent of 0 leaves tipoDocAluno empty, so the student is
                        // excluded below.
                        var lookup = dbAlunos.Try(ae.FK_IdentAluno, new AlunoLite());

                        // Three-part postal code tuple, later written into the student's address
                        // entry as Item1, Item2 and Item3.
                        var codPostal = codigosPostaisDb.GetCodigoPostal(lookup.Id_Codigo_Postal);

                        // Maps the enrolment's ASE level by its last character: a value ending in
                        // "B" gives "ASE_B". Any other ending, including a lower-case letter,
                        // leaves it empty, and then no ASE profile is added.
                        var escalao = "";
                        if (!string.IsNullOrEmpty(ae.Escalao))
                        {
                            if (ae.Escalao.EndsWith("A")) escalao = "ASE_A";
                            else if (ae.Escalao.EndsWith("B")) escalao = "ASE_B";
                            else if (ae.Escalao.EndsWith("C")) escalao = "ASE_C";
                        }

                        // Documento de identificação do aluno (TipoDocIdent, PaisEmissorDoc, validade)
                        var tipoDocAluno = "";
                        // Spaces are removed anywhere in the number, not only at the ends, before
                        // the all-zero and length checks below.
                        var numDocAluno = (lookup.OutroDocIdent ?? "").Replace(" ", "").Trim();
                        var paridadeAluno = "";

                        // Only these type ids get a document type. Any other id leaves
                        // tipoDocAluno empty and sends the student to the exclusion list.
                        if (new[] { 3, 4, 5, 6, 55 }.Contains(lookup.Id_TipoDocIdent))
                        {
                            // If GetTipoIdent returns an empty string, the student is excluded as
                            // well, because the check below looks only at the result.
                            tipoDocAluno = SharedFunctions.GetTipoIdent(lookup.Id_TipoDocIdent);

                            // A number made only of zeros is treated as absent and sent empty.
                            if (ValidacaoDocumentos.SoZeros(numDocAluno))
                                numDocAluno = "";

                            // For type 5 with exactly 12 characters, the last four are split off
                            // into the parity field. For example "12345678ABC9" gives parity
                            // "ABC9" and number "12345678". Replace removes every occurrence of
                            // those four characters.
                            if (lookup.Id_TipoDocIdent == 5 && numDocAluno.Length == 12)
                            {
                                paridadeAluno = numDocAluno.Substring(8, 4);
                                numDocAluno = numDocAluno.Replace(paridadeAluno, "");
                            }
                        }

                        // A student with no mappable document type gets no enrolment entry and no
                        // student record from this enrolment. Details are recorded once for the
                        // exclusion report, and the loop moves on to the next enrolment, which
                        // fails the same check because the lookup is the same.
                        if (string.IsNullOrEmpty(tipoDocAluno))
                        {
                            if (idsExcluidosJaAdicionados.Add(ae.FK_IdentAluno))
                            {
                                alunosExcluidos.Add(new AlunoExcluido
                                {
                                    IdIdentAluno = ae.FK_IdentAluno,
                                    NumProcesso = lookup.NumeroProcesso.ToString(),
                                    Nome = lookup.Nome ?? "",
                                    App = ae.profissional ? (int)AppItem.Profissional : (int)AppItem.Regular,
                                    IdMatricula = ae.IdMatricula,
                                    IdTurma = ae.IdTurma,
                                    Turma = ae.NomeTurma ?? "",
                                    IdTipoDoc = lookup.Id_TipoDocIdent,
                                    NumeroDoc = numDocAluno ?? ""
                                });
                            }
                            continue;
                        }

                        // The issuer country code is taken only when the id is positive and the
                        // nationality lookup knows it; otherwise it is empty.
                        // DocumentosRca.PaisEmissor then decides the value sent from the document
                        // type, this code and the student's nationality code.
                        var paisEmissorAluno = SiglaPaisEmissor(lookupNacionalidade, lookup.Id_PaisEmissorDoc);
                        var paisEmissorAlunoFinal = DocumentosRca.PaisEmissor(tipoDocAluno, paisEmissorAluno, lookupNacionalidade.GetNacionalidade(lookup.Id_Nacionalidade));

                        // Validação dos documentos do aluno: bloqueia/manda em vazio conforme o tipo e dígito de controlo
                        var listaNaoEnviados = new List<CampoNaoEnviado>();
                        // NFiscalHasValue distinguishes a database NULL from a stored number, so a
                        // missing NIF is sent as an empty string rather than "0".
                        var nifAluno = lookup.NFiscalHasValue ? lookup.NFiscal.ToString() : "";
                        // ValorAEnviar returns the value to send for each field and appends any
                        // rejected field to listaNaoEnviados. That list becomes the context's
                        // CamposNaoEnviados, and the guardian fields are appended to it later.
                        var nifAlunoFinal = ValorAEnviar(DocumentosRca.Aluno, DocumentosRca.Nif, tipoDocAluno, nifAluno, listaNaoEnviados);
                        var nissAlunoFinal = ValorAEnviar(DocumentosRca.Aluno, DocumentosRca.Niss, tipoDocAluno, lookup.SubsidioNumero, listaNaoEnviados);
                        // The SNS check also receives the student's NIF and NISS, cleaned by
                        // ValidacaoDocumentos.Limpar, as extra inputs to DocumentosRca.Preparar.
                        var snsAlunoFinal = ValorAEnviar(DocumentosRca.Aluno, DocumentosRca.Sns, tipoDocAluno, lookup.N_Benef, listaNaoEnviados, ValidacaoDocumentos.Limpar(nifAluno), ValidacaoDocumentos.Limpar(lookup.SubsidioNumero));

                        // A single identity document entry per student. The validity date comes
                        // from the lookup and is the AlunoLite default of 1900 when the database
                        // has none.
                        var ListPDi = new List<JS_Aluno.PDi> {
                            new JS_Aluno.PDi(tipoDocAluno, numDocAluno, paridadeAluno, nifAlunoFinal, nissAlunoFinal, snsAlunoFinal, lookup.ValidadeDocIdent.To_ddmmyyyy_ZeroPadded(), paisEmissorAlunoFinal)
                        };

                        var ListTrmPAlu = new List<JS_Matricula.TrmPAlu>();

                        // Each group is one (App, IdTurma, IdMatricula) combination, so a student
                        // whose enrolment spans several classes produces one set of subjects per
                        // class.
                        foreach (var app in turmasPorApp)
                        {
                            var ListDscplsTrm = new List<JS_Matricula.DscplsTrm>();

                            // Rows are grouped by subject code and by every per-line value the
                            // subject entry needs. Each group yields at most one subject entry, or
                            // one per UFCD, built from the key alone.
                            foreach (var registo in app
                                .GroupBy(x => new { x.DisciplinaIgefe, x.DataSituacao, x.Situacao, x.ParametroDisciplinaMISI, x.FormacaoSecundario, x.lAvaliacao, x.lAvaliacaoModulos, x.lUFCD, x.lUFCDDoTipoUC }))
                            {
                                // A row with no IGEFE subject code, or with an empty JSON object,
                                // has nothing to report and is skipped.
                                if (string.IsNullOrEmpty(registo.Key.DisciplinaIgefe) || registo.Key.DisciplinaIgefe == "{}")
                                    continue;

                                if (!dicCodigos.TryGetValue(registo.Key.DisciplinaIgefe, out var codigos))
                                {
                                    codigos = registo.Key.DisciplinaIgefe.FromJson<Disciplina>();
                                    dicCodigos[registo.Key.DisciplinaIgefe] = codigos;
                                }

                                // For these plan subjects the subject itself is not sent. Each
                                // module code in lUFCD becomes its own subject entry, carrying
                                // only that module's grades.
                                if (EDisciplinaPorUfcd(codigos.cod_disciplina))
                                {
                                    // Disciplina do plano de estudos por UFCD: uma disciplina por UFCD, com as respetivas notas
                                    foreach (var ufcd in registo.Key.lUFCD)
                                    {
                                        // Stays null when the module has no grades, so the subject
                                        // entry is sent with a null evaluation list rather than an
                                        // empty one.
                                        List<JS_Matricula.DscplsTrmAvl> lUFCDs = null;

                                        if (registo.Key.lAvaliacaoModulos != null)
                                        {
                                            foreach (var notasUFCD in registo.Key.lAvaliacaoModulos.Where(x => x.UFCD == ufcd))
                                            {
                                                if (lUFCDs == null)
                                                    lUFCDs = new List<JS_Matricula.DscplsTrmAvl>();

                                                lUFCDs.Add(new JS_Matricula.DscplsTrmAvl(notasUFCD.Data, notasUFCD.TipoAval, notasUFCD.Nota));
                                            }
                                        }

                                        // UC-type modules are searched by their bare code and the
                                        // rest with the "UFCD" prefix. For example, a non-UC
                                        // module "7845" is searched as "UFCD7845".
                                        var lDisciplinasUfcd = DisciplinasManager.SearchUFCD(
                                            CodigoPesquisaModulo("", ufcd, registo.Key.lUFCDDoTipoUC.Contains(ufcd)));

                                        // A module with no matching UFCD subject is dropped, and
                                        // the remaining modules are still processed.
                                        if (lDisciplinasUfcd.Any())
                                            ListDscplsTrm.Add(new JS_Matricula.DscplsTrm(
                                                lDisciplinasUfcd.First().cod_disciplina,
                                                registo.Key.DataSituacao.To_ddmmyyyy_ZeroPadded(),
                                                registo.Key.Situacao,
                                                registo.Key.ParametroDisciplinaMISI,
                                                registo.Key.FormacaoSecundario,
                                                lUFCDs));
                                    }

                                    // Skips the general path below, so the plan subject does not
                                    // also appear with its own code.
                                    continue;
                                }

                                // Same rule as for modules: the list is created only when there is
                                // at least one grade, so an ungraded subject carries null.
                                List<JS_Matricula.DscplsTrmAvl> lDscplsTrmAvls = null;

                                if (registo.Key.lAvaliacao != null)
                                {
                                    foreach (var notasDis in registo.Key.lAvaliacao)
                                    {
                                        if (lDscplsTrmAvls == null)
                                            lDscplsTrmAvls = new List<JS_Matricula.DscplsTrmAvl>();

                                        lDscplsTrmAvls.Add(new JS_Matricula.DscplsTrmAvl(notasDis.Data, notasDis.TipoAval, notasDis.Nota));
                                    }
                                }

                                ListDscplsTrm.Add(new JS_Matricula.DscplsTrm(
                                    codigos.cod_disciplina,
                                    registo.Key.DataSituacao.To_ddmmyyyy_ZeroPadded(),
                                    registo.Key.Situacao,
                                    registo.Key.ParametroDisciplinaMISI,
                                    registo.Key.FormacaoSecundario,
                                    lDscplsTrmAvls));
                            }

                            // A class group with no subjects yields no class entry. Otherwise one
                            // class entry is emitted per course found in the group, all sharing
                            // the same subject list.
                            if (ListDscplsTrm.Any())
                            {
                                foreach (var porCurso in app.GroupBy(x => x.PK_Curso))
                                {
                                    // The first row of each course supplies the class code and
                                    // name, the year, the mdl override and the course id.
                                    var primaryRegisto = porCurso.First();

                                    // A negative year from RetificaAnoParaExportacao is sent as 0.
                                    var nivel = SharedFunctions.RetificaAnoParaExportacao(primaryRegisto.FK_Ano);

                                    if (nivel < 0)
                                    {
                                        nivel = 0;
                                    }

                                    // CodTurmaME dos dicionários
                                    var codTurmaME = lookupTurmaMe.GetCodigoTurmaME(primaryRegisto.IdTurma, (AppItem) primaryRegisto.App);

                                    // The start and end dates come from the selected enrolment
                                    // (ae), not the class row. When the enrolment has no global
                                    // situation date, the end falls back to dataFim.
                                    var CurrentTrmPAlu = new JS_Matricula.TrmPAlu(
                                        primaryRegisto.CodigoTurma,
                                        primaryRegisto.NomeTurma,
                                        ae.DataMatriculaSituacaoGlobal.To_ddmmyyyy_ZeroPadded(),
                                        ae.DataSituacaoGlobal?.To_ddmmyyyy_ZeroPadded() ?? dataFim,
                                        new List<JS_Matricula.TrmPCrs>
                                        {
                                            new JS_Matricula.TrmPCrs(
                                                SharedFunctions.GetCCL(ae.PK_NivelEnsino),
                                                nivel.ToString(),
                                                SharedFunctions.GetMdlTurma(ae.PK_NivelEnsino, ae.profissional, ae.recorrente, ae.efa, primaryRegisto.override_mdl),
                                                SharedFunctions.Get_tp_crs(primaryRegisto.FK_Ano, ae.regular, ae.profissional),
                                                primaryRegisto.PK_Curso)
                                        },
                                        ListDscplsTrm, codTurmaME);
                                    
                                    // Attaches the internal class id and application to the class
                                    // entry alongside the exported values.
                                    CurrentTrmPAlu.SetTurma(primaryRegisto.IdTurma, primaryRegisto.App);

                                    ListTrmPAlu.Add(CurrentTrmPAlu);
                                }
                            }
                        }

                        // The enrolment is only emitted when at least one class has a subject.
                        // Otherwise the loop falls through to the student's next, lower-year
                        // enrolment.
                        if (ListTrmPAlu.Any(x => x.dscpls_trm.Any()))
                        {
                            // The enrolment year is the student's year (FK_AnoAluno), not the
                            // class year, and a negative result is again clamped to 0.
                            var ano = SharedFunctions.RetificaAnoParaExportacao(ae.FK_AnoAluno);

                            if (ano < 0)
                            {
                                ano = 0;
                            }

                            // Stays null unless the student has an ASE level or special needs, so
                            // students with neither are sent without profile entries.
                            List<JS_Matricula.PrfPAlu> ListPrfPAlu = null;

                            // The ASE profile is valid from the enrolment date to August 31 of the
                            // following year, the same end as dataFim.
                            if (!string.IsNullOrEmpty(escalao))
                            {
                                ListPrfPAlu = new List<JS_Matricula.PrfPAlu>
                                {
                                    new JS_Matricula.PrfPAlu("ASE", escalao,
                                        ae.DataMatriculaSituacaoGlobal.To_ddmmyyyy_ZeroPadded(),
                                        new DateTime(_ctx.AnoLetivo + 1, 08, 31).To_ddmmyyyy_ZeroPadded())
                                };
                            }

                            // The EIC profile is appended after any ASE profile, so a student with
                            // both has two entries in that order.
                            if (ae.NEE)
                            {
                                var eic = new JS_Matricula.PrfPAlu("EIC", "EIC_EIC",
                                    ae.DataMatriculaSituacaoGlobal.To_ddmmyyyy_ZeroPadded(),
                                    new DateTime(_ctx.AnoLetivo + 1, 08, 31).To_ddmmyyyy_ZeroPadded());

                                if (ListPrfPAlu == null) ListPrfPAlu = new List<JS_Matricula.PrfPAlu>();
                                ListPrfPAlu.Add(eic);
                            }

                            // Matrícula de aluno transferido: sem turmas
                            if (ae.SituacaoGlobal == "TR")
                                ListTrmPAlu = null;

                            // For education level 5 the mdl is replaced by the course override
                            // when one exists, and area_rch is sent only for that level; for other
                            // levels areaRch stays null.
                            var mdl = SharedFunctions.GetMdl(ae.PK_NivelEnsino, ae.profissional, ae.recorrente, ae.efa);

                            string areaRch = null;
                            if (ae.PK_NivelEnsino == 5)
                            {
                                if (!string.IsNullOrEmpty(ae.area_rch))
                                    areaRch = ae.area_rch;

                                if (!string.IsNullOrEmpty(ae.override_mdl))
                                    mdl = ae.override_mdl;
                            }

                            // tp_ens and regime are sent as empty strings. ListTrmPAlu is null
                            // here for a transferred enrolment.
                            var alns = new JS_Matricula.PAln
                            (
                                Nz(lookup.Id_Igefe),
                                ae.SituacaoGlobal,
                                ae.DataMatriculaSituacaoGlobal.To_ddmmyyyy_ZeroPadded(),
                                dataFim,
                                SharedFunctions.GetCCL(ae.PK_NivelEnsino),
                                ano.ToString(), // ic_cur
                                mdl,
                                "", // tp_ens
                                ae.tp_crs, // tp_crs
                                ae.PK_Curso, // cod_crs
                                "", // regime
                                areaRch, //area_rch
                                ListPrfPAlu,
                                ListTrmPAlu
                            );

                            // The student's process number is attached to the enrolment entry as
                            // its external number.
                            alns.SetNumAlExt(lookup.NumeroProcesso.ToString());

                            // The email is trimmed and validated once. A valid address is sent as
                            // a contact below, while a non-empty invalid one is only reported
                            // through the context.
                            var emailLimpo = lookup.Email.SafeTrim();
                            var emailValido = emailLimpo.IsValidEmail();

                            // Report data attached to the enrolment. The issuer-country flag is
                            // set only when the document type requires a chosen issuer and none
                            // was resolved. The suggested country is then the student's
                            // nationality id if known, else 0.
                            alns.SetContexto(new ContextoAlunoGerado
                            {
                                IdIdentAluno = ae.FK_IdentAluno,
                                IdEE = ae.IdEE,
                                App = ae.profissional ? (int)AppItem.Profissional : (int)AppItem.Regular,
                                IdTipoDocAluno = lookup.Id_TipoDocIdent,
                                IdTipoDocEE = ae.idTipoDocEE,
                                TipoEE = ae.tipoEE,
                                IdMatricula = ae.IdMatricula,
                                NacionalidadeEmFalta = lookupNacionalidade.EmFalta(lookup.Id_Nacionalidade),
                                PaisNascimentoEmFalta = lookupNacionalidade.EmFalta(lookup.Id_NaturalidadePais),
                                EmailInvalido = emailLimpo != "" && !emailValido ? emailLimpo : null,
                                PaisEmissorEmFalta = DocumentosRca.PaisEmissorEscolhido(tipoDocAluno) && paisEmissorAluno == "",
                                IdPaisEmissorSugerido = DocumentosRca.PaisEmissorEscolhido(tipoDocAluno) && paisEmissorAluno == "" ? PaisSugerido(lookupNacionalidade, lookup.Id_Nacionalidade) : 0,
                                CamposNaoEnviados = listaNaoEnviados
                            });
                            // The entry joins the school list before the guardian section runs.
                            // That section later writes the guardian issuer flags onto the context
                            // obtained through GetContexto.
                            ListPAln.Add(alns);

                            // Documentos do EE: não afetam o enquadramento do aluno, por isso não bloqueiam o envio
                            var numDocEE = (ae.OutroDocIdent_EE ?? "").Replace(" ", "").Trim();
                            // As for the student, a guardian document number made only of zeros is
                            // sent empty.
                            if (ValidacaoDocumentos.SoZeros(numDocEE))
                                numDocEE = "";
                            var paridadeEE = "";
                            // Unlike the student's, an empty guardian document type does not
                            // exclude anything; the guardian is sent with whatever type
                            // GetTipoIdentEE returns.
                            var tipoDocEE = SharedFunctions.GetTipoIdentEE(ae.idTipoDocEE);
                            // Same 12-character split as for the student: the last four characters
                            // become the parity field and every occurrence of them is removed from
                            // the number.
                            if (ae.idTipoDocEE == 5 && numDocEE.Length == 12)
                            {
                                paridadeEE = numDocEE.Substring(8, 4);
                                numDocEE = numDocEE.Replace(paridadeEE, "");
                            }

                            var cp_ee = codigosPostaisDb.GetCodigoPostal(ae.id_cp_ee);
                            // Both stay null unless there is data, so the guardian is sent without
                            // contact or consent lists rather than with empty ones.
                            List<JS_Aluno.PConEe> ConEe = null;
                            List<JS_Aluno.PCnsEe> CnsEe = null;

                            // GetDataSource sets at most one of the two guardian numbers,
                            // preferring the mobile, so normally this list holds a single entry.
                            if (ae.ContactoTelefonico_EE != null || ae.ContactoTelemovel_EE != null)
                            {
                                ConEe = new List<JS_Aluno.PConEe>();

                                if (ae.ContactoTelefonico_EE != null)
                                    ConEe.Add(new JS_Aluno.PConEe(TelefoneResidencia, ae.ContactoTelefonico_EE.ToString()));

                                if (ae.ContactoTelemovel_EE != null)
                                    ConEe.Add(new JS_Aluno.PConEe(Telemovel, ae.ContactoTelemovel_EE.ToString()));
                            }

                            // Consentimentos rgpd
                            var consApp = ae.profissional ? AppItem.AppProfissional : AppItem.AppSecundario;
                            // The key uses the same application markers GetConsentimentos stores:
                            // AppProfissional for professional rows and AppSecundario for the
                            // rest.
                            if (dictConsentimentos.TryGetValue(Tuple.Create(ae.IdEE, consApp), out var lstCons))
                            {
                                CnsEe = new List<JS_Aluno.PCnsEe>();
                                // One consent entry per consent code, each with the row's consent
                                // platform and valid from the enrolment date to dataFim.
                                foreach (var dadosCons in lstCons)
                                    CnsEe.Add(new JS_Aluno.PCnsEe(ae.PlataformaConsentimento, dadosCons, ae.DataMatriculaSituacaoGlobal.To_ddmmyyyy_ZeroPadded(), dataFim));
                            }

                            // Data inicial de validade do EE: mínimo de 01/09 do ano de referência
                            var dataInicioEE =
                                ae.DataMatriculaSituacaoGlobal < new DateTime(_ctx.AnoLetivo, 9, 1)
                                    ? new DateTime(_ctx.AnoLetivo, 9, 1)
                                    : ae.DataMatriculaSituacaoGlobal;

                            // Documentos do EE com validação
                            var nifEE = ValorAEnviar(DocumentosRca.EE, DocumentosRca.Nif, tipoDocEE, ae.NIF_EE, listaNaoEnviados);
                            // The guardian's rejected fields are appended to listaNaoEnviados, the
                            // same list instance that was placed in the context's
                            // CamposNaoEnviados above.
                            var nissEE = ValorAEnviar(DocumentosRca.EE, DocumentosRca.Niss, tipoDocEE, ae.NISSEE, listaNaoEnviados);
                            // As for the student, the guardian's SNS check also receives the
                            // cleaned guardian NIF and NISS.
                            var snsEE = ValorAEnviar(DocumentosRca.EE, DocumentosRca.Sns, tipoDocEE, ae.SNSEE, listaNaoEnviados, ValidacaoDocumentos.Limpar(ae.NIF_EE), ValidacaoDocumentos.Limpar(ae.NISSEE));
                            // Guardian issuer country, resolved the same way as the student's from
                            // PaisEmissorDocEE and NacionalidadeEE.
                            var paisEmissorEE = SiglaPaisEmissor(lookupNacionalidade, ae.PaisEmissorDocEE);
                            var paisEmissorEEFinal = DocumentosRca.PaisEmissor(tipoDocEE, paisEmissorEE, lookupNacionalidade.GetNacionalidade(ae.NacionalidadeEE));
                            // The guardian flags are written on the context object returned by
                            // GetContexto, after the student part was set through SetContexto.
                            var ctxAlunoGerado = alns.GetContexto();
                            ctxAlunoGerado.PaisEmissorEEEmFalta = DocumentosRca.PaisEmissorEscolhido(tipoDocEE) && paisEmissorEE == "";
                            // A country is suggested only when the flag above is set; it is the
                            // guardian's nationality id when known, otherwise 0.
                            ctxAlunoGerado.IdPaisEmissorSugeridoEE = ctxAlunoGerado.PaisEmissorEEEmFalta ? PaisSugerido(lookupNacionalidade, ae.NacionalidadeEE) : 0;

                            // One guardian entry per student record. The validity starts at the
                            // later of the enrolment date and September 1 of AnoLetivo and ends at
                            // dataFim, and the relationship code comes from tipoEE.
                            var listPE = new List<JS_Aluno.PEe>
                            {
                                new JS_Aluno.PEe(ae.nome_ee,
                                    ae.dt_nasc_ee.To_ddmmyyyy_ZeroPadded(),
                                    ae.sexo_ee,
                                    lookupNacionalidade.GetNacionalidade(ae.NaturalidadeEE),
                                    lookupNacionalidade.GetNacionalidade(ae.NacionalidadeEE),
                                    dataInicioEE.To_ddmmyyyy_ZeroPadded(),
                                    dataFim,
                                    SharedFunctions.GetParentesco(ae.tipoEE),
                                    "",
                                    new List<JS_Aluno.PDisEe>
                                    {
                                        new JS_Aluno.PDisEe(tipoDocEE,
                                            numDocEE,
                                            paridadeEE,
                                            nifEE,
                                            nissEE,
                                            snsEE,
                                            "", // pesirs
                                            paisEmissorEEFinal)
                                    },
                                    new List<JS_Aluno.PMorEe>
                                    {
                                        new JS_Aluno.PMorEe(
                                            "1",
                                            lookupNacionalidade.GetNacionalidade(ae.NacionalidadeEE),
                                            ae.morada_ee,
                                            cp_ee.Item1,
                                            cp_ee.Item2,
                                            cp_ee.Item3
                                        )
                                    },
                                    ConEe,
                                    CnsEe
                                )
                            };

                            // A single student address, numbered "1", with the student's
                            // nationality code as the country.
                            var listPM = new List<JS_Aluno.PMor>
                            {
                                new JS_Aluno.PMor(
                                    "1",
                                    lookupNacionalidade.GetNacionalidade(lookup.Id_Nacionalidade),
                                    lookup.Residencia ?? "",
                                    codPostal.Item1,
                                    codPostal.Item2,
                                    codPostal.Item3)
                            };

                            // Stays null unless the student has a phone, a mobile or a valid
                            // email, so a record with no contacts carries no list at all.
                            List<JS_Aluno.PCon> PC = null;

                            if ((!string.IsNullOrWhiteSpace(lookup.TELEFONE1) || !string.IsNullOrWhiteSpace(lookup.Telemovel)) || emailValido)
                            {
                                PC = new List<JS_Aluno.PCon>();

                                if (!string.IsNullOrWhiteSpace(lookup.TELEFONE1))
                                    PC.Add(new JS_Aluno.PCon(TelefoneResidencia, lookup.TELEFONE1));

                                if (!string.IsNullOrWhiteSpace(lookup.Telemovel))
                                    PC.Add(new JS_Aluno.PCon(Telemovel, lookup.Telemovel));

                                if (emailValido)
                                    PC.Add(new JS_Aluno.PCon(Email, emailLimpo));
                            }

                            // The anonymisation flag is sent as "S" when AnonimizarIgefe is set
                            // and "N" otherwise.
                            alunos.Add(new JS_Aluno.PAln(
                                Nz(lookup.Id_Igefe),
                                lookup.NumeroProcesso.ToString(),
                                lookup.Nome ?? "",
                                lookup.Nascimento.To_ddmmyyyy_ZeroPadded(),
                                lookup.Sexo ?? "",
                                lookupNacionalidade.GetNacionalidade(lookup.Id_NaturalidadePais),
                                lookupNacionalidade.GetNacionalidade(lookup.Id_Nacionalidade),
                                lookup.AnonimizarIgefe ? "S" : "N",
                                ListPDi,
                                listPE,
                                listPM,
                                PC));

                            // Stops after the first enrolment that produced output, so a student
                            // gets one student record per school; a student present in two schools
                            // gets one in each.
                            break;
                        }
                    }
                }

                // Schools where every student was excluded or produced no subjects are left out.
                if (ListPAln.Any())
                    ListPEsc.Add(new JS_Matricula.PEsc(CodEscola, ListPAln));
            }

            // The student file uses the same generation date, header fields and year code as the
            // enrolment file below.
            var exportacao = new JS_Aluno(
                    dataGeracao,
                    _ctx.Software,
                    _ctx.Versao,
                    _ctx.CodUnidadeOrganica,
                    anoLetivo,
                    alunos);
            // Excluded students travel with the student file rather than inside either JSON
            // payload's student list.
            exportacao.SetExcluidos(alunosExcluidos);

            return Tuple.Create(
                exportacao,
                new JS_Matricula(
                    dataGeracao,
                    _ctx.Software,
                    _ctx.Versao,
                    _ctx.CodUnidadeOrganica,
                    anoLetivo,
                    ListPEsc));
        }

        /// <summary>
        /// Turns null into an empty string; any other string, including whitespace, is returned
        /// unchanged.
        /// </summary>
        private static string Nz(string s) => s ?? "";

        /// <summary>Sigla ISO só quando a lookup de nacionalidades resolve o país.</summary>
        private static string SiglaPaisEmissor(LookupNacionalidade lookup, int idPais)
        {
            // Returns the country code only for a positive id the nationality lookup knows. For
            // example, id 0 or an unknown id gives "", which callers read as the issuer country
            // being missing.
            return idPais > 0 && !lookup.EmFalta(idPais) ? lookup.GetNacionalidade(idPais) : "";
        }

        /// <summary>País a sugerir quando o país emissor falta: a Nacionalidade, se conhecida.</summary>
        private static int PaisSugerido(LookupNacionalidade lookup, int idNacionalidade)
        {
            // Returns the nationality id itself when it is positive and known to the lookup,
            // otherwise 0, which the context reads as no suggestion.
            return idNacionalidade > 0 && !lookup.EmFalta(idNacionalidade) ? idNacionalidade : 0;
        }

        /// <summary>Esvazia o campo se o registo não estiver bem preenchido conforme o tipo de documento. Devolve o valor a enviar.</summary>
        private static string ValorAEnviar(string alvo, string campo, string tpDi, string valor, List<CampoNaoEnviado> naoEnviados, string nif = "", string niss = "")
        {
            // DocumentosRca.Preparar decides the value and reports a rejected field through
            // naoEnviado. Only a non-null report is added, so valid fields leave the list
            // untouched.
            var valorFinal = DocumentosRca.Preparar(
                alvo, campo, tpDi, valor, out var naoEnviado, nif, niss);
            if (naoEnviado != null) naoEnviados.Add(naoEnviado);
            return valorFinal;
        }

        /// <summary>
        /// Copies one guardian's data onto a row; both data sources call it with their own guardian
        /// entity. String fields are null-coalesced to empty, and an empty consent platform becomes
        /// "INOVARALUNOS", the value later written into every consent entry.
        /// </summary>
        private static void AplicarDadosEE(
            ExpAluno.registo r, int idEE, string sns, string codigoEnquadramento, string plataformaConsentimento,
            string niss, int idTipoDoc, int tipo, string nome, DateTime dataNascimento,
            string sexo, int naturalidade, int nacionalidade, string morada, int idCodigoPostal, int paisEmissorDoc)
        {
            r.IdEE = idEE;
            r.SNSEE = Nz(sns);
            r.CodigoEnquadramento = Nz(codigoEnquadramento);
            r.PlataformaConsentimento = Nz(plataformaConsentimento);
            if (string.IsNullOrEmpty(r.PlataformaConsentimento)) r.PlataformaConsentimento = "INOVARALUNOS";
            r.NISSEE = Nz(niss);
            r.idTipoDocEE = idTipoDoc;
            r.tipoEE = tipo;
            r.nome_ee = Nz(nome);
            r.dt_nasc_ee = dataNascimento;
            r.sexo_ee = Nz(sexo);
            r.NaturalidadeEE = naturalidade;
            r.NacionalidadeEE = nacionalidade;
            r.PaisEmissorDocEE = paisEmissorDoc;
            r.morada_ee = Nz(morada);
            r.id_cp_ee = idCodigoPostal;
        }

        /// <summary>Hash por (IdTurma, idMatricula, PkMatriz) -> DTO de parâmetro de disciplina. Keep-first em duplicados.</summary>
        private static Dictionary<Tuple<int, int, int>, DTODisciplinaTurmaMISIAluno_Simple> HashDtoParametroAlunos(
            List<DTODisciplinaTurmaMISIAluno_Simple> list)
        {
            // When the service returns two parameters for the same class, enrolment and matrix,
            // the one listed first wins, so the service's order decides which parameter applies.
            var res = new Dictionary<Tuple<int, int, int>, DTODisciplinaTurmaMISIAluno_Simple>();
            foreach (var dto in list)
            {
                var key = Tuple.Create(dto._FKTurma, dto._FKMatricula, dto._PKMatriz);
                if (!res.ContainsKey(key))
                    res[key] = dto; // keep-first (sem overwrite)
            }
            return res;
        }

        /// <summary>
        /// Rows with the same PK_IdentAluno overwrite earlier ones. NFiscalHasValue is read with
        /// IsNull so that a NULL tax number can be told apart from the default of 0 used for
        /// NFiscal.
        /// </summary>
        private static void PreencherAlunosLite(DataTable dt, Dictionary<int, AlunoLite> result)
        {
            foreach (DataRow row in dt.Rows)
            {
                var id = row.Try("PK_IdentAluno", 0);
                result[id] = new AlunoLite
                {
                    Nome = row.Try("NOME", ""),
                    Sexo = row.Try("SEXO", ""),
                    Id_Nacionalidade = row.Try("ID_Nacionalidade", 0),
                    Id_Codigo_Postal = row.Try("ID_Codigo_Postal", 0),
                    NumeroProcesso = row.Try("NumeroProcesso", 0),
                    Id_TipoDocIdent = row.Try("ID_TipoDocIdent", 0),
                    OutroDocIdent = row.Try("OutroDocIdent", ""),
                    Nascimento = row.Try("NASCIMENTO", new DateTime(1900, 1, 1)),
                    NFiscal = row.Try("NFiscal", 0),
                    NFiscalHasValue = !row.IsNull("NFiscal"),
                    Id_Igefe = row.Try("ID_IGEFE", ""),
                    Id_NaturalidadePais = row.Try("ID_NaturalidadePais", 0),
                    N_Benef = row.Try("N_BENEF", ""),
                    SubsidioNumero = row.Try("SubsidioNumero", ""),
                    ValidadeDocIdent = row.Try("ValidadeDocIdent", new DateTime(1900, 1, 1)),
                    TELEFONE1 = row.Try("TELEFONE1", ""),
                    Email = row.Try("EMAIL", ""),
                    Telemovel = row.Try("Telemovel", ""),
                    Residencia = row.Try("RESIDENCIA", ""),
                    AnonimizarIgefe = row.Try("AnonimizarIgefe", false),
                    Id_PaisEmissorDoc = row.Try("ID_PaisEmissorDoc", 0)
                };
            }
        }

        /// <summary>
        /// Returns an AlunoLite for every requested id: found ids get their row, missing ids an
        /// empty instance, and id 0 always an empty instance. Generate can therefore read any id it
        /// collected without a miss.
        /// </summary>
        private static Dictionary<int, AlunoLite> DaAlunosLite(List<int> idsAlunos)
        {
            var result = new Dictionary<int, AlunoLite>();

            // Ids are sent in batches of 2000 per statement, so 4500 ids take three queries of
            // 2000, 2000 and 500.
            foreach (var ids in InovarDal.Utils.UtilService.GetSplittedList(idsAlunos, 2000))
            {
                PreencherAlunosLite(SQL.Q(BdItem.BdIdent,
                    "select PK_IdentAluno, NOME, SEXO, ID_Nacionalidade, ID_Codigo_Postal, NumeroProcesso, ID_TipoDocIdent, OutroDocIdent, NASCIMENTO, NFiscal, ID_IGEFE, ID_NaturalidadePais, N_BENEF, SubsidioNumero, ValidadeDocIdent, TELEFONE1, EMAIL, Telemovel, RESIDENCIA, AnonimizarIgefe, ID_PaisEmissorDoc from I_IdentAluno where PK_IdentAluno in (" + string.Join(", ", ids) + ")"),
                    result);
            }

            // Ids with no row are filled with empty instances, whose document type 0 later causes
            // the student to be excluded.
            foreach (var id in idsAlunos.Where(x => !result.ContainsKey(x)))
                result[id] = new AlunoLite();

            // Id 0 always maps to an empty AlunoLite, even if no row had that key.
            result[0] = new AlunoLite();
            return result;
        }

        /// <summary>
        /// Fetches consent codes for regular and professional guardians with separate service
        /// calls, skipping a call when its list is empty. All codes of one guardian are grouped
        /// into a list keyed by (guardian id, application marker).
        /// </summary>
        private Dictionary<Tuple<int, AppItem>, List<string>> GetConsentimentos(List<int> lIdEEAlunos, List<int> lIdEEProf)
        {
            var result = new Dictionary<Tuple<int, AppItem>, List<string>>();

            if (lIdEEAlunos.Any())
            {
                foreach (var grupo in ConsentimentoFactory.GetByEEs(lIdEEAlunos, (int)AppItem.Regular).GroupBy(x => x.IdEE))
                    result[Tuple.Create(grupo.Key, AppItem.AppSecundario)] = grupo.Select(x => x.CodigoConsentimento).ToList();
            }

            if (lIdEEProf.Any())
            {
                foreach (var grupo in ConsentimentoFactory.GetByEEs(lIdEEProf, (int)AppItem.Profissional).GroupBy(x => x.IdEE))
                    result[Tuple.Create(grupo.Key, AppItem.AppProfissional)] = grupo.Select(x => x.CodigoConsentimento).ToList();
            }

            return result;
        }

        /// <summary>
        /// Uses the Visual Basic IsNumeric test: "14" gives QTA, while a text grade gives QLA.
        /// </summary>
        private static string TipoAvaliacao(string nota)
        {
            return Information.IsNumeric(nota) ? Quantitativa : Qualitativa;
        }

        /// <summary>
        /// Builds the rows Generate consumes. Regular enrolment lines are deduplicated per line and
        /// enriched with guardian data, subject parameters, period or semester grades, end-of-year
        /// annotations and module grades. Professional rows, when enabled, are built from module
        /// grades and situations. Finally, for students with several enrolments, rows that belong
        /// to neither the most recent date nor the most recent class are removed.
        /// </summary>
        private List<registo> GetDataSource()
        {
            // Maps a class id to its grouping class id and name. A class not in the map keeps its
            // own id and designation.
            var agrupacoesRegular = SharedFunctions.GetDicionarioDeAgrupacoesRegular(_ctx.AnoLetivo);
            var lista = new List<registo>();

            // Keyed by (enrolment line id, app). A non-empty value overrides the subject parameter
            // after every other source, for both regular and professional rows.
            var parametrosMega = new Dictionary<Tuple<int, int>, string>();
            foreach (DataRow row in SQL.Q(BdItem.BdIdent, "select IdLinhaMatricula, App, Parametro from M_ParametroMega").Rows)
                parametrosMega[Tuple.Create(row.Try("IdLinhaMatricula", 0), row.Try("App", 0))] = row.Try("Parametro", "");

            // Matrix to discipline type; if a matrix appears twice, the last row read wins.
            var tipoDisciplinaPorMatriz = new Dictionary<int, int>();
            foreach (DataRow row in SQL.Q(BdItem.BdSecundario, "select Fk_MatrizCurricular, Fk_TipoDisciplina from C_CorrespondenciaTipoDisciplinasSecundario").Rows)
                tipoDisciplinaPorMatriz[row.Try("Fk_MatrizCurricular", 0)] = row.Try("Fk_TipoDisciplina", 0);

            var designacaoTipoDisciplina = new Dictionary<int, string>();
            foreach (DataRow row in SQL.Q(BdItem.BdSecundario, "select Pk_TipoDisciplina, Designacao from C_TipoDisciplinaSecundario").Rows)
                designacaoTipoDisciplina[row.Try("Pk_TipoDisciplina", 0)] = row.Try("Designacao", "");

            // One row per enrolment line and matching MISI subject parameter for the year, limited
            // to exported subjects and students. For years outside 14, 15 and 16 whose enrolment
            // situation is not 1, 6 or 8, the enrolment-level situation and date are used;
            // otherwise the line-level ones. Parameter rows with no level also match, so a line
            // can appear twice and is deduplicated below.
            var sql = "select t.fk_escola FK_Escola, c.Codigo_Interno, c.PK_Curso, t.PK_Turma, t.FK_Ano, t.Designacao, d.PK_Disciplina, c.FK_NivelEnsino, m.FK_Aluno pk_identaluno, m.AlunoComNEE, m.EscalaoAse,  m.IDMatriculaMISI, DataMatricula, m.FK_SituacaoDaMatricula, m.DataSituacaoDaMatricula, CASE WHEN (t.fk_ano not in (14, 15, 16) AND m.FK_SituacaoDaMatricula NOT IN (1, 6, 8)) THEN m.FK_SituacaoDaMatricula ELSE lm.FK_SituacaoMatricula END AS FK_SituacaoMatricula, CASE WHEN (t.fk_ano not in (14, 15, 16) AND m.FK_SituacaoDaMatricula NOT IN (1, 6, 8)) THEN m.DataSituacaoDaMatricula ELSE lm.DataSituacao END AS DataSituacao, m.FK_EncarregadoEducacao, m.FK_Nivel, m.pk_matricula, lm.Pk_LinhaMatricula, m.TransitaExtenso, PK_MatrizCurricular, dtmisi.Igefe, dtmisi.CodigoMISI, dtmisi.ParametroDisciplinaMISI, dtmisi.fk_nivel as dtmisi_fk_nivel,case when (isnull(t.FK_Ano, 0) in (18, 19, 20)) then 'CEF1' when (isnull(t.FK_Ano, 0) in (21, 22)) then 'CEF2' when (isnull(t.FK_Ano, 0) = 23) then 'CEF3' when (isnull(t.FK_Ano, 0) = 47) then 'CEF4' when (isnull(t.FK_Ano, 0) in (42, 43)) then 'CEF5' when (isnull(t.FK_Ano, 0) in (44)) then 'CEF6' else 'REG' end COLLATE database_default [tp_crs], FK_GrupoOpcaoDisciplinar, NivelPIEF, AlunoPIEF from M_Matricula m join M_LinhaMatricula lm on PK_Matricula = FK_Matricula join M_OfertaTurno on FK_OfertaTurno = PK_OfertaTurno join M_OfertaCurricular oc on FK_OfertaCurricular = PK_OfertaCurricular join M_Turma t on oc.FK_Turma = PK_Turma join C_MatrizCurricular on oc.fk_matrizcurricular = PK_MatrizCurricular join C_Curso c on FK_Curso = PK_Curso join C_Disciplina d on FK_Disciplina = PK_Disciplina join D_DisciplinaTurmaMISI dtmisi on PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and PK_Turma = dtmisi.FK_Turma and dtmisi.AppItem = 2 and (dtmisi.fk_nivel = m.fk_nivel or isnull(dtmisi.fk_nivel, 0) = 0) where AnoLectivo = @AnoLetivo and dtmisi.ExportarParaMISI = 1 and m.ExportaAlunoMISI = 1";

            var dt = SQL.Q(BdItem.BdSecundario, sql, SQL.Parameter("AnoLetivo", _ctx.AnoLetivo));

            if (dt.Rows.Count > 0)
            {
                // Nothing is loaded further when the main query returns no enrolments; in that
                // case only professional rows, if any, are returned.
                var idsMatricula = dt.Distinct("pk_matricula");

                if (idsMatricula.Any())
                {
                    var idsTurma = dt.Distinct("PK_Turma");
                    var idsLinhaMatricula = dt.Distinct("Pk_LinhaMatricula");
                    // Year designations are loaded for the student level, the PIEF level and the
                    // class year at once, since any of them can end up in the class code.
                    var nomesAnoEscolar = HashNomeAnoEscolar(dt.Distinct("FK_Nivel").Concat(dt.Distinct("NivelPIEF")).Concat(dt.Distinct("FK_Ano")).Distinct().ToList());
                    var nomeAnoVazio = new InovarDal.DALIDENT.NomeAnoEscolar();
                    var parametrosAlunos = HashDtoParametroAlunos(new MISIService().GetParametroDisciplinaTurmaMISIAluno(idsTurma, AppItem.AppSecundario));

                    // The highest evaluation id per enrolment line, used only for the secondary
                    // end-of-year annotation.
                    var avaliacaoPorLinha = SQL.Q(BdItem.BdSecundario,
                        "select FK_LinhaMatricula, max(FK_Avaliacao) AS FK_Avaliacao from M_LinhaMatriculaNotasSecundario join M_LinhaMatriculaNotas on Fk_LinhaMatriculaNotas = PK_LinhaMatriculaNota join m_linhamatricula on fk_linhamatricula = pk_linhamatricula where fk_matricula  in (" + string.Join(", ", idsMatricula) + ") group by FK_LinhaMatricula",
                        SQL.EmptyParam).ToDictionary<int, int>("FK_LinhaMatricula", "FK_Avaliacao");

                    // Latest third-period end for the year. When there is none, the 1900 default
                    // is earlier than now, so the end-of-year annotations are applied.
                    var dataFimAno = SQL.Q(BdItem.BdIdent, "select max(p3datafim) from d_anoLectivo where fk_escola = 1 and Ano = @AnoLetivo",
                        SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).FirstCell(new DateTime(1900, 1, 1));

                    // Only the first grade row per line is kept; later rows for the same line are
                    // ignored.
                    var notasPorLinha = new Dictionary<int, NotaLinha>();
                    foreach (DataRow row in SQL.Q(BdItem.BdSecundario,
                        "select lm.PK_LinhaMatricula, Nota1P, Nota2P, Nota3P, NotaCF, Nota_CFD from M_Matricula m join M_LinhaMatricula lm on PK_Matricula = FK_Matricula join M_OfertaTurno on FK_OfertaTurno = PK_OfertaTurno join M_OfertaCurricular oc on FK_OfertaCurricular = PK_OfertaCurricular join M_Turma t on oc.FK_Turma = PK_Turma join M_LinhaMatriculaNotas on lm.PK_LinhaMatricula = FK_LinhaMatricula left join M_LinhaMatriculaNotasSecundario on PK_LinhaMatriculaNota = Fk_LinhaMatriculaNotas where AnoLectivo = @AnoLetivo",
                        SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).Rows)
                    {
                        var idLinhaNotas = row.Try("PK_LinhaMatricula", 0);
                        if (!notasPorLinha.ContainsKey(idLinhaNotas))
                        {
                            notasPorLinha[idLinhaNotas] = new NotaLinha
                            {
                                Nota1P = row.Try("Nota1P", ""),
                                Nota2P = row.Try("Nota2P", ""),
                                Nota3P = row.Try("Nota3P", ""),
                                NotaCF = row.Try("NotaCF", ""),
                                Nota_CFD = row.Try("Nota_CFD", "")
                            };
                        }
                    }

                    // Semester grades keyed "Disciplina#Aluno#Turma". The subject part is the JSON
                    // text built below, so both must match character for character for a grade to
                    // be found.
                    var notasSemestre = SQL.Q(BdItem.BdSecundario,
                            "select Disciplina, Aluno, Turma, Momento, Valor from Avaliacao join AvaliacaoNotas n on NotaId = n.Id  where Actividade = 'Avaliacao' and AnoLectivo = " + _ctx.AnoLetivo + " And AplicacaoOrigem = 2").Rows
                        .Cast<DataRow>()
                        .Select(r => new NotaSemestre
                        {
                            Disciplina = r.Try("Disciplina", ""),
                            Aluno = r.Try("Aluno", ""),
                            Turma = r.Try("Turma", ""),
                            Momento = r.Try("Momento", 0),
                            Valor = r.Try("Valor", "")
                        })
                        .ToLookup(x => x.Disciplina + "#" + x.Aluno + "#" + x.Turma);

                    var examesService = new ExamesService();
                    var modulosPorLinha = new List<ModuloVocacionalLinha>();
                    var modulosBase = new List<MatrizModuloVocacional>();
                    ILookup<string, NotaCEF> notasCef = null;

                    // Module data is loaded only when there are enrolment lines, and module grades
                    // only when at least one module exists.
                    if (idsLinhaMatricula.Any())
                    {
                        foreach (DataRow row in SQL.Q(BdItem.BdSecundario,
                            "select lm.PK_LinhaMatricula FK_LinhaMatricula, lmv.FK_MatrizModuloVocacional from M_Matricula m join M_LinhaMatricula lm on m.PK_Matricula = lm.FK_Matricula join M_OfertaTurno on lm.FK_OfertaTurno = PK_OfertaTurno join M_OfertaCurricular oc on FK_OfertaCurricular = PK_OfertaCurricular join M_Turma t on oc.FK_Turma = PK_Turma join V_LinhaMatriculaModuloVocacional lmv on lm.PK_LinhaMatricula = lmv.FK_LinhaMatricula where AnoLectivo = @AnoLetivo",
                            SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).Rows)
                        {
                            modulosPorLinha.Add(new ModuloVocacionalLinha
                            {
                                Fk_LinhaMatricula = row.Try("FK_LinhaMatricula", 0),
                                Fk_MatrizModuloVocacional = row.Try("FK_MatrizModuloVocacional", 0)
                            });
                        }

                        if (modulosPorLinha.Any())
                        {
                            // Module definitions are loaded in batches of 2000 ids, matching the
                            // student loader.
                            foreach (var ids in InovarDal.Utils.UtilService.GetSplittedList(modulosPorLinha.Select(x => x.Fk_MatrizModuloVocacional).ToList(), 2000))
                            {
                                modulosBase.AddRange(new MatrizModuloVocacionalCollection()
                                    .Where(MatrizModuloVocacional.Columns.Pk_MatrizModuloVocacional, SubSonic.Comparison.In, ids)
                                    .Load()
                                    .GetList());
                            }

                            if (modulosBase.Any())
                            {
                                // Both lists are quoted values for the IN clauses, so the module
                                // grades are filtered by matrix and module id as text.
                                var disciplinas = string.Join(", ", modulosBase.Select(x => "'" + x.Fk_MatrizCurricular + "'").ToList());
                                var modulos = string.Join(", ", modulosBase.Select(x => "'" + x.Pk_MatrizModuloVocacional + "'").ToList());

                                // Module grades keyed "matrix#module#student". Generate's
                                // per-module lookup builds the same key, and a missing key yields
                                // an empty sequence.
                                notasCef = SQL.Q(BdItem.BdSecundario,
                                        "select Disciplina, Modulo, Aluno, Turma, Data, Valor\r\nfrom Avaliacao\r\njoin AvaliacaoNotas n on NotaId = n.Id\r\nwhere Modulo in (" + modulos + ") And Disciplina in (" + disciplinas + ") And AnoLectivo = " + _ctx.AnoLetivo + " And AplicacaoOrigem = 2").Rows
                                    .Cast<DataRow>()
                                    .Select(r => new NotaCEF
                                    {
                                        Disciplina = r.Try("Disciplina", ""),
                                        Modulo = r.Try("Modulo", ""),
                                        Aluno = r.Try("Aluno", ""),
                                        Data = r.Try("Data", new DateTime(1900, 1, 1)),
                                        Valor = r.Try("Valor", "")
                                    })
                                    .ToLookup(x => x.Disciplina + "#" + x.Modulo + "#" + x.Aluno);
                            }
                        }
                    }

                    // A lookup, so a line with no modules returns an empty sequence rather than
                    // throwing.
                    var modulosLinha = modulosPorLinha.ToLookup(x => x.Fk_LinhaMatricula);
                    var modulosBasePorPk = modulosBase.GroupBy(x => x.Pk_MatrizModuloVocacional).ToDictionary(x => x.Key, x => x.First());

                    // Guardians are loaded once for every guardian id in the main query; rows
                    // whose guardian is not found use the empty guardian below.
                    var encarregados = HashEncEdc(dt.Distinct("FK_EncarregadoEducacao"));
                    var eeVazio = new InovarDal.DALIDENT.EncarregadoEducacao();
                    // First row seen per enrolment line. Later duplicates of the same line only
                    // update its subject code and parameter.
                    var porLinha = new Dictionary<int, registo>();

                    foreach (DataRow row in dt.Rows)
                    {
                        var idSituacaoMatricula = row.Try("FK_SituacaoDaMatricula", 0);
                        var dataSituacaoMatricula = row.Try("DataSituacaoDaMatricula", new DateTime(1900, 1, 1));
                        var idSituacao = row.Try("FK_SituacaoMatricula", 0);

                        // Rows whose situation SituacoesMatricula says should not appear are
                        // dropped before deduplication, so they never create or update a line.
                        if (!SituacoesMatricula.SaiNasMatriculasRegular(idSituacao))
                            continue;

                        var idLinha = row.Try("Pk_LinhaMatricula", 0);
                        // True only when the parameter row has a level and it equals the student's
                        // level. The -1 and -2 defaults make two missing values compare unequal.
                        var nivelDaDisciplina = !row.IsNull("dtmisi_fk_nivel") && row.Try("dtmisi_fk_nivel", -1) == row.Try("FK_Nivel", -2);

                        // For a repeated line, a level-specific parameter row replaces the subject
                        // code and parameter of the kept row, using the same precedence as for new
                        // rows: a student DTO name longer than three characters, then the DTO
                        // IGEFE code, then a non-empty Mega parameter.
                        if (porLinha.TryGetValue(idLinha, out var existente))
                        {
                            // Linha repetida: prevalece a disciplina parametrizada para o nível do aluno
                            if (nivelDaDisciplina)
                            {
                                var idTurma = row.Try("PK_Turma", 0);
                                var idMatricula = row.Try("PK_Matricula", 0);
                                var idMatriz = row.Try("PK_MatrizCurricular", 0);
                                var igefe = row.Try("Igefe", "");
                                var parametro = row.Try("ParametroDisciplinaMISI", "");

                                parametrosAlunos.TryGetValue(Tuple.Create(idTurma, idMatricula, idMatriz), out var dtoExistente);
                                if ((dtoExistente?._NomeParametro ?? "").Trim().Length > 3)
                                    parametro = dtoExistente._NomeParametro;
                                if (!string.IsNullOrEmpty(dtoExistente?._Igefe))
                                    igefe = dtoExistente._Igefe;
                                if (parametrosMega.TryGetValue(Tuple.Create(idLinha, (int)AppItem.Regular), out var parametroMegaExistente) && !string.IsNullOrEmpty(parametroMegaExistente))
                                    parametro = parametroMegaExistente;

                                existente.DisciplinaIgefe = igefe;
                                existente.ParametroDisciplinaMISI = parametro;
                            }
                            continue;
                        }

                        var idTurmaRow = row.Try("PK_Turma", 0);
                        var agrupacao = agrupacoesRegular.Try(idTurmaRow, Tuple.Create(idTurmaRow, row.Try("Designacao", "")));
                        var idAluno = row.Try("pk_identaluno", 0);

                        var novo = new registo();
                        novo.IdTurma = agrupacao.Item1;
                        novo.App = (int)AppItem.Regular;

                        // A guardian id not found in the map falls back to an empty guardian
                        // entity, so the row still gets default guardian fields.
                        var ee = encarregados.Try(row.Try("FK_EncarregadoEducacao", 0), eeVazio);
                        AplicarDadosEE(novo, ee.Pk_EncarregadoEducacao, ee.Sns, ee.CodigoEnquadramento, ee.PlataformaConsentimento, ee.Niss, ee.IdTipoDoc, ee.Tipo, ee.Nome, ee.DataNascimento, ee.Sexo, ee.Fk_Naturalidade, ee.Fk_Nacionalidade, ee.Residencia, ee.Fk_CodigoPostal, ee.Fk_PaisEmissorDocHasValue ? ee.Fk_PaisEmissorDoc : 0);

                        novo.DisciplinaIgefe = row.Try("Igefe", "");
                        // The student's year is the row level; for a PIEF student it is the PIEF
                        // level, keeping the row level as the default when the PIEF level is
                        // missing.
                        novo.FK_AnoAluno = row.Try("FK_Nivel", 0);
                        if (row.Try("AlunoPIEF", false))
                            novo.FK_AnoAluno = row.Try("NivelPIEF", novo.FK_AnoAluno);
                        novo.FK_Escola = row.Try("FK_Escola", 0);
                        novo.Escalao = row.Try("EscalaoAse", "");
                        novo.FK_Ano = row.Try("FK_Ano", 0);
                        novo.FK_IdentAluno = idAluno;
                        novo.MatricEletronica = row.Try("IDMatriculaMISI", "");
                        novo.NEE = row.Try("AlunoComNEE", false);
                        novo.NomeTurma = agrupacao.Item2;
                        // Course and subject ids carry the regular prefixes so they cannot clash
                        // with professional ids carrying their own prefixes.
                        novo.PK_Curso = Prefixos.RegularCurso + row.Try("PK_Curso", "");
                        var idDisciplina = row.Try("PK_Disciplina", 0);
                        novo.PK_Disciplina = Prefixos.RegularDisciplina + idDisciplina;
                        novo.PK_NivelEnsino = row.Try("FK_NivelEnsino", 0);
                        novo.regular = true;
                        novo.profissional = false;
                        novo.recorrente = false;
                        novo.efa = false;
                        novo.tp_crs = row.Try("tp_crs", "");
                        novo.ParametroDisciplinaMISI = row.Try("ParametroDisciplinaMISI", "");

                        // Only level 5 gets the course mdl override and the scientific-humanistic
                        // area, both derived from the course's internal code.
                        if (novo.PK_NivelEnsino == 5)
                        {
                            var codigoInterno = row.Try("Codigo_Interno", 0);

                            var overrideMdl = SharedFunctions.GetOverrideMdlSecundario(codigoInterno);
                            if (overrideMdl != null)
                                novo.override_mdl = overrideMdl;

                            var areaRch = CodigosCursoSecundario.AreaCientificoHumanistico(codigoInterno);
                            if (areaRch != "")
                                novo.area_rch = areaRch;
                        }

                        // From 2023 the class code includes the year designation. For grouping
                        // class 120, designation X and class name A it is the regular prefix +
                        // "120-XA"; earlier years use only the prefix and the id.
                        if (_ctx.AnoLetivo >= 2023)
                        {
                            var anoEscolar = novo.FK_AnoAluno;
                            // When the student's year is below 9, the class year is used for the
                            // designation instead.
                            if (novo.FK_AnoAluno < 9)
                                anoEscolar = row.Try("FK_Ano", 0);

                            var designacaoAno = nomesAnoEscolar.Try(anoEscolar, nomeAnoVazio).Designacao;
                            novo.CodigoTurma = Prefixos.RegularTurma + agrupacao.Item1 + "-" + designacaoAno + agrupacao.Item2;
                        }
                        else
                        {
                            novo.CodigoTurma = Prefixos.RegularTurma + agrupacao.Item1;
                        }

                        var idMatriculaRow = row.Try("PK_Matricula", 0);
                        var idMatrizRow = row.Try("PK_MatrizCurricular", 0);
                        novo.IdMatricula = idMatriculaRow;

                        // The discipline type designation feeds GetFormacaoSecundario. A missing
                        // type or designation ends as an empty string.
                        var temTipo = tipoDisciplinaPorMatriz.TryGetValue(idMatrizRow, out var tipoDisciplina);
                        var designacaoTipo = "";
                        if (temTipo)
                            designacaoTipoDisciplina.TryGetValue(tipoDisciplina, out designacaoTipo);
                        if (designacaoTipo == null)
                            designacaoTipo = "";

                        // The parameter starts from the main query and is overridden by a student
                        // DTO name longer than three characters after trimming, then by a
                        // non-empty Mega parameter. The IGEFE code is overridden by a non-empty
                        // DTO value.
                        parametrosAlunos.TryGetValue(Tuple.Create(idTurmaRow, idMatriculaRow, idMatrizRow), out var dto);
                        if ((dto?._NomeParametro ?? "").Trim().Length > 3)
                            novo.ParametroDisciplinaMISI = dto._NomeParametro;
                        if (!string.IsNullOrEmpty(dto?._Igefe))
                            novo.DisciplinaIgefe = dto._Igefe;
                        if (parametrosMega.TryGetValue(Tuple.Create(row.Try("Pk_LinhaMatricula", 0), (int)AppItem.Regular), out var parametroMega) && !string.IsNullOrEmpty(parametroMega))
                            novo.ParametroDisciplinaMISI = parametroMega;

                        novo.FormacaoSecundario = "";

                        var dataMatricula = row.Try("DataMatricula", new DateTime(1900, 1, 1));
                        var dataSituacao = row.Try("DataSituacao", new DateTime(1900, 1, 1));
                        // Only class years 14, 15 and 16 are treated as secondary, which selects
                        // the formation component and the type of end-of-year annotation.
                        var secundario = new[] { 14, 15, 16 }.Contains(novo.FK_Ano);

                        novo.DataMatriculaSituacaoGlobal = dataMatricula;
                        // The global situation date is set only when the enrolment has a real date
                        // (year after 1900). Otherwise it stays null and Generate uses dataFim as
                        // the class end.
                        if (dataSituacaoMatricula.Year > 1900)
                            novo.DataSituacaoGlobal = dataSituacaoMatricula;

                        if (secundario)
                            novo.FormacaoSecundario = SharedFunctions.GetFormacaoSecundario(designacaoTipo, 0);

                        // A transferred enrolment sends its line situation as "MA", dated at the
                        // enrolment date, while its global situation becomes "TR" below.
                        if (idSituacaoMatricula == SituacoesMatricula.Transferido)
                        {
                            novo.Situacao = "MA";
                            novo.DataSituacao = dataMatricula;
                        }
                        else
                        {
                            var situacao = GetSituacao(idSituacao, dataMatricula, dataSituacao);
                            novo.Situacao = situacao.Item1;
                            novo.DataSituacao = situacao.Item2;
                        }

                        // Only the code is used; the dates for the row come from the enrolment
                        // dates set above.
                        novo.SituacaoGlobal = GetSituacaoGlobal(idSituacaoMatricula, dataMatricula, dataSituacaoMatricula).Item1;

                        novo.NIF_EE = ee.NifHasValue ? ee.Nif.ToString() : "";
                        novo.ContactoTelefonico_EE = null;
                        novo.ContactoTelemovel_EE = null;
                        // The mobile is preferred, and the landline is read only when the mobile
                        // does not parse as an int. A number with spaces or a leading "+" fails to
                        // parse and leaves no contact.
                        if (int.TryParse(ee.Telemovel, out var contacto))
                            novo.ContactoTelemovel_EE = contacto;
                        else if (int.TryParse(ee.Telefone, out contacto))
                            novo.ContactoTelefonico_EE = contacto;

                        novo.OutroDocIdent_EE = Nz(ee.DocIdent);
                        novo.EMail_EE = Nz(ee.Email);
                        novo.lAvaliacao = new List<registo.Avaliacao>();

                        // Lines without a grade row leave notaCF and notaCFD empty; in period mode
                        // the period grades are then skipped too.
                        notasPorLinha.TryGetValue(idLinha, out var notas);
                        var notaCF = "";
                        var notaCFD = "";
                        if (notas != null)
                        {
                            notaCF = notas.NotaCF;
                            notaCFD = notas.Nota_CFD;
                        }

                        var ultimaNota = "";

                        // Semester mode reads grades per evaluation moment; otherwise the three
                        // period grades of the line are used.
                        if (_ctx.Semestres)
                        {
                            var idGrupo = row.Try("FK_GrupoOpcaoDisciplinar", 0);
                            // Must reproduce the stored subject key exactly. For example subject
                            // 12, group 0, type 3 gives
                            // {"IdDisciplina":12,"IdGrupo":0,"IdTipo":3}. tipoDisciplina is 0 when
                            // the matrix has no type.
                            var chaveDisciplina = "{\"IdDisciplina\":" + idDisciplina + ",\"IdGrupo\":" + idGrupo + ",\"IdTipo\":" + tipoDisciplina + "}";
                            var notasAluno = notasSemestre[chaveDisciplina + "#" + idAluno + "#" + idTurmaRow];

                            foreach (var momento in _ctx.MomentosAvaliacao)
                            {
                                // Interim moments are never reported.
                                if (momento.Intercalar)
                                    continue;

                                var notasMomento = notasAluno.Where(x => x.Momento == momento.Id);
                                if (!notasMomento.Any())
                                    continue;

                                // When a moment has several grades, only the first one found is
                                // used.
                                var valor = notasMomento.First().Valor;

                                // A moment that is not the third period sends its own value, dated
                                // at the moment's end. The third period prefers the CFD grade,
                                // then the CF grade, then the moment's own value, all dated at
                                // DataFim3P.
                                if (momento.PeriodoClassico != 3)
                                {
                                    if (!string.IsNullOrEmpty(valor))
                                        novo.lAvaliacao.Add(new registo.Avaliacao(valor, momento.Fim.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(valor)));
                                }
                                else if (!string.IsNullOrEmpty(notaCFD))
                                {
                                    novo.lAvaliacao.Add(new registo.Avaliacao(notaCFD, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(notaCFD)));
                                }
                                else if (!string.IsNullOrEmpty(notaCF))
                                {
                                    novo.lAvaliacao.Add(new registo.Avaliacao(notaCF, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(notaCF)));
                                }
                                else if (!string.IsNullOrEmpty(valor))
                                {
                                    // ultimaNota is set only when the raw third-period value is
                                    // sent, so the final-score check below can avoid sending it
                                    // twice.
                                    ultimaNota = valor;
                                    novo.lAvaliacao.Add(new registo.Avaliacao(valor, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(valor)));
                                }
                            }
                        }
                        else if (notas != null)
                        {
                            var nota1P = notas.Nota1P;
                            var nota2P = notas.Nota2P;
                            var nota3P = notas.Nota3P;
                            // ultimaNota holds the third-period grade even when CFD or CF is sent
                            // in its place.
                            ultimaNota = nota3P;

                            if (!string.IsNullOrEmpty(nota1P))
                                novo.lAvaliacao.Add(new registo.Avaliacao(nota1P, _ctx.DataFim1P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(nota1P)));

                            if (!string.IsNullOrEmpty(nota2P))
                                novo.lAvaliacao.Add(new registo.Avaliacao(nota2P, _ctx.DataFim2P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(nota2P)));

                            // The third-period slot takes the first non-empty of CFD, CF and the
                            // third-period grade, so at most one grade is dated at DataFim3P.
                            if (!string.IsNullOrEmpty(notaCFD))
                                novo.lAvaliacao.Add(new registo.Avaliacao(notaCFD, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(notaCFD)));
                            else if (!string.IsNullOrEmpty(notaCF))
                                novo.lAvaliacao.Add(new registo.Avaliacao(notaCF, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(notaCF)));
                            else if (!string.IsNullOrEmpty(nota3P))
                                novo.lAvaliacao.Add(new registo.Avaliacao(nota3P, _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(nota3P)));
                        }

                        // Ano letivo terminado: averbamento final
                        if (dataFimAno < DateTime.Now && novo.Situacao == "MA")
                        {
                            // Secondary lines use the highest evaluation id of the line. An empty
                            // annotation leaves the situation as "MA".
                            if (secundario && avaliacaoPorLinha.ContainsKey(idLinha))
                            {
                                var averbamento = GetAverbamentoDisciplinaSecundario(avaliacaoPorLinha[idLinha]);
                                if (!string.IsNullOrEmpty(averbamento.Item1))
                                {
                                    novo.Situacao = averbamento.Item1;
                                    novo.DataSituacao = averbamento.Item2;
                                }
                            }

                            // Non-secondary lines take their annotation from the transition text
                            // and the final score. A final score of 1 or 2 forces "NC", and an
                            // unrecognised text gives "PA".
                            if (!secundario)
                            {
                                var notaFinal = examesService.GetFinalScore(idMatriculaRow, idDisciplina);
                                var negativa = Information.IsNumeric(notaFinal.NotaFinal) && Conversions.ToInteger(notaFinal.NotaFinal).Between(1, 2);
                                var semNota = string.IsNullOrEmpty(notaFinal.NotaFinal);

                                var averbamentoBasico = GetAverbamentoBasico(row.Try("TransitaExtenso", ""), negativa, semNota);
                                if (!string.IsNullOrEmpty(averbamentoBasico.Item1))
                                {
                                    novo.Situacao = averbamentoBasico.Item1;
                                    novo.DataSituacao = averbamentoBasico.Item2;
                                }

                                // The final score is added, dated the day after DataFim3P, only if
                                // it is a positive number different from ultimaNota. For example,
                                // a third-period "3" and a final "3" add nothing, while a final
                                // "4" is added.
                                if (Information.IsNumeric(notaFinal.NotaFinal) && Conversions.ToInteger(notaFinal.NotaFinal) > 0 && notaFinal.NotaFinal != ultimaNota)
                                    novo.lAvaliacao.Add(new registo.Avaliacao(notaFinal.NotaFinal, _ctx.DataFim3P.AddDays(1).To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(notaFinal.NotaFinal)));
                            }
                        }

                        novo.lAvaliacaoModulos = new List<registo.Avaliacao>();
                        novo.lUFCD = new List<string>();
                        novo.lUFCDDoTipoUC = new HashSet<string>();

                        // Lines with no modules keep the empty lists set above, so Generate sees
                        // no UFCDs and no module grades.
                        var modulosDaLinha = modulosLinha[idLinha].ToList();
                        if (modulosDaLinha.Any())
                        {
                            // Module ids without a loaded definition are skipped, so lUFCD lists
                            // only modules that have a code.
                            var modulosMatriz = modulosDaLinha.Select(x => x.Fk_MatrizModuloVocacional).ToList()
                                .Where(id => modulosBasePorPk.ContainsKey(id))
                                .Select(id => modulosBasePorPk[id])
                                .ToList();

                            novo.lUFCD = modulosMatriz.Select(x => x.Cod).ToList();
                            // Remembers which codes are UC-type, so Generate searches those by
                            // bare code rather than with the "UFCD" prefix.
                            novo.lUFCDDoTipoUC = new HashSet<string>(modulosMatriz.Where(x => x.DoTipoUC).Select(x => x.Cod));

                            if (modulosMatriz.Any() && notasCef != null)
                            {
                                foreach (var modulo in modulosMatriz)
                                {
                                    // Only the first grade per module is used, and modules without
                                    // grades are skipped.
                                    var notasModulo = notasCef[modulo.Fk_MatrizCurricular + "#" + modulo.Pk_MatrizModuloVocacional + "#" + idAluno];
                                    if (!notasModulo.Any())
                                        continue;

                                    var valor = notasModulo.First().Valor;
                                    var data = notasModulo.First().Data;

                                    if (!string.IsNullOrEmpty(valor))
                                        novo.lAvaliacaoModulos.Add(new registo.Avaliacao(modulo.Cod, valor, data.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(valor)));
                                }
                            }
                        }

                        // Registered in porLinha after being added, so any later duplicate of this
                        // line updates this same instance.
                        lista.Add(novo);
                        porLinha[idLinha] = novo;
                    }
                }
            }

            if (_ctx.TemProfissional)
            {
                var agrupacoesProfissional = SharedFunctions.GetDicionarioDeAgrupacoesProfissional(_ctx.AnoLetivo);

                // The first school code found, or 0 when there is none. It is stored on every
                // professional row as the fallback for a school with no MISI code.
                var codEscolaProfissional = SQL.Q(BdItem.BdProfissional,
                    "select top(1) Cod_Escola from D_Escola join " + SQL.GetBdName(BdItem.BdMISI) + ".dbo.Escolas_MISI on FK_EscolaMISI = PK_EscolaMISI",
                    SQL.EmptyParam).FirstCell(0);

                // Per enrolment, the lowest situation id among its exported lines that are in the
                // active or dated professional situations. For example, lines in situations 1 and
                // 2 give 1.
                var situacoesGlobais = SQL.Q(BdItem.BdProfissional,
                    "select pk_matricula, min(fk_situacaomatricula) SituacaoGlobal from m_matricula join m_linhamatricula on PK_Matricula = FK_Matricula join M_OfertaTurno on FK_OfertaTurno = PK_OfertaTurno join M_OfertaCurricular on FK_OfertaCurricular = PK_OfertaCurricular join M_Turma on FK_Turma = PK_Turma where anolectivo = @AnoLetivo and ExportarMISI = 1 and ExportarTurmaParaMISI = 1 and fk_situacaomatricula in (" + string.Join(", ", SituacoesMatricula.AtivasProfissional.Concat(SituacoesMatricula.ComDataProfissional)) + ") group by pk_matricula",
                    SQL.Parameter("AnoLetivo", _ctx.AnoLetivo)).ToDictionary<int, int>("pk_matricula", "SituacaoGlobal");

                // Without any enrolment in those situations, no professional rows are built at
                // all.
                if (situacoesGlobais.Any())
                {
                    var idsMatriculaProf = situacoesGlobais.Keys;

                    // Module grades for those enrolments, limited to modules with positive hours,
                    // a module situation that is NULL or 1, and a grade date.
                    var sqlNotas = ProfDAL.DB.Select(
                            ProfDAL.LinhaMatricula.Fk_MatriculaColumn.QualifiedName + "   PK_Matricula ",
                            ProfDAL.MatrizCurricular.Fk_DisciplinaColumn.QualifiedName + "   PK_Disciplina ",
                            ProfDAL.MatrizCurricular.OrdemColumn.QualifiedName + " Ordem ",
                            ProfDAL.MatrizCurricular.Fk_GrupoOpcaoDisciplinarColumn.QualifiedName + "   Fk_GrupoOpcaoDisciplinar , " + ProfDAL.LinhaMatricula.ClassificacaoFinalColumn.QualifiedName + "   NotaDisciplina ",
                            ProfDAL.LinhaMatriculaModulo.NotaColumn.QualifiedName + " Nota ",
                            ProfDAL.LinhaMatriculaModulo.DataNotaColumn.QualifiedName + " DataNota ",
                            ProfDAL.ModuloCurricular.CodigoColumn.QualifiedName + " CodigoModulo ",
                            ProfDAL.ModuloCurricular.DoTipoUCColumn.QualifiedName + " DoTipoUC ",
                            ProfDAL.ModuloCurricular.DesignacaoColumn.QualifiedName + " DesignacaoModulo ",
                            ProfDAL.OfertaCurricular.Fk_TurmaColumn.QualifiedName + " PK_Turma ")
                        .From(ProfDAL.Matricula.Schema)
                        .InnerJoin(ProfDAL.LinhaMatricula.Fk_MatriculaColumn, ProfDAL.Matricula.Pk_MatriculaColumn)
                        .InnerJoin(ProfDAL.OfertaTurno.Pk_OfertaTurnoColumn, ProfDAL.LinhaMatricula.Fk_OfertaTurnoColumn)
                        .InnerJoin(ProfDAL.OfertaCurricular.Pk_OfertaCurricularColumn, ProfDAL.OfertaTurno.Fk_OfertaCurricularColumn)
                        .InnerJoin(ProfDAL.DistribuicaoCurricular.Pk_DistribuicaoCurricularColumn, ProfDAL.OfertaCurricular.Fk_DistribuicaoCurricularColumn)
                        .InnerJoin(ProfDAL.MatrizCurricular.Pk_MatrizCurricularColumn, ProfDAL.DistribuicaoCurricular.Fk_MatrizCurricularColumn)
                        .InnerJoin(ProfDAL.LinhaMatriculaModulo.Fk_LinhaMatriculaColumn, ProfDAL.LinhaMatricula.Pk_LinhaMatriculaColumn)
                        .InnerJoin(ProfDAL.DistribuicaoModulo.Pk_DistribuicaoModuloColumn, ProfDAL.LinhaMatriculaModulo.Fk_DistribuicaoModuloColumn)
                        .InnerJoin(ProfDAL.ModuloCurricular.Pk_ModuloCurricularColumn, ProfDAL.DistribuicaoModulo.Fk_ModuloCurricularColumn)
                        .BuildSqlStatement()
                        + " where " + ProfDAL.Matricula.Columns.Pk_Matricula + " in (" + idsMatriculaProf.ToCsv() + ")  AND "
                        + ProfDAL.DistribuicaoModulo.CargaHorariaColumn.QualifiedName + " > 0  AND IsNull("
                        + ProfDAL.LinhaMatriculaModulo.Fk_SituacaoModuloColumn.QualifiedName + ",1) = 1  AND DataNota is not null ";

                    // Keyed "enrolment#subject#class" so that each professional row can look up
                    // its own module grades.
                    var notasProfissional = SQL.Q(BdItem.BdProfissional, sqlNotas).Rows
                        .Cast<DataRow>()
                        .Select(r => new AvaliacaoProfissional
                        {
                            PK_Matricula = r.Try("PK_Matricula", 0),
                            PK_Disciplina = r.Try("PK_Disciplina", 0),
                            PK_Turma = r.Try("PK_Turma", 0),
                            Nota = r.Try("Nota", ""),
                            DataNota = r.Try("DataNota", new DateTime(1900, 1, 1)),
                            CodigoModulo = r.Try("CodigoModulo", ""),
                            DoTipoUC = r.Try("DoTipoUC", false)
                        })
                        .ToLookup(x => x.PK_Matricula + "#" + x.PK_Disciplina + "#" + x.PK_Turma);

                    // The MISI parameters are joined from the secondary database with AppItem = 1,
                    // and only exported enrolments and classes are read.
                    var sqlProfissional = "select t.FK_EscolaAgrupamento FK_Escola, c.PK_Curso, t.PK_Turma, t.FK_Ano, t.Designacao, d.PK_Disciplina, c.FK_NivelEnsino, m.FK_Aluno pk_identaluno, m.AlunoComNEE, m.EscalaoAse,   DataMatricula, FK_SituacaoMatricula, DataSituacao, m.EncarregadoEducacao FK_EncarregadoEducacao, d.Cod_MISI, d.ParametroDisciplinaMISI, FK_ComponenteFormacao, lm.Pk_LinhaMatricula, pk_matricula, PK_MatrizCurricular, dtmisi.Igefe, dtmisi.CodigoMISI, dtmisi.ParametroDisciplinaMISI, FK_GrupoOpcaoDisciplinar, ClassificacaoFinal from M_Matricula m  join M_LinhaMatricula lm on PK_Matricula = FK_Matricula  join M_OfertaTurno on FK_OfertaTurno = PK_OfertaTurno  join M_OfertaCurricular oc on FK_OfertaCurricular = PK_OfertaCurricular  join M_Turma t on oc.FK_Turma = PK_Turma join C_DistribuicaoCurricular on oc.FK_DistribuicaoCurricular = PK_DistribuicaoCurricular join C_MatrizCurricular on fk_matrizcurricular = PK_MatrizCurricular  join C_Curso c on FK_Curso = PK_Curso join C_Disciplina d on FK_Disciplina = PK_Disciplina  join "
                        + SQL.GetBdName(BdItem.BdSecundario)
                        + ".dbo.D_DisciplinaTurmaMISI dtmisi on PK_MatrizCurricular = dtmisi.FK_MatrizCurricular and t.PK_Turma = dtmisi.FK_Turma and dtmisi.AppItem = 1 where AnoLectivo = @AnoLetivo and m.ExportarMISI = 1 and t.ExportarTurmaParaMISI = 1";

                    var dtProf = SQL.Q(BdItem.BdProfissional, sqlProfissional, SQL.Parameter("AnoLetivo", _ctx.AnoLetivo));

                    if (dtProf.Rows.Count > 0)
                    {
                        var idsTurmaProf = dtProf.Distinct("PK_Turma");
                        // The abandonment situation id is looked up by its code rather than fixed,
                        // and then compared against the global situation below.
                        var idSituacaoAbandono = new ProfissionalSituacaoDaMatricula().GetFKSituacaoMatricula("AB");
                        var parametrosAlunosProf = HashDtoParametroAlunos(new MISIService().GetParametroDisciplinaTurmaMISIAluno(idsTurmaProf, AppItem.AppProfissional));
                        var encarregadosProf = HashEncEdcProfissional(dtProf.Distinct("FK_EncarregadoEducacao"));
                        var eeProfVazio = new ProfDAL.EncarregadoEducacao();

                        foreach (DataRow row in dtProf.Rows)
                        {
                            var idSituacao = row.Try("FK_SituacaoMatricula", 0);

                            // The professional filter from SituacoesMatricula replaces the regular
                            // one; unlike the regular source, rows are not deduplicated per line.
                            if (!SituacoesMatricula.SaiNasMatriculasProfissional(idSituacao))
                                continue;

                            var idMatricula = row.Try("pk_matricula", 0);
                            var idTurma = row.Try("PK_Turma", 0);
                            var agrupacao = agrupacoesProfissional.Try(idTurma, Tuple.Create(idTurma, row.Try("Designacao", "")));

                            var novo = new registo();
                            // The UFCD lists start empty while lAvaliacaoModulos stays null, which
                            // Generate checks before reading module grades.
                            novo.lUFCD = new List<string>();
                            novo.lUFCDDoTipoUC = new HashSet<string>();
                            novo.IdTurma = agrupacao.Item1;
                            novo.App = (int)AppItem.Profissional;
                            novo.IdMatricula = idMatricula;

                            var ee = encarregadosProf.Try(row.Try("FK_EncarregadoEducacao", 0), eeProfVazio);
                            AplicarDadosEE(novo, ee.Pk_EncarregadoEducacao, ee.Sns, ee.CodigoEnquadramento, ee.PlataformaConsentimento, ee.Niss, ee.TipoDocumentoIdentificacao, ee.Tipo, ee.Nome, ee.DataNascimento, ee.Sexo, ee.Fk_Naturalidade, ee.Fk_Nacionalidade, ee.Residencia, ee.Fk_CodigoPostal, ee.Fk_PaisEmissorDocHasValue ? ee.Fk_PaisEmissorDoc : 0);

                            novo.DisciplinaIgefe = row.Try("Igefe", "");
                            novo.FK_Escola = row.Try("FK_Escola", 0);
                            novo.CodEscolaFallback = codEscolaProfissional.ToString();
                            novo.FK_IdentAluno = row.Try("pk_identaluno", 0);
                            novo.Escalao = row.Try("EscalaoAse", "");
                            novo.FK_Ano = row.Try("FK_Ano", 0);
                            // Professional rows use the class year as the student's year.
                            novo.FK_AnoAluno = novo.FK_Ano;
                            novo.MatricEletronica = "";
                            novo.NEE = row.Try("AlunoComNEE", false);
                            novo.NomeTurma = agrupacao.Item2;
                            novo.PK_Curso = Prefixos.ProfissionalCurso + row.Try("PK_Curso", "");
                            var idDisciplina = row.Try("PK_Disciplina", 0);
                            novo.PK_Disciplina = Prefixos.ProfissionalDisciplina + idDisciplina;
                            novo.PK_NivelEnsino = row.Try("FK_NivelEnsino", 0);

                            if (_ctx.AnoLetivo >= 2023)
                            {
                                var anoCurso = "";
                                // Class years 14, 15 and 16 map to "10", "11" and "12". Any other
                                // year leaves the middle part of the class code empty, for example
                                // prefix + "120-A".
                                if (novo.FK_AnoAluno == 14)
                                    anoCurso = "10";
                                if (novo.FK_AnoAluno == 15)
                                    anoCurso = "11";
                                if (novo.FK_AnoAluno == 16)
                                    anoCurso = "12";

                                novo.CodigoTurma = Prefixos.ProfissionalTurma + agrupacao.Item1 + "-" + anoCurso + agrupacao.Item2;
                            }
                            else
                            {
                                novo.CodigoTurma = Prefixos.ProfissionalTurma + agrupacao.Item1;
                            }

                            novo.regular = false;
                            novo.profissional = true;
                            novo.recorrente = false;
                            novo.efa = false;
                            novo.tp_crs = "CP";
                            novo.ParametroDisciplinaMISI = row.Try("ParametroDisciplinaMISI", "");

                            var idMatriz = row.Try("PK_MatrizCurricular", 0);
                            // Same parameter precedence as for regular rows, using the
                            // professional DTOs and the Mega parameters keyed with the
                            // professional app.
                            parametrosAlunosProf.TryGetValue(Tuple.Create(idTurma, idMatricula, idMatriz), out var dto);
                            if ((dto?._NomeParametro ?? "").Trim().Length > 3)
                                novo.ParametroDisciplinaMISI = dto._NomeParametro;
                            if (!string.IsNullOrEmpty(dto?._Igefe))
                                novo.DisciplinaIgefe = dto._Igefe;
                            if (parametrosMega.TryGetValue(Tuple.Create(row.Try("Pk_LinhaMatricula", 0), (int)AppItem.Profissional), out var parametroMega) && !string.IsNullOrEmpty(parametroMega))
                                novo.ParametroDisciplinaMISI = parametroMega;

                            // Components 13 and 9 give "FG"; every other component, including a
                            // missing one, gives "FE".
                            novo.FormacaoSecundario = "FE";
                            var componenteFormacao = row.Try("FK_ComponenteFormacao", 0);
                            if (componenteFormacao == 13 || componenteFormacao == 9)
                                novo.FormacaoSecundario = "FG";

                            novo.DataMatriculaSituacaoGlobal = row.Try("DataMatricula", new DateTime(1900, 1, 1));

                            // Situations 2 and 4 are dated at the line's situation date; every
                            // other situation is sent as "MA" dated at the enrolment date.
                            switch (idSituacao)
                            {
                                case 2:
                                    novo.Situacao = "AM";
                                    novo.DataSituacao = row.Try("DataSituacao", new DateTime(1900, 1, 1));
                                    break;
                                case 4:
                                    novo.Situacao = "EF";
                                    novo.DataSituacao = row.Try("DataSituacao", new DateTime(1900, 1, 1));
                                    break;
                                default:
                                    novo.Situacao = "MA";
                                    novo.DataSituacao = row.Try("DataMatricula", new DateTime(1900, 1, 1));
                                    break;
                            }

                            // An enrolment id found in situacoesGlobais with an id outside this
                            // mapping leaves SituacaoGlobal null. A missing enrolment reuses the
                            // line situation instead.
                            if (situacoesGlobais.TryGetValue(idMatricula, out var situacaoGlobal))
                            {
                                if (situacaoGlobal == 1)
                                    novo.SituacaoGlobal = "MA";
                                else if (situacaoGlobal == 2)
                                    novo.SituacaoGlobal = "AM";
                                else if (situacaoGlobal == SituacoesMatricula.Transferido)
                                    novo.SituacaoGlobal = "TR";
                                else if (situacaoGlobal == 4)
                                    novo.SituacaoGlobal = "EF";
                                else if (situacaoGlobal == 6)
                                    novo.SituacaoGlobal = "MT";
                                else if (situacaoGlobal == 7)
                                    novo.SituacaoGlobal = "FA";
                                else if (situacaoGlobal == idSituacaoAbandono)
                                    novo.SituacaoGlobal = "AB";
                            }
                            else
                            {
                                novo.SituacaoGlobal = novo.Situacao;
                            }

                            // Situations 7 and 8 take the row's situation date; any other
                            // situation takes the date chosen for the line above.
                            var dataSituacaoGlobal = idSituacao == 7 || idSituacao == 8
                                ? row.Try("DataSituacao", new DateTime(1900, 1, 1))
                                : novo.DataSituacao;

                            // A global date is set only for a non-"MA" situation with a real date.
                            // Otherwise Generate ends the class at dataFim.
                            if (novo.SituacaoGlobal != "MA" && dataSituacaoGlobal.Year > 1900)
                                novo.DataSituacaoGlobal = dataSituacaoGlobal;

                            novo.NIF_EE = ee.NifHasValue ? ee.Nif.ToString() : "";
                            novo.ContactoTelefonico_EE = null;
                            // Same contact rule as for regular rows: the mobile when it parses as
                            // an int, otherwise the landline.
                            if (int.TryParse(ee.Telemovel, out var contacto))
                                novo.ContactoTelemovel_EE = contacto;
                            else if (int.TryParse(ee.Telefone, out contacto))
                                novo.ContactoTelefonico_EE = contacto;

                            novo.EMail_EE = Nz(ee.Email);
                            novo.OutroDocIdent_EE = Nz(ee.DocIdent);
                            novo.lAvaliacao = new List<registo.Avaliacao>();

                            // Each module grade with a value and a module code is kept only if a
                            // UFCD subject matches. Each match overwrites DisciplinaIgefe with
                            // that subject's JSON, so the row ends up under the last matched UFCD
                            // with all matched grades attached.
                            foreach (var avaliacao in notasProfissional[idMatricula + "#" + idDisciplina + "#" + idTurma])
                            {
                                if (string.IsNullOrEmpty(avaliacao.Nota) || string.IsNullOrEmpty(avaliacao.CodigoModulo))
                                    continue;

                                var disciplinasUfcd = DisciplinasManager.SearchUFCD(CodigoPesquisaModulo("UC", avaliacao.CodigoModulo, avaliacao.DoTipoUC));
                                if (disciplinasUfcd.Any())
                                {
                                    novo.DisciplinaIgefe = disciplinasUfcd.First().ToJson();
                                    novo.lAvaliacao.Add(new registo.Avaliacao(avaliacao.Nota, avaliacao.DataNota.To_ddmmyyyy_ZeroPadded(), TipoAvaliacao(avaliacao.Nota)));
                                }
                            }

                            // A positive final classification is appended last, dated at DataFim3P
                            // and always typed as quantitative.
                            var classificacaoFinal = row.Try("ClassificacaoFinal", 0);
                            if (classificacaoFinal > 0)
                                novo.lAvaliacao.Add(new registo.Avaliacao(classificacaoFinal.ToString(), _ctx.DataFim3P.To_ddmmyyyy_ZeroPadded(), Quantitativa));

                            lista.Add(novo);
                        }
                    }
                }
            }

            // Alunos com várias matrículas: fica apenas a turma da matrícula mais recente
            if (_ctx.AnoLetivo >= 2019)
            {
                // Only students with more than one row are examined; the year check above limits
                // this pruning to AnoLetivo 2019 and later.
                var repetidos = lista.GroupBy(x => x.FK_IdentAluno).Where(f => f.Count() > 1);
                var aRemover = new HashSet<registo>();

                foreach (var grupo in repetidos)
                {
                    // The most recent enrolment date decides which class is kept. A row not in
                    // situation "MT" is preferred, and the first row with that date is used
                    // otherwise.
                    var dataMax = grupo.Max(f => f.DataMatriculaSituacaoGlobal);
                    var maisRecente = grupo.FirstOrDefault(x => x.DataMatriculaSituacaoGlobal == dataMax && x.Situacao != "MT")
                        ?? grupo.FirstOrDefault(x => x.DataMatriculaSituacaoGlobal == dataMax);

                    foreach (var reg in grupo)
                    {
                        // A row is removed only when both its class code and its date differ from
                        // the kept one. With enrolments dated March and September, March rows of
                        // another class go, while March rows of the same class stay.
                        if (reg.CodigoTurma != maisRecente.CodigoTurma && reg.DataMatriculaSituacaoGlobal != dataMax)
                            aRemover.Add(reg);
                    }
                }

                if (aRemover.Any())
                    lista.RemoveAll(x => aRemover.Contains(x));
            }

            return lista;
        }

        /// <summary>
        /// Student fields read by Generate. The defaults make an empty instance safe to read, with
        /// blank strings, 0 ids and 1900 dates, and its document type of 0 sends the student to the
        /// exclusion list.
        /// </summary>
        private class AlunoLite
        {
            public string Nome { get; set; } = "";

            public string Sexo { get; set; } = "";

            public int Id_Nacionalidade { get; set; }

            public int Id_Codigo_Postal { get; set; }

            public int NumeroProcesso { get; set; }

            public int Id_TipoDocIdent { get; set; }

            public string OutroDocIdent { get; set; } = "";

            public DateTime Nascimento { get; set; } = new DateTime(1900, 1, 1);

            public int NFiscal { get; set; }

            public bool NFiscalHasValue { get; set; }

            public string Id_Igefe { get; set; } = "";

            public int Id_NaturalidadePais { get; set; }

            public string N_Benef { get; set; } = "";

            public string SubsidioNumero { get; set; } = "";

            public DateTime ValidadeDocIdent { get; set; } = new DateTime(1900, 1, 1);

            public string TELEFONE1 { get; set; } = "";

            public string Email { get; set; } = "";

            public string Telemovel { get; set; } = "";

            public string Residencia { get; set; } = "";

            public bool AnonimizarIgefe { get; set; }

            public int Id_PaisEmissorDoc { get; set; }
        }

        /// <summary>
        /// Pairs an enrolment line with one of its vocational module matrix ids, as read from the
        /// line-module view.
        /// </summary>
        private class ModuloVocacionalLinha
        {
            public int Fk_LinhaMatricula { get; set; }

            public int Fk_MatrizModuloVocacional { get; set; }
        }

        /// <summary>
        /// The period grades and the CF and CFD grades of one enrolment line, as text exactly as
        /// stored.
        /// </summary>
        private class NotaLinha
        {
            public string Nota1P { get; set; }

            public string Nota2P { get; set; }

            public string Nota3P { get; set; }

            public string NotaCF { get; set; }

            public string Nota_CFD { get; set; }
        }

        /// <summary>
        /// One semester grade for a moment, keyed in the lookup by subject JSON, student and class.
        /// </summary>
        private class NotaSemestre
        {
            public string Disciplina { get; set; }

            public string Aluno { get; set; }

            public string Turma { get; set; }

            public int Momento { get; set; }

            public string Valor { get; set; }
        }

        /// <summary>
        /// One module grade with its date, keyed in the lookup by matrix, module and student.
        /// </summary>
        private class NotaCEF
        {
            public string Disciplina { get; set; }

            public string Modulo { get; set; }

            public string Aluno { get; set; }

            public DateTime Data { get; set; }

            public string Valor { get; set; }
        }

        /// <summary>
        /// One professional module grade, with the module code and UC flag used to find the
        /// matching UFCD subject.
        /// </summary>
        private class AvaliacaoProfissional
        {
            public int PK_Matricula { get; set; }

            public int PK_Disciplina { get; set; }

            public int PK_Turma { get; set; }

            public string Nota { get; set; }

            public DateTime DataNota { get; set; }

            public string CodigoModulo { get; set; }

            public bool DoTipoUC { get; set; }
        }

        /// <summary>
        /// One exported unit: a regular enrolment line or a professional row, carrying student,
        /// class, course, subject, guardian, situation and grade data. Generate reads it only,
        /// grouping rows by school, student, enrolment and class.
        /// </summary>
        private class registo
        {
            public int IdTurma { get; set; }

            public int App { get; set; }

            public int IdMatricula { get; set; }

            public int IdEE { get; set; }
            public string SNSEE { get; set; }

            public string CodigoEnquadramento { get; set; }
            public string PlataformaConsentimento { get; set; }

            public string DisciplinaIgefe { get; set; }

            public string NISSEE { get; set; }

            public int idTipoDocEE { get; set; }

            public int tipoEE { get; set; }

            public string nome_ee { get; set; }

            public DateTime dt_nasc_ee { get; set; }

            public string sexo_ee { get; set; }

            public int NaturalidadeEE { get; set; }

            public int NacionalidadeEE { get; set; }

            public int PaisEmissorDocEE { get; set; }

            public string morada_ee { get; set; }

            public int id_cp_ee { get; set; }

            public int FK_AnoAluno { get; set; }

            public int FK_Escola { get; set; }


            /// <summary>
            /// Set only on professional rows. Generate uses it as the school code when the school
            /// has no MISI code.
            /// </summary>
            public string CodEscolaFallback { get; set; }

            public int FK_IdentAluno { get; set; }

            public string PK_Curso { get; set; }

            /// <summary>
            /// Exported class code. Rows with different codes count as different classes when
            /// duplicate enrolments are pruned.
            /// </summary>
            public string CodigoTurma { get; set; }


            public int FK_Ano { get; set; }

            public string NomeTurma { get; set; }

            public string PK_Disciplina { get; set; }

            public int PK_NivelEnsino { get; set; }

            public bool NEE { get; set; }

            public string Escalao { get; set; }

            public string MatricEletronica { get; set; }

            public string Situacao { get; set; }

            public DateTime DataSituacao { get; set; }

            public string SituacaoGlobal { get; set; }
            public DateTime DataMatriculaSituacaoGlobal { get; set; }
            /// <summary>
            /// Null when no situation date applies; Generate then uses the year-end validity date.
            /// </summary>
            public DateTime? DataSituacaoGlobal { get; set; }

            public bool regular { get; set; }

            public bool profissional { get; set; }

            public bool recorrente { get; set; }

            public bool efa { get; set; }

            public string NIF_EE { get; set; }

            /// <summary>
            /// At most one of the two contacts is set, because the mobile is tried first and the
            /// landline only when the mobile does not parse.
            /// </summary>
            public int? ContactoTelefonico_EE { get; set; } = null;

            public int? ContactoTelemovel_EE { get; set; } = null;

            public string OutroDocIdent_EE { get; set; }

            public string EMail_EE { get; set; }

            public string ParametroDisciplinaMISI { get; set; }

            public string FormacaoSecundario { get; set; }

            public string tp_crs { get; set; }

            /// <summary>
            /// Subject grades already formatted with date and type. Empty when there are none;
            /// Generate keeps a null list in that case.
            /// </summary>
            public List<Avaliacao> lAvaliacao { get; set; }

            public List<string> lUFCD { get; set; }
            /// <summary>
            /// Module codes from lUFCD that are UC-type and are therefore searched without the
            /// "UFCD" prefix.
            /// </summary>
            public HashSet<string> lUFCDDoTipoUC { get; set; }

            public List<Avaliacao> lAvaliacaoModulos { get; set; }

            public string override_mdl { get; set; }

            public string area_rch { get; set; }

            /// <summary>
            /// A grade entry. UFCD is set only by the four-argument constructor, which is used for
            /// module grades so Generate can match them to lUFCD codes.
            /// </summary>
            public class Avaliacao
            {
                public string UFCD { get; set; }
                public string Nota { get; set; }
                public string Data { get; set; }
                public string TipoAval { get; set; }

                public Avaliacao(string nota, string data, string tipoAval)
                {
                    Nota = nota;
                    Data = data;
                    TipoAval = tipoAval;
                }

                public Avaliacao(string ufcd, string nota, string data, string tipoAval)
                {
                    UFCD = ufcd;
                    Nota = nota;
                    Data = data;
                    TipoAval = tipoAval;
                }
            }
        }


        /// <summary>
        /// Situation 2 gives "AM" and 4 gives "EF", both dated at the situation date. Every other
        /// id, including 0, gives "MA" dated at the enrolment date.
        /// </summary>
        private Tuple<string, DateTime> GetSituacao(int idSit, DateTime dataMatricula, DateTime dataSituacao)
        {
            if (idSit == 2)
                return Tuple.Create("AM", dataSituacao); // App
            if (idSit == 4)
                return Tuple.Create("EF", dataSituacao); // Excluido

            return Tuple.Create("MA", dataMatricula);
        }
        /// <summary>
        /// Maps an enrolment situation id to its global code. Mapped ids are dated at the situation
        /// date, and any other id gives "MA" dated at the enrolment date. GetDataSource uses only
        /// the code.
        /// </summary>
        private Tuple<string, DateTime> GetSituacaoGlobal(int idSit, DateTime dataMatricula, DateTime dataSituacao)
        {
            var situacao = "";

            switch (idSit)
            {
                case 2: // App
                    situacao = "AM";
                    break;
                case SituacoesMatricula.Transferido: // Admitido por Transferência
                    situacao = "TR";
                    break;
                case 4: // Excluído
                    situacao = "EF";
                    break;
                case 7: // Anulado
                    situacao = "MT"; //MISI - Inexistente (anulado)
                    break;
                case 10: // Abandono
                    situacao = "AB";
                    break;
                case 11: // Aluno falecido
                    situacao = "FA";
                    break;
                default: //Admitido
                    return Tuple.Create("MA", dataMatricula);
            }
            return Tuple.Create(situacao, dataSituacao);
        }
        /// <summary>
        /// A negative final grade overrides the transition text and gives "NC". Otherwise the text
        /// is matched exactly, including case, and any unlisted text, even an empty one, gives
        /// "PA". The date is always July 31 of the year after AnoLetivo.
        /// </summary>
        private Tuple<string, DateTime> GetAverbamentoBasico(string transitaExt, bool negativa, bool semNota)
        {
            if (negativa)
                return Tuple.Create("NC", new DateTime(_ctx.AnoLetivo + 1, 7, 31));

            var averb = "";

            switch (transitaExt)
            {
                case "Concluiu":
                    averb = "CO";
                    break;
                case "Não concluiu":
                    averb = "NC";
                    break;

                case "Aprovado":
                    averb = "CO";
                    break;
                case "Não Aprovado":
                    averb = "NC";
                    break;

                case "Transita":
                    averb = "CO";
                    break;
                case "Não Transita":
                    averb = "NC";
                    break;
                default:
                    averb = "PA";
                    break;
            }

            return Tuple.Create(averb, new DateTime(_ctx.AnoLetivo + 1, 7, 31));
        }

        /// <summary>
        /// Maps the line's highest evaluation id: 1 and 3 give "CO", 2 and 4 give "NC", and any
        /// other id gives "PA", all dated July 31 of the year after AnoLetivo.
        /// </summary>
        private Tuple<string, DateTime> GetAverbamentoDisciplinaSecundario(int idAverb)
        {
            var averb = "";
            switch (idAverb)
            {
                case 1: // APROVADO
                case 3: // EQUIVALENCIA
                    averb = "CO";
                    break;

                case 2: // REPROVADO 
                case 4: // DIRETA SEM FAMILIA
                    averb = "NC";
                    break;

                default:
                    averb = "PA";
                    break;
            }

            return Tuple.Create(averb, new DateTime(_ctx.AnoLetivo + 1, 7, 31));
        }
    }
}
