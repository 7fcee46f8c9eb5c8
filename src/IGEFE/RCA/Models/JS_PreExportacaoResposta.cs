/*
 * Holds the two reply shapes of a pre-export call. InClass carries header strings and a list of
 * per-student Aluno results, while ErrorClass carries the same header with a list of coded
 * messages. Every member is a public settable property, and none of the classes has constructor
 * logic.
 */
namespace galnevex.Integrations.IGEFE.RCA.Models
{
    public class JS_PreExportacaoResposta
    {
        public class InClass
        {
            public string ws_id { get; set; }
            public string ws_name { get; set; }
            public string ws_version { get; set; }
            public string ws_date_stamp { get; set; }
            public System.Collections.Generic.List<JS_PreExportacaoResposta.Aluno> alunos { get; set; }
        }

        /// <summary>
        /// Each result pairs a seq number and num_al_ext with an integer res, a cod_al_me string
        /// and fifteen message slots, msg1 to msg15. num_al_ext and cod_al_me share names with
        /// JS_Aluno.PAln properties.
        /// </summary>
        public class Aluno
        {
            public int seq { get; set; }
            public string num_al_ext { get; set; }
            public string nome { get; set; }
            public int res { get; set; }
            public string cod_al_me { get; set; }
            public string msg1 { get; set; }
            public string msg2 { get; set; }
            public string msg3 { get; set; }
            public string msg4 { get; set; }
            public string msg5 { get; set; }

            public string msg6 { get; set; }
            public string msg7 { get; set; }
            public string msg8 { get; set; }
            public string msg9 { get; set; }

            public string msg10 { get; set; }
            public string msg11 { get; set; }
            public string msg12 { get; set; }
            public string msg13 { get; set; }
            public string msg14 { get; set; }
            public string msg15 { get; set; }
        }

        /// <summary>
        /// Same four header strings as InClass, but with messages in place of alunos.
        /// </summary>
        public class ErrorClass
        {
            public string ws_id { get; set; }
            public string ws_name { get; set; }
            public string ws_version { get; set; }
            public string ws_date_stamp { get; set; }
            public System.Collections.Generic.List<ErrorType> messages { get; set; }

            public class ErrorType
            {
                public string cod_msg { get; set; }
                public string msg { get; set; }
            }
        }
    }
}
