/*
 * Runs the IGEFE pre-export validation and gathers its alerts. IniciarValidacao runs Validar as a
 * task through IgefeTarefasService. Validar makes sure subjects are loaded, creates missing
 * vocational class rows, reads correspondences and builds the pupils from the same RCA generation
 * used for export. Everything then goes to Montar, which groups the general alerts into sections
 * and applies the pupil rules. IgefeDisciplinasHelper falls back to an embedded JSON resource when
 * the normal subject load fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ServiceStack;
using ServiceStack.Text;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.IGEFE.RCA.Models;
using galnevex.Services.Responses;
using IgefeLIB.Models;
using IgefeLIB.Services;
using InovarDal.DALIDENT;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarServices;
using InovarServices.EnsinoBasico;

namespace galnevex.Integrations.IGEFE.Menu {
    // lê o DisciplinasJson.txt do site (EnsinoBasico.DisciplinasJson.txt) quando o LoadData falha
    static class IgefeDisciplinasHelper {

        const string AssemblySite = "EnsinoBasico";
        const string RecursoDisciplinas = "EnsinoBasico.DisciplinasJson.txt";

        /// <summary>
        /// Any failure in LoadData is swallowed. If the resource cannot be found or is empty, no
        /// list is set.
        /// </summary>
        public static void GarantirCarregadas() {
            try {
                DisciplinasManager.LoadData();
            } catch (Exception) {
                var json = LerRecursoDoSite();
                if (!string.IsNullOrEmpty(json))
                    DisciplinasManager.SetListaDisciplinas(json.FromJson<List<Disciplina>>());
            }
        }

        static string LerRecursoDoSite() {
            // Searches only the assemblies already loaded in the current AppDomain.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AssemblySite);
            if (asm == null) return null;
            using (var s = asm.GetManifestResourceStream(RecursoDisciplinas)) {
                if (s == null) return null;
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
    }

    public static class IgefeValidacaoService {

        public static Result<EstadoTarefa> IniciarValidacao(int anoLetivo, ContextoUtilizador u) {
            // Years before IgefeEscola.PrimeiroAnoLetivo are rejected before any task starts.
            if (anoLetivo < IgefeEscola.PrimeiroAnoLetivo)
                return Result<EstadoTarefa>.FromError("A validação só está disponível a partir de 2026/2027.");
            return IgefeTarefasService.Iniciar("Validar", anoLetivo, u.UtilizadorLog,
                () => {
                    try {
                        return new ResultadoTarefa { Sucesso = true, Validacao = Validar(anoLetivo, u.UtilizadorLog) };
                    } catch (RCA.GeracaoEmCursoException ex) {
                        return new ResultadoTarefa { Sucesso = false, Mensagem = ex.Message };
                    }
                });
        }

        /// <summary>
        /// Faz o mesmo caminho que a geração: os alunos vêm do próprio IGEFEAlunosService.GerarDados.
        /// Assim o que aqui se vê é o que vai para o IGEFE.
        /// </summary>
        public static ValidacaoIgefe Validar(int anoLetivo, string utilizadorLog) {
            var temProfissional = SubSistema.TemProfissional(false);
            var manchas = HorarioBaseManagerService.GetToExport(anoLetivo);
            // Manchas count as present if any are ready for export or RegrasHorarios finds some
            // for the year.
            var temManchas = manchas.Any() || RegrasHorarios.ExistemManchas(anoLetivo);

            IgefeDisciplinasHelper.GarantirCarregadas();
			
			// cria as linhas em falta das turmas profissionais antes de montar a matriz
            if (temProfissional)
                CriarLinhasProfissional(anoLetivo, utilizadorLog);

            var linhas = CorrespondenciasService.Ler(anoLetivo, temProfissional);
            // A code that is not numeric leaves codigoEscola at 0.
            int.TryParse(IgefeEscola.GetCodigoEscolaAgrupamento(anoLetivo), out var codigoEscola);
            var dados = RCA.IGEFEAlunosService.GerarDados(IgefeEscola.IdEscola, "", codigoEscola, anoLetivo, "");
            var alunos = AlunoGerado.Construir(dados);

            // os excluídos do RCA vêm do GerarDados, como no export
            var excluidos = dados.Item1 != null ? dados.Item1.GetExcluidos() : new List<AlunoExcluido>();
            // A null NIF produces no approver alert at all.
            var nifAprovador = RegrasConfiguracao.LerNifAprovadorSubstituicoes();

            return Montar(anoLetivo, alunos, CorrespondenciasService.Montar(linhas),
                nifAprovador == null ? null : RegrasConfiguracao.NifAprovadorSubstituicoes(nifAprovador),
                RegrasHorarios.SemManchas(temManchas), RegrasHorarios.GruposPorPreencher(manchas),
                RegrasHorarios.HorasExtraSemAprovador(manchas, ids => UtilService.DaIdentProfs(ids).ToDictionary(x => x.Key, x => x.Value.Nome)), 
                comNomesTurmas: true, excluidos: excluidos, docentesNifInvalido: RegrasHorarios.DocentesNifInvalido(manchas, ids => UtilService.DaIdentProfs(ids).ToDictionary(x => x.Key, x => Tuple.Create(x.Value.Nome, x.Value.NumeroContribuinte)),
				InovarServices.GLOBAL_.EscolaService.GetNIFEscolaComFallbackProfissional(IgefeEscola.IdEscola)));
        }

        /// <summary>Une o que é comum às duas vias (salta os alertas que vêm a null).</summary>
        internal static ValidacaoIgefe Montar(int anoLetivo, List<AlunoGerado> alunos, ErroGeral disciplinasSemCorrespondencia,
            ErroGeral nifAprovador = null, ErroGeral semManchas = null, ErroGeral gruposPorPreencher = null,
            ErroGeral horasExtraSemAprovador = null, bool comNomesTurmas = false, List<AlunoExcluido> excluidos = null, ErroGeral docentesNifInvalido = null) {
            // Nulls are dropped, so only alerts that were raised appear. Class codes are checked
            // here from the generated pupils.
            var gerais = new List<ErroGeral> { disciplinasSemCorrespondencia, RegrasTurmas.TurmasSemCodigoME(alunos), semManchas, nifAprovador }
                .Where(g => g != null).ToList();
            foreach (var g in gerais)
                g.Seccao = "Correspondências";
            // Timetable alerts come after the correspondence ones in Gerais.
            foreach (var g in new[] { gruposPorPreencher, horasExtraSemAprovador, docentesNifInvalido }.Where(g => g != null)) {
                g.Seccao = "Horários";
                gerais.Add(g);
            }
            if (comNomesTurmas)
                NomesTurmas.Aplicar(alunos, gerais, excluidos);
            return new ValidacaoIgefe {
                AnoLetivo = anoLetivo,
                DataValidacao = DateTime.Now,
                TotalAlunos = alunos.Count,
                Gerais = gerais,
                Alunos = RegrasAlunos.Aplicar(alunos, excluidos)
            };
        }
        /// <summary>
        /// Cria em D_DisciplinaTurmaMISI as linhas em falta das turmas profissionais
        /// do ano, para que apareçam nos separadores próprios do ecrã de Correspondências.
        /// Chama as mesmas funções do site.
        /// </summary>
        static void CriarLinhasProfissional(int anoLetivo, string utilizadorLog) {
            // Returns only classes without rows, so classes that already have rows are not
            // recreated.
            var idsTurmas = CorrespondenciasService.TurmasProfissionalSemLinhas(IgefeEscola.IdEscola, anoLetivo);
            if (!idsTurmas.Any())
                return;
            var misi = new InovarServices.GLOBAL_.MISIService();
            // The MISI subject catalogue is loaded once and reused for every class.
            var catalogo = misi.DaListaDisciplinasMISI_Collection().Load().GetList();
            // The log label is cut to 50 characters.
            var log = Limitar("Menu IGEFE - " + utilizadorLog, 50);
            foreach (var idTurma in idsTurmas)
                misi.CriaApagaRegistosTabelaDisciplinasTurmaMISI_Profissional(idTurma, catalogo, log);
        }

        /// <summary>
        /// For example, a 60-character string with max 50 keeps its first 50 characters.
        /// </summary>
        static string Limitar(string s, int max) => s.Length <= max ? s : s.Substring(0, max);
    }
}
