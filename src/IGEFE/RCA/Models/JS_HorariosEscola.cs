/*
 * Describes the JS_HorariosEscola JSON for Newtonsoft.Json, filled by HorariosEscolaMapper: a
 * header, then schools, schedules, week days, events and class codes. Only nif_doc, nome_doc,
 * local and cod_dscpl are omitted when null. Every other property is written even when null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    /// <summary>
    /// Modelo raiz do JS_HorariosEscola para exportação ao IGEFE.
    /// </summary>
    public class JS_HorariosEscola
    {
        [JsonProperty("dt_ext")]
        public string DtExt { get; set; }

        [JsonProperty("sw")]
        public string Sw { get; set; }

        [JsonProperty("sw_ver")]
        public string SwVer { get; set; }

        [JsonProperty("uo")]
        public string Uo { get; set; }

        [JsonProperty("ano_let")]
        public string AnoLet { get; set; }

        /// <summary>
        /// Serialized as p_esc, although the C# name is Escolas.
        /// </summary>
        [JsonProperty("p_esc")]
        public List<PEsc> Escolas { get; set; }

        // ── Escola ────────────────────────────────────────────────
        public class PEsc
        {
            [JsonProperty("esc")]
            public string Esc { get; set; }

            [JsonProperty("p_hor")]
            public List<PHor> PHor { get; set; }
        }

        // ── Horário ───────────────────────────────────────────────
        public class PHor
        {
            [JsonProperty("id_horario")]
            public string IdHorario { get; set; }

            [JsonProperty("grp_rec")]
            public string GrpRec { get; set; }

            [JsonProperty("est_hor")]
            public string EstHor { get; set; }

            /// <summary>
            /// The mapper sets "S" when the schedule has a teacher and "N" otherwise.
            /// </summary>
            [JsonProperty("doc_atrib")]
            public string DocAtrib { get; set; }

            /// <summary>
            /// Nullable: a schedule with no teacher leaves it null, and the key is dropped rather
            /// than sent as 0.
            /// </summary>
            [JsonProperty("nif_doc", NullValueHandling = NullValueHandling.Ignore)]
            public long? NifDoc { get; set; }

            [JsonProperty("nome_doc", NullValueHandling = NullValueHandling.Ignore)]
            public string NomeDoc { get; set; }

            /// <summary>
            /// The mapper gives this the same value as doc_atrib.
            /// </summary>
            [JsonProperty("ativo_doc")]
            public string AtivoDoc { get; set; }

            /// <summary>
            /// These three dates are strings produced by IgefeDateHelper.ToDdMmYyyy from the
            /// teacher's dates.
            /// </summary>
            [JsonProperty("dt_atrib")]
            public string DtAtrib { get; set; }

            [JsonProperty("dt_ini_hor")]
            public string DtIniHor { get; set; }

            [JsonProperty("dt_fim_hor")]
            public string DtFimHor { get; set; }

            /// <summary>
            /// An empty string, not null, when there is no teacher. motivo_sub is also "" when
            /// there is no teacher or no replacement reason.
            /// </summary>
            [JsonProperty("tp_doc_hor")]
            public string TpDocHor { get; set; }

            [JsonProperty("motivo_sub")]
            public string MotivoSub { get; set; }

            [JsonProperty("p_dia")]
            public List<PDia> PDia { get; set; }
        }

        // ── Dia ───────────────────────────────────────────────────
        public class PDia
        {
            [JsonProperty("cod_dia")]
            public string CodDia { get; set; }

            [JsonProperty("p_evento")]
            public List<PEvento> PEvento { get; set; }
        }

        // ── Evento ────────────────────────────────────────────────
        public class PEvento
        {
            [JsonProperty("tp_evento")]
            public string TpEvento { get; set; }

            [JsonProperty("hor_ini")]
            public string HorIni { get; set; }

            [JsonProperty("hor_fim")]
            public string HorFim { get; set; }

            /// <summary>
            /// Left out of the JSON when the event has no location.
            /// </summary>
            [JsonProperty("local", NullValueHandling = NullValueHandling.Ignore)]
            public string Local { get; set; }

            [JsonProperty("reg_evento")]
            public string RegEvento { get; set; }

            /// <summary>
            /// hor_ext_ini, hor_ext_prm, dt_apr and nome_apr are "" when the event has no overtime
            /// regimen. Otherwise they hold "S"/"N" flags and the approval data.
            /// </summary>
            [JsonProperty("hor_ext_ini")]
            public string HorExtIni { get; set; }

            [JsonProperty("hor_ext_prm")]
            public string HorExtPrm { get; set; }

            [JsonProperty("dt_apr")]
            public string DtApr { get; set; }

            /// <summary>
            /// This property has no Ignore setting, so a missing approver is written as null.
            /// </summary>
            [JsonProperty("nif_apr")]
            public long? NifApr { get; set; }

            [JsonProperty("nome_apr")]
            public string NomeApr { get; set; }

            [JsonProperty("cod_dscpl", NullValueHandling = NullValueHandling.Ignore)]
            public string CodDscpl { get; set; }

            [JsonProperty("dt_ini_atrb_ev")]
            public string DtIniAtrbEv { get; set; }

            [JsonProperty("dt_fim_atrb_ev")]
            public string DtFimAtrbEv { get; set; }

            /// <summary>
            /// Built from the event's ClassId list, with one entry per code. It is empty, not null,
            /// when that list is absent.
            /// </summary>
            [JsonProperty("p_trm")]
            public List<PTrm> PTrm { get; set; }
        }

        // ── Turma ─────────────────────────────────────────────────
        public class PTrm
        {
            /// <summary>
            /// This is the only field of a class entry here, unlike JS_AulasEscola.PTrm.
            /// </summary>
            [JsonProperty("trm_cod_me")]
            public string TrmCodMe { get; set; }
        }
    }
}
