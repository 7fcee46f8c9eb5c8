using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;

namespace galnevex.Integrations.AGSE
{
    // The schedule store's send register: which rows went in which export, and each week's answer.
    public partial class HorarioBaseManagerService
    {
        /// <summary>The weeks sent of the year (H_ManchaHoraria_Envio), of the given schedules or of all.</summary>
        public static List<ManchaHorariaEnvio> GetEnvios(int anoLetivo, IEnumerable<string> idsHorario)
        {
            List<ManchaHorariaEnvio> envios;
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
                envios = conn.SelectParam<ManchaHorariaEnvio>(x => x.AnoLetivo == anoLetivo);
            // A null list returns every send of the year. An empty list returns none.
            if (idsHorario == null)
                return envios;
            var ids = new HashSet<string>(idsHorario);
            return envios.Where(x => ids.Contains(x.IdHorario)).ToList();
        }

        /// <summary>
        /// Marks the sent pending rows (Id → IdHorario) as exported in <paramref name="idExportacao"/> and records each
        /// week's send. A schedule whose pending rows changed while it was being sent (a sent row is gone, or a pending row
        /// was not sent) is not marked: it stays pending and is returned.
        /// </summary>
        internal static List<string> RegistarEnvios(Dictionary<int, string> aMarcar, List<ManchaHorariaEnvio> registo, int idExportacao, string userIp)
        {
            // Pending rows are read again under the lock and inside the transaction, so the
            // comparison sees what the commit will see.
            lock (LockIdHorario)
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            using (var trans = conn.OpenTransaction())
            {
                try
                {
                    var idsHorario = aMarcar.Values.Distinct().ToList();
                    var pendentes = new List<ManchaHoraria>();
                    foreach (var idHorario in idsHorario)
                        pendentes.AddRange(conn.SelectParam<ManchaHoraria>(x => x.IdHorario == idHorario && x.IdExportacao == null));
                    var pendentesPorHorario = pendentes.ToLookup(x => x.IdHorario);

                    // A schedule counts as changed unless the rows sent for it and its rows still
                    // pending are the same set. Sent {10, 11} against pending {10, 11, 12} returns
                    // that schedule and marks none of its rows. So does a sent row that is no
                    // longer pending.
                    var alterados = idsHorario.Where(idHorario =>
                    {
                        var enviados = new HashSet<int>(aMarcar.Where(kv => kv.Value == idHorario).Select(kv => kv.Key));
                        var atuais = new HashSet<int>(pendentesPorHorario[idHorario].Select(x => x.Id));
                        return !enviados.SetEquals(atuais);
                    }).ToList();

                    var aExportar = aMarcar.Where(kv => !alterados.Contains(kv.Value)).Select(kv => kv.Key).ToList();
                    foreach (var id in aExportar)
                        conn.UpdateOnly(new ManchaHoraria { IdExportacao = idExportacao }, w => w.IdExportacao, w => w.Id == id);

                    // All records of this send share one timestamp.
                    var agora = DateTime.Now;
                    foreach (var envio in registo)
                    {
                        envio.IdExportacao = idExportacao;
                        envio.CreatedOn = agora;
                        envio.CreatedBy = userIp;
                    }
                    // Every week record in registo is inserted, including those of schedules
                    // returned as changed.
                    if (registo.Any())
                        conn.InserirEmBloco(registo);

                    trans.Commit();
                    return alterados;
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }
        }
    }
}
