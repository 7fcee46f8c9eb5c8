/*
 * Describes the JS_AulasEscola JSON for Newtonsoft.Json: a header with extraction data and the
 * month, then schools, each holding lessons that carry their classes, teachers, summaries and
 * students. JsonProperty attributes fix the snake_case names. Properties marked
 * NullValueHandling.Ignore are left out when null. The other reference properties are written as
 * null, and value-type properties are always written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class JS_AulasEscola
    {
        [JsonProperty("dt_ext")] public string DtExt { get; set; }
        [JsonProperty("sw")] public string Sw { get; set; }
        [JsonProperty("sw_ver")] public string SwVer { get; set; }
        [JsonProperty("uo")] public string Uo { get; set; }
        [JsonProperty("ano_let")] public string AnoLet { get; set; }
        /// <summary>
        /// An int, so it is always emitted, as 0 when never set.
        /// </summary>
        [JsonProperty("mes")] public int Mes { get; set; }

        [JsonProperty("p_esc")]
        public List<PEsc> Escolas { get; set; }

        /// <summary>
        /// Groups lessons under the school code esc.
        /// </summary>
        public class PEsc
        {
            [JsonProperty("esc")] public string Esc { get; set; }
            [JsonProperty("p_aula")] public List<PAula> PAula { get; set; }
        }

        /// <summary>
        /// One lesson. id_horario, param_dscpl and formacao disappear from the output when null,
        /// while the four lists are written as null if they are not filled.
        /// </summary>
        public class PAula
        {
            [JsonProperty("id_aula")] public string IdAula { get; set; }
            [JsonProperty("id_horario", NullValueHandling = NullValueHandling.Ignore)]
            public string IdHorario { get; set; }

            [JsonProperty("est_aula")] public string EstAula { get; set; }
            [JsonProperty("cod_dscpl")] public string CodDscpl { get; set; }

            [JsonProperty("param_dscpl", NullValueHandling = NullValueHandling.Ignore)]
            public string ParamDscpl { get; set; }

            [JsonProperty("formacao", NullValueHandling = NullValueHandling.Ignore)]
            public string Formacao { get; set; }

            [JsonProperty("dt_aula")] public string DtAula { get; set; }
            /// <summary>
            /// A whole number that is written as 0 when unset.
            /// </summary>
            [JsonProperty("dur_aula")] public int DurAula { get; set; }
            [JsonProperty("doc_atrib")] public string DocAtrib { get; set; }
            [JsonProperty("reg_aula")] public string RegAula { get; set; }

            [JsonProperty("p_trm")] public List<PTrm> PTrm { get; set; }
            [JsonProperty("p_doc")] public List<PDoc> PDoc { get; set; }
            [JsonProperty("p_sum")] public List<PSum> PSum { get; set; }
            [JsonProperty("p_alns")] public List<PAln> PAlns { get; set; }
        }

        /// <summary>
        /// Unlike the class entry of JS_HorariosEscola, this one carries both trm_cod and
        /// trm_cod_me.
        /// </summary>
        public class PTrm
        {
            [JsonProperty("trm_cod")] public string TrmCod { get; set; }
            [JsonProperty("trm_cod_me")] public string TrmCodMe { get; set; }
        }

        public class PDoc
        {
            /// <summary>
            /// Non-nullable, so a teacher entry always has nif_doc, written as 0 when unset.
            /// nif_apr_doc below is long? and is dropped when null.
            /// </summary>
            [JsonProperty("nif_doc")] public long NifDoc { get; set; }
            [JsonProperty("nome_doc")] public string NomeDoc { get; set; }
            [JsonProperty("min_doc")] public int MinDoc { get; set; }
            [JsonProperty("tp_doc_aula")] public string TpDocAula { get; set; }
            [JsonProperty("est_doc_aula")] public string EstDocAula { get; set; }

            [JsonProperty("dt_atrib_doc", NullValueHandling = NullValueHandling.Ignore)]
            public string DtAtribDoc { get; set; }

            [JsonProperty("dt_ini_doc", NullValueHandling = NullValueHandling.Ignore)]
            public string DtIniDoc { get; set; }

            [JsonProperty("dt_fim_doc", NullValueHandling = NullValueHandling.Ignore)]
            public string DtFimDoc { get; set; }

            [JsonProperty("motivo_sub_doc", NullValueHandling = NullValueHandling.Ignore)]
            public string MotivoSubDoc { get; set; }

            [JsonProperty("nif_apr_doc", NullValueHandling = NullValueHandling.Ignore)]
            public long? NifAprDoc { get; set; }
        }

        /// <summary>
        /// Both summary texts are written even when null.
        /// </summary>
        public class PSum
        {
            [JsonProperty("desc_sum")] public string DescSum { get; set; }
            [JsonProperty("obs_sum")] public string ObsSum { get; set; }
        }

        /// <summary>
        /// Per-student entry. tp_falta and just_falta are omitted when null, while alu_pres is
        /// always written.
        /// </summary>
        public class PAln
        {
            [JsonProperty("cod_al_me")] public string CodAlMe { get; set; }
            [JsonProperty("alu_pres")] public string AluPres { get; set; }

            [JsonProperty("tp_falta", NullValueHandling = NullValueHandling.Ignore)]
            public string TpFalta { get; set; }

            [JsonProperty("just_falta", NullValueHandling = NullValueHandling.Ignore)]
            public string JustFalta { get; set; }
        }
    }
}
