/*
 * Defines the enrolment export: header strings and PEsc groups of PAln entries, each with profile
 * records and TrmPAlu class entries that nest course data, subjects and their evaluations. Each
 * PAln keeps a num_al_ext key and a ContextoAlunoGerado in private fields, and each TrmPAlu keeps
 * a turma id and App the same way. AtualizarCodigosAlunos copies cod_al_me from JS_Aluno.PAln
 * entries onto enrolments with the same key. RemoverAlunosNaoExportados drops enrolments still
 * lacking a code or absent from the given set. If removal ran before the update, enrolments that
 * would have received a code would already be gone.
 */
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class JS_Matricula
    {
        public string dt_ext { get; set; }
        public string sw { get; set; }
        public string sw_ver { get; set; }
        public string uo { get; set; }
        public string ano_let { get; set; }
        public List<PEsc> p_esc { get; set; }

        public JS_Matricula(string dt_ext, string sw, string sw_ver, string uo, string ano_let, List<PEsc> p_esc)
        {
            this.dt_ext = dt_ext;
            this.sw = sw;
            this.sw_ver = sw_ver;
            this.uo = uo;
            this.ano_let = ano_let;
            this.p_esc = p_esc;
        }

        /// <summary>
        /// Após a exportação dos alunos concluir, atualiza os codigos dos alunos.
        /// </summary>
        public void AtualizarCodigosAlunos(List<JS_Aluno.PAln> alunosAtualizados)
        {
            // Filtramos os vazios e usamos GroupBy para evitar a exceção de chave duplicada
            var lookupCodigos = alunosAtualizados
                .Where(a => !string.IsNullOrEmpty(a.num_al_ext) && !string.IsNullOrEmpty(a.cod_al_me))
                .GroupBy(a => a.num_al_ext)
                .ToDictionary(g => g.Key, g => g.First().cod_al_me);

            // The lookup above skips entries missing either value and keeps, per num_al_ext, the
            // cod_al_me of the first such entry. For example, ("A1","X") followed by ("A1","Y")
            // maps A1 to X. Enrolments are matched by the key set through SetNumAlExt, not by a
            // property, and those with no key or no match keep their current cod_al_me.
            foreach (var esc in p_esc)
            {
                foreach (var aln in esc.p_alns)
                {
                    string numExt = aln.GetNumAlExt();
                    if (!string.IsNullOrEmpty(numExt) && lookupCodigos.TryGetValue(numExt, out string novoCodigo))
                    {
                        // Overwrites any code already present, so a later call with other results
                        // replaces it.
                        aln.cod_al_me = novoCodigo;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only enrolments that have a cod_al_me and whose private key is among the given
        /// num_al_ext values. With an empty argument, every enrolment is removed. An enrolment
        /// never given a key survives only if some given entry also has a null num_al_ext, since
        /// the set stores and finds null like any other value.
        /// </summary>
        internal void RemoverAlunosNaoExportados(List<JS_Aluno.PAln> alunosExportados)
        {
            // Duplicate num_al_ext values collapse into one set entry, and each membership test is
            // a hash lookup.
            var exportados = new HashSet<string>(alunosExportados.Select(a => a.num_al_ext));
            foreach (var esc in p_esc)
            {
                // Each PEsc list is changed in place, and a PEsc left with no entries stays in
                // p_esc.
                esc.p_alns.RemoveAll(x =>
                string.IsNullOrEmpty(x.cod_al_me) ||
                !exportados.Contains(x.GetNumAlExt())
                );
            }
        }

        /// <summary>
        /// Groups enrolment entries under one esc string.
        /// </summary>
        public class PEsc
        {
            public string esc { get; set; }
            public List<PAln> p_alns { get; set; }

            public PEsc(string esc, List<PAln> p_alns)
            {
                this.esc = esc;
                this.p_alns = p_alns;
            }
        }

        /// <summary>
        /// One enrolment. The key and context live in private fields behind Set/Get methods, so
        /// they stay off the public properties; both are null until set.
        /// </summary>
        public class PAln
        {
            private string _num_al_ext;
            private ContextoAlunoGerado _contexto;
            public string cod_al_me { get; set; }
            public string sit_esc { get; set; }
            public string dt_ini_al_esc { get; set; }
            public string dt_fim_al_esc { get; set; }
            public string ccl { get; set; }
            public string ae { get; set; }
            public string mdl { get; set; }
            public string tp_ens { get; set; }
            public string tp_crs { get; set; }
            public string cod_crs { get; set; }
            public string regime { get; set; }
            public string area_rch { get; set; }
            public List<PrfPAlu> prf_p_alu { get; set; }
            public List<TrmPAlu> trm_p_alu { get; set; }

            /// <summary>
            /// The twelve strings come first and the two lists last. The key and context are not
            /// constructor arguments and must be set afterwards.
            /// </summary>
            public PAln(string cod_al_me, string sit_esc, string dt_ini_al_esc, string dt_fim_al_esc, string ccl, string ae, string mdl, string tp_ens, string tp_crs, string cod_crs, string regime, string area_rch, List<PrfPAlu> prf_p_alu, List<TrmPAlu> trm_p_alu)
            {
                this.cod_al_me = cod_al_me;
                this.sit_esc = sit_esc;
                this.dt_ini_al_esc = dt_ini_al_esc;
                this.dt_fim_al_esc = dt_fim_al_esc;
                this.ccl = ccl;
                this.ae = ae;
                this.mdl = mdl;
                this.tp_ens = tp_ens;
                this.tp_crs = tp_crs;
                this.cod_crs = cod_crs;
                this.regime = regime;
                this.prf_p_alu = prf_p_alu;
                this.trm_p_alu = trm_p_alu;
                this.area_rch = area_rch;
            }

            public void SetNumAlExt(string numAlExt)
            {
                _num_al_ext = numAlExt;
            }

            /// <summary>
            /// Null until SetNumAlExt runs; AtualizarCodigosAlunos then skips this entry, and
            /// RemoverAlunosNaoExportados removes it unless a given entry also has a null key.
            /// </summary>
            public string GetNumAlExt()
            {
                return _num_al_ext;
            }

            public void SetContexto(ContextoAlunoGerado contexto)
            {
                _contexto = contexto;
            }

            /// <summary>
            /// Returns the object last passed to SetContexto, or null if none was.
            /// </summary>
            public ContextoAlunoGerado GetContexto()
            {
                return _contexto;
            }
        }

        /// <summary>
        /// One prf_p_alu entry: a type, a value, and start and end strings.
        /// </summary>
        public class PrfPAlu
        {
            public string tp_prf_alu { get; set; }
            public string val_prl_alu { get; set; }
            public string dt_ini_prf { get; set; }
            public string dt_fim_prf { get; set; }
            public PrfPAlu(string tp_prf_alu, string val_prl_alu, string dt_ini_prf, string dt_fim_prf)
            {
                this.tp_prf_alu = tp_prf_alu;
                this.val_prl_alu = val_prl_alu;
                this.dt_ini_prf = dt_ini_prf;
                this.dt_fim_prf = dt_fim_prf;
            }
        }

        /// <summary>
        /// One class entry of an enrolment. Although trm_cod_me is declared second, it is the last
        /// constructor argument, after the two lists.
        /// </summary>
        public class TrmPAlu
        {
            private int _idTurma;
            private int _app;
            public string trm_cod { get; set; }
            public string trm_cod_me { get; set; }
            public string trm_des { get; set; }
            public string dt_ini_trm { get; set; }
            public string dt_fim_trm { get; set; }
            public List<TrmPCrs> trm_p_crs { get; set; }
            public List<DscplsTrm> dscpls_trm { get; set; }
            public TrmPAlu(string trm_cod, string trm_des, string dt_ini_trm, string dt_fim_trm, List<TrmPCrs> trm_p_crs, List<DscplsTrm> dscpls_trm, string trm_cod_me)
            {
                this.trm_cod = trm_cod;
                this.trm_des = trm_des;
                this.dt_ini_trm = dt_ini_trm;
                this.dt_fim_trm = dt_fim_trm;
                this.trm_p_crs = trm_p_crs;
                this.dscpls_trm = dscpls_trm;
                this.trm_cod_me = trm_cod_me;
            }

            /// <summary>
            /// Both values read 0 until this is called, since int fields default to zero.
            /// </summary>
            public void SetTurma(int idTurma, int app)
            {
                _idTurma = idTurma;
                _app = app;
            }

            public int GetIdTurma() { return _idTurma; }
            public int GetApp() { return _app; }
        }

        /// <summary>
        /// Course fields of a class entry, each prefixed trm_.
        /// </summary>
        public class TrmPCrs
        {
            public string trm_ccl { get; set; }
            public string trm_ae { get; set; }
            public string trm_mdl { get; set; }
            public string trm_tp_crs { get; set; }
            public string trm_cod_crs { get; set; }
            public TrmPCrs(string trm_ccl, string trm_ae, string trm_mdl, string trm_tp_crs, string trm_cod_crs)
            {
                this.trm_ccl = trm_ccl;
                this.trm_ae = trm_ae;
                this.trm_mdl = trm_mdl;
                this.trm_tp_crs = trm_tp_crs;
                this.trm_cod_crs = trm_cod_crs;
            }
        }

        /// <summary>
        /// A subject entry whose dscpls_trm_avl list holds its DscplsTrmAvl rows.
        /// </summary>
        public class DscplsTrm
        {
            public string cod_dscpl { get; set; }
            public string dt_avrb { get; set; }
            public string tp_avrb { get; set; }
            public string param_dscpl { get; set; }
            public string formacao { get; set; }
            public List<DscplsTrmAvl> dscpls_trm_avl { get; set; }
            public DscplsTrm(string cod_dscpl, string dt_avrb, string tp_avrb, string param_dscpl, string formacao, List<DscplsTrmAvl> dscpls_trm_avl)
            {
                this.cod_dscpl = cod_dscpl;
                this.dt_avrb = dt_avrb;
                this.tp_avrb = tp_avrb;
                this.param_dscpl = param_dscpl;
                this.formacao = formacao;
                this.dscpls_trm_avl = dscpls_trm_avl;
            }
        }

        /// <summary>
        /// One evaluation row: a date, a type and a value, all strings.
        /// </summary>
        public class DscplsTrmAvl
        {
            public string dt_avl { get; set; }
            public string tp_avl { get; set; }
            public string val_avl { get; set; }
            public DscplsTrmAvl(string dt_avl, string tp_avl, string val_avl)
            {
                this.dt_avl = dt_avl;
                this.tp_avl = tp_avl;
                this.val_avl = val_avl;
            }
        }
    }
}
