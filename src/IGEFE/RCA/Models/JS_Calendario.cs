using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace galnevex.Integrations.IGEFE.RCA.Models
{
    /// <summary>
    /// No JsonProperty attributes are used here. The lowercase member names are the JSON keys, so
    /// renaming a property renames the key in the exported file.
    /// </summary>
    public class JS_Calendario
    {
        public string dt_ext { get; set; }
        public string sw { get; set; }
        public string sw_ver { get; set; }
        public string uo { get; set; }
        public string ano_let { get; set; }

        public List<pesc> p_esc { get; set; }

        /// <summary>
        /// There is no parameterless constructor. Every header value and the school list are
        /// supplied here and stored as given, including nulls.
        /// </summary>
        public JS_Calendario(string dt_ext, string sw, string sw_ver, string uo, string ano_let, List<pesc> p_esc)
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
            public string tp_org_esc { get; set; }
            public List<pcal> p_cal { get; set; }

            public pesc(string esc, string tp_org_esc, List<pcal> p_cal)
            {
                this.esc = esc;
                this.tp_org_esc = tp_org_esc;
                this.p_cal = p_cal;
            }
        }

        public class pcal
        {
        /// <summary>
        /// A - Ano letivo, N - Normal, P - Exames, F - Férias, C - Componente, O - Outros, S - Serviço, E - Intervalo, T - Intervalo as aulas, D - Tolerância.
        /// </summary>
            public string tp_cal { get; set; }
        /// <summary>
        /// 1 - 1º Período, 2 - 2º Período, 3 - 3º Período, A – Anual, T – ATL/OCC/PQ, G – Geral.
        /// </summary> 
            public string ae { get; set; }
        /// <summary>
        /// NA2003 - Normal Anual (1 sem / 2 sem / Anual), NS2003 - Normal Semestral, NT2003  - Normal Trimestral, NM2003  - Normal Mensal, NB2003 -  Normal Bimensal, ED07 - Evento${Designação}, DD07 - Dia corrente${Designação}, EC03 - Avaliação final Com prova global, EC07 - Avaliação final Sem prova global, EC09 - Avaliação final (+23 Anos), EC11011 - Avaliação sumativa interna, EC19 - Avaliação final (Exame extraordinário), EC20 - Avaliação final (Exame extraordinário) 2020, EC21 - Avaliação final 2021, EC22 - Avaliação final 2022,OT2003_1Período - Oficinas/ PQ 1.º Período, OT2003_2Período - Oficinas/ PQ 2.º Período, OT2003_3Período - Oficinas/ PQ 3.º Período, OT2003_Anual - Oficinas/ PQ Ano Termo
        /// </summary>
            public string mdl { get; set; }
            /// <summary>
            /// Dates are kept as strings. The model does not parse them or check their format.
            /// </summary>
            public string dt_ini_cal { get; set; }
            public string dt_fim_cal { get; set; }

            public pcal(string tp_cal, string ae, string mdl, string dt_ini_cal, string dt_fim_cal)
            {
                this.tp_cal = tp_cal;
                this.ae = ae;
                this.mdl = mdl;
                this.dt_ini_cal = dt_ini_cal;
                this.dt_fim_cal = dt_fim_cal;
            }
        }

        /// <summary>
        /// pcaltemp mirrors pcal with DateTime dates, but pesc.p_cal holds only pcal. Dates must
        /// therefore be turned into strings before a period reaches the output.
        /// </summary>
        public class pcaltemp
        {
            public string tp_cal { get; set; }
            public string ae { get; set; }
            public string mdl { get; set; }
            public DateTime dt_ini_cal { get; set; }
            public DateTime dt_fim_cal { get; set; }

            public pcaltemp(string tp_cal, string ae, string mdl, DateTime dt_ini_cal, DateTime dt_fim_cal)
            {
                this.tp_cal = tp_cal;
                this.ae = ae;
                this.mdl = mdl;
                this.dt_ini_cal = dt_ini_cal;
                this.dt_fim_cal = dt_fim_cal;
            }
        }
    }
}
