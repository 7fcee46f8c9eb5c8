/*
 * Runs the whole export for one school year. GenerateAllInfoCSV asks each source class for its
 * tables and merges the regular and professional tables into one CSV text per topic.
 * GenerateZipFile then packs those texts into a zip under fixed file names. Shared settings in
 * Config are set just before the export and cleared right after, so the source classes see the
 * caller's header choice and transformer only during that call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using InovarMais.Core;
using System;
using InovarServices;
using System.IO;
using InovarServices.Semestres;

namespace galnevex.Integrations.Kstk
{

    public class GenerateFile
    {
        /// <summary>
        /// KstkService builds its stored file key from this value, so changing it means files saved
        /// under the old value are no longer found and are regenerated.
        /// </summary>
        public const string Versao = "v13";
        
        public static byte[] GenerateZipFile(int anoLetivo, bool withColumnHeaders = false, string password = "", Func<DataTable,string,DataTable> dataTransformer = null)
        {
            // The source classes read these statics during the export, so they must be set before
            // GenerateAllInfoCSV runs and reset after it.
            Config.AddHeadersToCSV = withColumnHeaders;
            Config.DataTransformer = dataTransformer;

            KSTKResult result = GenerateAllInfoCSV(anoLetivo, withColumnHeaders);

            Config.AddHeadersToCSV = false;
            Config.DataTransformer = null;

            // Each entry maps a file name inside the archive to one CSV text. The password is
            // passed to Zip unchanged and is empty by default.
            return Zip
                .CompressStrings
                (
                    new Dictionary<string, string>
                    {
                        { "matricula.csv",                  result.Matriculas },
                        { "aluno.csv",                      result.Alunos },
                        { "encedu.csv",                     result.EncarregadosEducacao },
                        { "professor.csv",                  result.Professores },
                        { "assiduidadealuno.csv",           result.Assiduidade },
                        { "AssiduidadeRelativa.csv",        result.AssiduidadeRelativa },
                        { "avaliacaoModular.csv",           result.AvaliacoesPorModuloProfissional },
                        { "OfertaProfissional.csv",         result.OfertasProfissional },
                        { "ProfessorDisciplina.csv",        result.ProfessoresDisciplinas },
                        { "avaliacao.csv",                  result.Avaliacoes },
                    }
                    , password
            );
        }

        public static KSTKResult GenerateAllInfoCSV(int anoLetivo, bool withColumnHeaders = false)
        {
            var csvBuilder                      = new CsvBuilder();
            var ret                             = new KSTKResult();
            var lPKAluno                        = new List<int>();

            var matriculasRegulares             = new MatriculasRegular();
            var matriculasProfissionais         = new MatriculasProfissional();
           
            // Enrolments must be loaded first, because their GetDatatable calls fill lPkAlunos and
            // lPKEE, which decide which students and guardians are exported below.
            ret.Matriculas = csvBuilder
                .GetString
                (
                    withColumnHeaders
                    , matriculasRegulares.GetDatatable(anoLetivo)
                    , matriculasProfissionais.GetDatatable(anoLetivo)
                );
            
            // Student keys from both sources go into one list and are deduplicated again, because
            // one student can appear in both. For example, regular keys 4, 4, 7 and professional
            // keys 7, 9 yield 4, 7, 9.
            lPKAluno.AddRange(matriculasRegulares.lPkAlunos.Distinct());
            // Guardian keys stay separate per source, because each list is queried against its own
            // database.
            var lPKEERegular                    = matriculasRegulares.lPKEE.Distinct().ToList();
            
            lPKAluno.AddRange(matriculasProfissionais.lPkAlunos.Distinct());
            var lPKEEProfissional = matriculasProfissionais.lPKEE.Distinct().ToList();

            var alunos = new Alunos(lPKAluno.Distinct().ToList());
            ret.Alunos = csvBuilder.GetString(withColumnHeaders, alunos.GetDatatable());

            var eeRegular = new EncarregadosEducacao(lPKEERegular);
            var eeProfissional = new EncarregadosEducacaoPro(lPKEEProfissional);
            ret.EncarregadosEducacao = csvBuilder.GetString(withColumnHeaders, eeRegular.GetDatatable(), eeProfissional.GetDatatable());

            var professores = new Professores();
            ret.Professores = csvBuilder.GetString(withColumnHeaders, professores.GetDatatable());

            var faltaR = new FaltasRegular();
            var faltaP = new FaltasProfissional();
            ret.Assiduidade = csvBuilder.GetString(withColumnHeaders, faltaR.GetDatatable(anoLetivo), faltaP.GetDatatable(anoLetivo));

            var classifProfissional = new ClassificacoesProfissional();
            // The professional modular grades are built once and appended after the regular grades
            // in either branch below.
            string avaliacoesProfissionalModular = JoinStrings(classifProfissional.GetCSV(anoLetivo).ToArray());

            // The regular grade source depends on whether the year is configured by semesters. The
            // semester class alone replaces both the regular and the intercalary classes.
            if (MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoLetivo))
            {
                var classifRegularSem = new ClassificacoesRegularSemestres();
                ret.Avaliacoes = JoinStrings(classifRegularSem.GetCSV(anoLetivo, csvBuilder, withColumnHeaders), avaliacoesProfissionalModular);
            }
            else
            {
                var classifRegular = new ClassificacoesRegular();
                var classifIntercalRegular = new ClassificacoesRegularIntercalares();
                // The intercalary part is built with headers off, so only the first part can add a
                // header line to the combined text.
                ret.Avaliacoes = JoinStrings(classifRegular.GetCSV(anoLetivo, csvBuilder, withColumnHeaders), classifIntercalRegular.GetCSV(anoLetivo, csvBuilder, false), avaliacoesProfissionalModular);
            }

            var classifProfissionalPorModulo = new ClassificacoesProfissionalPorModulo();
            ret.AvaliacoesPorModuloProfissional = csvBuilder.GetString(withColumnHeaders, classifProfissionalPorModulo.GetDatatable(anoLetivo));

            var oferta = new OfertaProfissional();
            ret.OfertasProfissional = csvBuilder.GetString(withColumnHeaders, oferta.GetDatatable(anoLetivo));

            var profDisciR = new ProfessorDisciplinaRegular();
            var profDisciP = new ProfessorDisciplinaProfissional();
            ret.ProfessoresDisciplinas = csvBuilder.GetString(withColumnHeaders, profDisciR.GetDatatable(anoLetivo), profDisciP.GetDatatable(anoLetivo));

            var assiduidadeRelR = new AssiduidadeRelativaRegular();
            var assiduidadeRelP = new AssiduidadeRelativaProfissional();

            ret.AssiduidadeRelativa = csvBuilder.GetString(withColumnHeaders, assiduidadeRelR.GetDatatable(anoLetivo), assiduidadeRelP.GetDatatable(anoLetivo));

            return ret;
        }

        /// <summary>
        /// Null or empty parts are dropped before joining with new lines, so a missing section adds
        /// no blank line: parts a, empty, b give a, new line, b.
        /// </summary>
        private static string JoinStrings(params string[] p)
        {
            return string.Join(Environment.NewLine, p.Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// A null list is treated as empty, and its lines are joined with new lines before
        /// encoding.
        /// </summary>
        static MemoryStream getStreamFromCSV(List<string> csv )
        {
            if (csv == null)
                csv = new List<string>();

            return getStreamFromCSV(string.Join( Environment.NewLine, csv));
        }
        static MemoryStream getStreamFromCSV( string csv )
        {
            if (csv == null) csv = "";

            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(csv));
        }
    }

    /// <summary>
    /// Holds one CSV text per exported topic. Every property starts as an empty string, so a topic
    /// that is never set is empty text rather than null.
    /// </summary>
    public class KSTKResult
    {
        public string Alunos { get; set; } = "";
        public string Professores { get; set; } = "";
        public string EncarregadosEducacao { get; set; } = "";
        public string Matriculas { get; set; } = "";
        public string Avaliacoes { get; set; } = "";
        public string AvaliacoesProfissional { get; set; } = "";
        public string AvaliacoesPorModuloProfissional { get; set; } = "";
        public string OfertasProfissional { get; set; } = "";
        public string ProfessoresDisciplinas { get; set; } = "";
        public string Assiduidade { get; set; } = "";
        public string AssiduidadeRelativa { get; set; } = "";
    }

}
