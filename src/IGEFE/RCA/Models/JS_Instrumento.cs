/*
 * Describes the JS_Instrumento JSON: a header, then schools, classes, subject entries with a
 * teacher number, and then instruments. No property has a JsonProperty attribute, so the lowercase
 * names are used as the JSON keys exactly as written. Each type offers only a constructor that
 * sets every property from its arguments, and the setters stay public.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    /// <summary>
    /// Class that describes the JSON file "JS_Instrumento"
    /// </summary>
    public class JS_Instrumento
    {
        public string dt_ext { get; set; }
        public string sw { get; set; }
        public string sw_ver { get; set; }
        public string uo { get; set; }
        public string ano_let { get; set; }
        public List<pesc> p_esc { get; set; }

        /// <summary>
        /// There is no parameterless constructor. When deserializing, Newtonsoft.Json uses this
        /// constructor and matches its argument names to the JSON keys.
        /// </summary>
        public JS_Instrumento(string dt_ext, string sw, string sw_ver, string uo, string ano_let, List<pesc> p_esc)
        {
            this.dt_ext = dt_ext;
            this.sw = sw;
            this.sw_ver = sw_ver;
            this.uo = uo;
            this.ano_let = ano_let;
            this.p_esc = p_esc;
        }


        public class pesc
        {
            public string esc { get; set; }
            /// <summary>
            /// This may be null, since the constructor stores whatever list it receives.
            /// </summary>
            public List<ptrm> p_trm { get; set; }

            public pesc(string esc, List<ptrm> p_trm)
            {
                this.esc = esc;
                this.p_trm = p_trm;
            }


        }

        public class ptrm
        {
            public string trm_cod { get; set; }
            public string trm_cod_me { get; set; }
            public List<pdscpl> p_dscpl { get; set; }

            public ptrm(string trm_cod, string trm_cod_me, List<pdscpl> p_dscpl)
            {
                this.trm_cod = trm_cod;
                this.trm_cod_me = trm_cod_me;
                this.p_dscpl = p_dscpl;
            }
        }

        public class pdscpl
        {
            public string cod_dscpl { get; set; }
            /// <summary>
            /// An int here, while the schedule and lesson models hold nif_doc as long.
            /// </summary>
            public int nif_doc { get; set; }
            public List<pinstr> p_instr { get; set; }

            public pdscpl(string cod_dscpl, int nif_doc, List<pinstr> p_instr)
            {
                this.cod_dscpl = cod_dscpl;
                this.nif_doc = nif_doc;
                this.p_instr = p_instr;
            }
        }

        /// <summary>
        /// One instrument. All three fields are required constructor arguments.
        /// </summary>
        public class pinstr
        {
            /// <summary>
            /// A - Avaliacao sumativa interna, AT - Aferição Transversal, AS - Aferição Estrutural
            /// </summary>
            public string tp_instr { get; set; }
            public string des_instr { get; set; }
            /// <summary>
            /// A plain string: this class enforces no date format.
            /// </summary>
            public string dt_instr { get; set; }

            public pinstr(string tp_instr, string des_instr, string dt_instr)
            {
                this.tp_instr = tp_instr;
                this.des_instr = des_instr;
                this.dt_instr = dt_instr;
            }
        }
    }
}
