/*
 * Records AGSE export attempts and reads them back. Each attempt becomes an AGSE_Exportacao header
 * row plus an AGSE_ExportacaoLog row that points at the header's Id and holds the error text and
 * JSON payload. The read methods open their own connection, query by school year or export id, and
 * map rows through ToModel; GetRelatorio also adds the log's errors. Each public method catches
 * every exception and returns a Result error with a fixed message instead of throwing.
 */
using InovarDal;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.AGSE.Models;
using galnevex.Integrations.Models;
using galnevex.Services.Responses;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    public class AGSEExportacaoService
    {
        #region Primary Keys

        /// <summary>
        /// Key passed to EscolaService to look up the school code that the sample exports are
        /// recorded under.
        /// </summary>
        private const int PkEscolaSede = 1;

        /// <summary>
        /// Saves four sample exports, one success and one failure of each type, and returns how
        /// many were saved. Each Registar call opens its own connection with no shared transaction,
        /// so rows saved before an exception stay in the database even though the call returns an
        /// error.
        /// </summary>
        public static Result<int> CriarDadosDummy(int anoLetivo, string utilizador, string ip)
        {
            try
            {
                string codigoEscola;
                // If the code lookup throws, a fixed fallback code is used so the sample data can
                // still be written.
                try
                {
                    int codigo = new EscolaService().DaCodigoEscolaMISI(PkEscolaSede);
                    codigoEscola = codigo.ToString();
                }
                catch
                {
                    codigoEscola = "142537";
                }

                // The school code is put into the scheduleId, so with code 1234 both sample
                // payloads carry "2526_1234_110_00001" and the sample lesson refers to the sample
                // schedule. The lesson date is today in yyyy-MM-dd form.
                var exportacoes = new[]
                {
                    new { Tipo = AGSEExportacaoTipo.ManchaHoraria, Sucesso = true, Erro = (string)null, Json = "{\"schoolSchedules\":[{\"schoolYear\":\"25-26\",\"schoolId\":\"" + codigoEscola + "\",\"schedules\":[{\"scheduleId\":\"2526_" + codigoEscola + "_110_00001\",\"recruitmentGroup\":\"110\",\"state\":\"1\",\"week\":[]}]}]}" },

                    new { Tipo = AGSEExportacaoTipo.ChaveAula, Sucesso = true, Erro = (string)null,
                          Json = "{\"lessons\":[{\"scheduleId\":\"2526_" + codigoEscola + "_110_00001\",\"date\":\"" + DateTime.Today.ToString("yyyy-MM-dd") + "\",\"subjectId\":\"410\",\"classId\":[\"7A\"]}]}" },

                    new { Tipo = AGSEExportacaoTipo.ManchaHoraria, Sucesso = false, Erro = "Timeout ao comunicar com o serviço EduConnect (dados de teste).", Json = "{\"schoolSchedules\":[]}" },

                    new { Tipo = AGSEExportacaoTipo.ChaveAula, Sucesso = false, Erro = "Escola sem grupo de recrutamento associado ao evento (dados de teste).", Json = "{\"lessons\":[]}" },
                };

                // Any exception jumps to the catch, so a successful return always reports 4.
                int criadas = 0;
                foreach (var dummy in exportacoes)
                {
                    Registar(anoLetivo, codigoEscola, (int)dummy.Tipo, ip, utilizador, dummy.Sucesso, dummy.Erro, dummy.Json);
                    criadas++;
                }

                return Result<int>.FromOk(criadas);
            }
            catch
            {
                return Result<int>.FromError("Não foi possível criar os dados de teste.");
            }
        }

        /// <summary>
        /// Prefers the parsed API error list and writes one error per line, as "Title: Detail" or
        /// just Title when Detail is empty. For example, errors A with no detail and B with detail
        /// x give "A" and "B: x" on two lines. It falls back to envio.Message when there is no
        /// result, no parsed response or no errors. envio must not be null.
        /// </summary>
        internal static string BuildErrorMessage(ValidationResult<AGSEExportApiResult> envio)
        {
            AGSEExportApiResponse response = envio.ResultObject != null ? envio.ResultObject.ParsedResponse : null;
            if (response == null || response.Errors == null || !response.Errors.Any())
            {
                return envio.Message;
            }

            return string.Join(Environment.NewLine, response.Errors.Select(e =>
                string.IsNullOrEmpty(e.Detail) ? e.Title : e.Title + ": " + e.Detail));
        }

        /// <summary>
        /// The log row stores r.Id, so the header is saved first on the same connection. The error
        /// text is kept only for failed exports, and the JSON is kept in every case.
        /// </summary>
        private static AGSE_Exportacao Registar(int anoLetivo, string organizationUnit, int tipo, string ip, string utilizador, bool sucesso, string erro, string json)
        {
            // Built once and passed to both saves.
            string by = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(utilizador, ip, 250);

            // Data is local time. The software name and version are fixed values.
            AGSE_Exportacao r = new AGSE_Exportacao()
            {
                Data = DateTime.Now,
                AnoLetivo = anoLetivo,
                CodAgrupamento = organizationUnit,
                SwName = "InovarAlunos 2.0",
                SwVersion = "dev",
                Tipo = tipo,
                Ip = ip,
                Utilizador = utilizador,
                Sucesso = sucesso,
            };

            using (IDbConnection c = DBFactory.OpenDbConnection())
            {
                c.Save(r, by);

                AGSE_ExportacaoLog log = new AGSE_ExportacaoLog()
                {
                    IdExportacao = r.Id,
                    Erros = sucesso ? null : erro,
                    Json = json,
                };
                c.Save(log, by);
            }

            return r;
        }

        #endregion

        /// <summary>
        /// Returns every export of the year, newest first by Data. Erros is left unset because
        /// ToModel does not fill it. A year with no exports gives an empty list.
        /// </summary>
        public static Result<List<Integrations.AGSE.Models.AGSEExportacao>> GetLista(int anoLetivo)
        {
            try
            {
                List<AGSE_Exportacao> rows;
                using (IDbConnection c = DBFactory.OpenDbConnection())
                {
                    rows = c.Select<AGSE_Exportacao>(x => x.AnoLetivo == anoLetivo);
                }

                return Result<List<Integrations.AGSE.Models.AGSEExportacao>>.FromOk(
                    rows.OrderByDescending(x => x.Data).Select(ToModel).ToList());
            }
            catch
            {
                return Result<List<Integrations.AGSE.Models.AGSEExportacao>>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Reads the header and the first matching log on one connection. A missing header is an
        /// error, while a missing log only leaves Erros null.
        /// </summary>
        public static Result<Integrations.AGSE.Models.AGSEExportacao> GetRelatorio(int id)
        {
            try
            {
                AGSE_Exportacao r;
                AGSE_ExportacaoLog log;
                using (IDbConnection c = DBFactory.OpenDbConnection())
                {
                    r = c.Select<AGSE_Exportacao>(x => x.Id == id).FirstOrDefault();

                    log = c.Select<AGSE_ExportacaoLog>(x => x.IdExportacao == id).FirstOrDefault();
                }

                if (r == null)
                {
                    return Result<Integrations.AGSE.Models.AGSEExportacao>.FromError("Exportação não encontrada.");
                }

                Integrations.AGSE.Models.AGSEExportacao model = ToModel(r);
                model.Erros = log != null ? log.Erros : null;
                return Result<Integrations.AGSE.Models.AGSEExportacao>.FromOk(model);
            }
            catch
            {
                return Result<Integrations.AGSE.Models.AGSEExportacao>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Reads only the log table, so an export with no log row is reported as not found. The
        /// returned Json may be null.
        /// </summary>
        public static Result<string> GetJson(int id)
        {
            try
            {
                AGSE_ExportacaoLog log;
                using (IDbConnection c = DBFactory.OpenDbConnection())
                {
                    log = c.Select<AGSE_ExportacaoLog>(x => x.IdExportacao == id).FirstOrDefault();
                }

                if (log == null)
                {
                    return Result<string>.FromError("Exportação não encontrada.");
                }

                return Result<string>.FromOk(log.Json);
            }
            catch
            {
                return Result<string>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Copies the header columns only. Callers that need Erros fill it in from the log
        /// themselves.
        /// </summary>
        private static Integrations.AGSE.Models.AGSEExportacao ToModel(AGSE_Exportacao r)
        {
            return new Integrations.AGSE.Models.AGSEExportacao()
            {
                Id = r.Id,
                Data = r.Data,
                Tipo = r.Tipo,
                AnoLetivo = r.AnoLetivo,
                CodAgrupamento = r.CodAgrupamento,
                SwName = r.SwName,
                SwVersion = r.SwVersion,
                Utilizador = r.Utilizador,
                Ip = r.Ip,
                Sucesso = r.Sucesso,
            };
        }
    }
}
