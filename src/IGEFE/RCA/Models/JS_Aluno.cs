/*
 * Defines the nested shape of a student export: five header strings and a list of PAln. Each PAln
 * nests p_dis documents, PEe records with their own document, address, contact and PCnsEe lists,
 * plus its own addresses and contacts. Every class is filled only through a constructor that
 * assigns its arguments to same-named properties, with no checks or formatting. A null passed in
 * therefore stays null, and a list passed in is the caller's own object. Alongside the public
 * data, the root keeps a list of AlunoExcluido in a private field reached through two methods
 * rather than a property.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class JS_Aluno
    {
        public string dt_ext { get; set; }
        public string sw { get; set; }
        public string sw_ver { get; set; }
        public string uo { get; set; }
        public string ano_let { get; set; }
        /// <summary>
        /// Assigned from the constructor argument as is, so later changes to the caller's list show
        /// here too.
        /// </summary>
        public List<PAln> p_alns { get; set; }

        // Propriedade para transportar os alunos excluídos da exportação
        private List<AlunoExcluido> _excluidos;

        public JS_Aluno(string dt_ext, string sw, string sw_ver, string uo, string ano_let, List<PAln> p_alns)
        {
            this.dt_ext = dt_ext;
            this.sw = sw;
            this.sw_ver = sw_ver;
            this.uo = uo;
            this.ano_let = ano_let;
            this.p_alns = p_alns;
        }

        /// <summary>
        /// Stores the given list reference; null is accepted, and later reads then see an empty
        /// list.
        /// </summary>
        public void SetExcluidos(List<AlunoExcluido> excluidos)
        {
            _excluidos = excluidos;
        }

        /// <summary>
        /// Never returns null. When nothing or null was set, each call hands back a new empty list,
        /// so adding to that result changes nothing stored here.
        /// </summary>
        public List<AlunoExcluido> GetExcluidos()
        {
            return _excluidos ?? new List<AlunoExcluido>();
        }

        /// <summary>
        /// One p_dis entry of a PAln. All eight values are strings, including dt_val_di and
        /// pais_emi_di, and none is checked here.
        /// </summary>
        public class PDi
        {
            public string tp_di { get; set; }
            public string n_di { get; set; }
            public string n_di_cd { get; set; }
            public string nif { get; set; }
            public string niss { get; set; }
            public string sns { get; set; }
            public string dt_val_di { get; set; }
            public string pais_emi_di { get; set; }

            /// <summary>
            /// Arguments map in declaration order. Swapping two string arguments still compiles, so
            /// callers must keep the parameter order exactly.
            /// </summary>
            public PDi(string tp_di, string n_di, string n_di_cd, string nif, string niss, string sns, string dt_val_di, string pais_emi_di)
            {
                this.tp_di = tp_di;
                this.n_di = n_di;
                this.n_di_cd = n_di_cd;
                this.nif = nif;
                this.niss = niss;
                this.sns = sns;
                this.dt_val_di = dt_val_di;
                this.pais_emi_di = pais_emi_di;
            }
        }

        /// <summary>
        /// One p_mor entry of a PAln; cp4 and cp3 are two separate strings, and nothing here joins
        /// or validates them.
        /// </summary>
        public class PMor
        {
            public string tp_mor { get; set; }
            public string pais_mor { get; set; }
            public string morada { get; set; }
            public string cp4 { get; set; }
            public string cp3 { get; set; }
            public string local_mor { get; set; }

            public PMor(string tp_mor, string pais_mor, string morada, string cp4, string cp3, string local_mor)
            {
                this.tp_mor = tp_mor;
                this.pais_mor = pais_mor;
                this.morada = morada;
                this.cp4 = cp4;
                this.cp3 = cp3;
                this.local_mor = local_mor;
            }
        }

        /// <summary>
        /// One p_con entry: a type string and its value string.
        /// </summary>
        public class PCon
        {
            public string tp_con { get; set; }
            public string val_con { get; set; }

            public PCon(string tp_con, string val_con)
            {
                this.tp_con = tp_con;
                this.val_con = val_con;
            }
        }

        /// <summary>
        /// One p_ee entry of a PAln, with its own document, address, contact and PCnsEe lists. Its
        /// properties and nested classes mirror the student level with an _ee suffix, so the names
        /// at the two levels never collide.
        /// </summary>
        public class PEe
        {
            public string nome_ee { get; set; }
            public string dt_nasc_ee { get; set; }
            public string sexo_ee { get; set; }
            public string pais_nasc_ee { get; set; }
            public string nac_ee { get; set; }
            public string dt_ini_ee { get; set; }
            public string dt_fim_ee { get; set; }
            public string tp_rel_ee { get; set; }
            public string enq_rel_ee { get; set; }
            public List<PDisEe> p_dis_ee { get; set; }
            public List<PMorEe> p_mor_ee { get; set; }
            public List<PConEe> p_con_ee { get; set; }
            public List<PCnsEe> p_cns_ee { get; set; }
            /// <summary>
            /// The nine strings come first and the four lists last, in the order p_dis_ee,
            /// p_mor_ee, p_con_ee, p_cns_ee; any of them may be null.
            /// </summary>
            public PEe(string nome_ee, string dt_nasc_ee, string sexo_ee, string pais_nasc_ee, string nac_ee, string dt_ini_ee, string dt_fim_ee, string tp_rel_ee, string enq_rel_ee, List<PDisEe> p_dis_ee, List<PMorEe> p_mor_ee, List<PConEe> p_con_ee, List<PCnsEe> p_cns_ee)
            {
                this.nome_ee = nome_ee;
                this.dt_nasc_ee = dt_nasc_ee;
                this.sexo_ee = sexo_ee;
                this.pais_nasc_ee = pais_nasc_ee;
                this.nac_ee = nac_ee;
                this.dt_ini_ee = dt_ini_ee;
                this.dt_fim_ee = dt_fim_ee;
                this.tp_rel_ee = tp_rel_ee;
                this.enq_rel_ee = enq_rel_ee;
                this.p_dis_ee = p_dis_ee;
                this.p_mor_ee = p_mor_ee;
                this.p_con_ee = p_con_ee;
                this.p_cns_ee = p_cns_ee;
            }
        }

        /// <summary>
        /// Contact entry of a PEe, parallel to PCon.
        /// </summary>
        public class PConEe
        {
            public string tp_con_ee { get; set; }
            public string val_con_ee { get; set; }

            public PConEe(string tp_con_ee, string val_con_ee)
            {
                this.tp_con_ee = tp_con_ee;
                this.val_con_ee = val_con_ee;
            }
        }

        /// <summary>
        /// One p_cns_ee entry. dt_ini_cns and dt_fim_cns are free strings, and no ordering between
        /// them is enforced here.
        /// </summary>
        public class PCnsEe
        {
            public string plf_cns { get; set; }
            public string tp_cns { get; set; }
            public string dt_ini_cns { get; set; }
            public string dt_fim_cns { get; set; }

            public PCnsEe(string plf_cns, string tp_cns, string dt_ini_cns, string dt_fim_cns)
            {
                this.plf_cns = plf_cns;
                this.tp_cns = tp_cns;
                this.dt_ini_cns = dt_ini_cns;
                this.dt_fim_cns = dt_fim_cns;
            }
        }

        /// <summary>
        /// Address entry of a PEe, parallel to PMor with the same six fields.
        /// </summary>
        public class PMorEe
        {
            public string tp_mor_ee { get; set; }
            public string pais_mor_ee { get; set; }
            public string morada_ee { get; set; }
            public string cp4_ee { get; set; }
            public string cp3_ee { get; set; }
            public string local_mor_ee { get; set; }

            public PMorEe(string tp_mor_ee, string pais_mor_ee, string morada_ee, string cp4_ee, string cp3_ee, string local_mor_ee)
            {
                this.tp_mor_ee = tp_mor_ee;
                this.pais_mor_ee = pais_mor_ee;
                this.morada_ee = morada_ee;
                this.cp4_ee = cp4_ee;
                this.cp3_ee = cp3_ee;
                this.local_mor_ee = local_mor_ee;
            }
        }

        /// <summary>
        /// Document entry of a PEe, parallel to PDi with the same eight fields in the same order.
        /// </summary>
        public class PDisEe
        {
            public string tp_di_ee { get; set; }
            public string n_di_ee { get; set; }
            public string n_di_ee_cd { get; set; }
            public string nif_ee { get; set; }
            public string niss_ee { get; set; }
            public string sns_ee { get; set; }
            public string dt_val_di_ee { get; set; }
            public string pais_emi_di_ee { get; set; }

            public PDisEe(string tp_di_ee, string n_di_ee, string n_di_ee_cd, string nif_ee, string niss_ee, string sns_ee, string dt_val_di_ee, string pais_emi_di_ee)
            {
                this.tp_di_ee = tp_di_ee;
                this.n_di_ee = n_di_ee;
                this.n_di_ee_cd = n_di_ee_cd;
                this.nif_ee = nif_ee;
                this.niss_ee = niss_ee;
                this.sns_ee = sns_ee;
                this.dt_val_di_ee = dt_val_di_ee;
                this.pais_emi_di_ee = pais_emi_di_ee;
            }
        }

        /// <summary>
        /// One student entry. num_al_ext is the key JS_Matricula.AtualizarCodigosAlunos and
        /// RemoverAlunosNaoExportados match on, and AtualizarCodigosAlunos copies cod_al_me from
        /// here onto enrolments.
        /// </summary>
        public class PAln
        {
            public string cod_al_me { get; set; }
            public string num_al_ext { get; set; }
            public string nome { get; set; }
            public string dt_nasc { get; set; }
            public string sexo { get; set; }
            public string pais_nasc { get; set; }
            public string nac { get; set; }
            public string anonimizacao { get; set; }
            public List<PDi> p_dis { get; set; }
            public List<PEe> p_ee { get; set; }
            public List<PMor> p_mor { get; set; }
            public List<PCon> p_con { get; set; }
            /// <summary>
            /// Parameter order differs from the assignment order below: num_al_ext is the second
            /// argument, and the eighth, anonimiz, lands in anonimizacao. Callers must follow the
            /// parameter list.
            /// </summary>
            public PAln(string cod_al_me, string num_al_ext, string nome, string dt_nasc, string sexo, string pais_nasc, string nac, string anonimiz, List<PDi> p_dis, List<PEe> p_ee, List<PMor> p_mor, List<PCon> p_con)
            {
                this.cod_al_me = cod_al_me;
                this.nome = nome;
                this.dt_nasc = dt_nasc;
                this.sexo = sexo;
                this.pais_nasc = pais_nasc;
                this.nac = nac;
                this.num_al_ext = num_al_ext;
                this.p_dis = p_dis;
                this.p_ee = p_ee;
                this.p_mor = p_mor;
                this.p_con = p_con;
                this.anonimizacao = anonimiz;
            }
        }
    }
}
