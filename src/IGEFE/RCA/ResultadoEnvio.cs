/*
 * Accumulates the outcome of a send run: report lines, files, accepted schedules and sends that
 * got no reply.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.RCA
{
    internal class ResultadoEnvio
    {
        internal bool SemResposta;
        internal readonly List<string> Linhas = new List<string>();
        /// <summary>
        /// Starts true, so it only turns false when a step sets it.
        /// </summary>
        internal bool Sucesso = true;
        internal readonly List<Tuple<string,string>> Ficheiros = new List<Tuple<string,string>>();
        internal readonly List<string> HorariosAceites = new List<string>();
        internal readonly List<string> EnviosSemResposta = new List<string>();
    }
}
