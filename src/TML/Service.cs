/*
 * Keeps the data for the TML card integration: which schools take part, per-student
 * authorizations, the log of card requests and Excel exports of that log. Authorizations and
 * request logs are read from and written to the TMLAutorizacao and TMLRequisicao tables, and each
 * method opens its own connection from IdentDataConnection.DBFactory. GetAlunosEAutorizacoes joins
 * the class rosters with both tables in memory, reading each table once per school year before it
 * walks the students. SaveAutorizacoes and DeleteAutorizacoes toggle the same row by clearing or
 * setting DeletedOn, so these methods never physically remove an authorization. GetLogs resolves
 * student names for a date range, and GetLogsExcel turns that result into a spreadsheet stream.
 */
using InovarDal;
using InovarDal.DALIDENT;
using InovarDal.DataAcessFactorys;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using InovarServices.EnsinoBasico;
using galnevex.ExcelManager;
using galnevex.Integrations.TML.Models;
using ServiceStack.OrmLite;

namespace galnevex.Integrations.TML
{
    public class Service
    {

        /// <summary>
        /// Holds the list of participating schools. The outer Service.UsaTML forwards to this
        /// class, so callers do not need to reach into it.
        /// </summary>
        public class TMLEscolas
        {
            /// <summary>
            /// Devolver o dicionario com os nifs das escolas do grupo por indentificador
            /// </summary>
            /// <returns></returns>
            private static Dictionary<string, int> GetListaEscolas()
            {
#pragma warning disable CS0618 // Type or member is obsolete
                return new Dictionary<string, int>
            {
                { "600079740", -1 },
                { NIFs.EscolasAltaTro, -2},
                { "600079880", -3},
                { "600036740", -4},
                { "600083772", -5 },
                { NIFs.CymeRix, -6},
                { "600085279", -7},
                { "600079554", -8},
                { "600079660", -9},
                { "600080161", -10},
                { "600079732", -11 }
            };
#pragma warning restore CS0618 // Type or member is obsolete
            }

            /// <summary>
            /// Validar se a Escola está na lista de nifs que usa TML 
            /// </summary>
            /// <param name="nif"></param>
            /// <returns></returns>
            public static bool UsaTML(string nif)
            {
                // A null key would make the dictionary lookup throw, so null, empty and
                // whitespace-only NIFs are answered with false before the lookup.
                if (String.IsNullOrWhiteSpace(nif))
                    return false;

                // The match is an exact string comparison, so a NIF with surrounding spaces or
                // other formatting is not found.
                return GetListaEscolas().Keys.Contains(nif);
            }
        }

        /// <summary>
        /// Validar se a Escola usa TML
        /// </summary>
        /// <param name="nif"></param>
        /// <returns></returns>
        public static bool UsaTML(string nif)
        {
            return TMLEscolas.UsaTML(nif);
        }

        /// <summary>
        /// Devolver todos os alunos de um ano letivo e o estado do processo de cada um deles
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <param name="turmas"></param>
        /// <returns></returns>
        public static List<TMLAluno> GetAlunosEAutorizacoes(int anoLetivo, List<DTOTurmas> turmas)
        {
            var res = new List<TMLAluno>();

            // The lookup holds every row of the year, soft-deleted ones included. A student with
            // no row yields an empty sequence rather than an exception, and if a student has
            // several rows only the first is used.
            var autorizacoes = GetAllAutorizacoes(anoLetivo).ToLookup(x => x.IdAluno);

            // Loaded once here, so the per-student checks below are dictionary lookups instead of
            // database queries.
            var estados = GetEstadoRequisicaoPorAluno(anoLetivo);

            foreach (var turma in turmas)
            {
                // Students are fetched class by class, so a student returned for two classes is
                // added to the result twice.
                var alunosDaTurma = CartoesEscolares.CartaoEscolarDataServiceAlunos.GetAlunos(turma.AppItem_, turma.PK_Turma, turma.NomeTurmaComNomeAnoEscolar, false);

                foreach (var aluno in alunosDaTurma)
                {
                    var t = new TMLAluno { Aluno = aluno };
                    var aut = autorizacoes[aluno.IdEntidade].FirstOrDefault();
                    if (aut != null)
                    {
                        // A live row marks the student as authorized, and a soft-deleted row marks
                        // the authorization as removed. With no row at all, both flags keep their
                        // defaults, which separates "never authorized" from "removed".
                        t.Autorizado = !aut.DeletedOn.HasValue;
                        t.AutorizacaoRemovida = aut.DeletedOn.HasValue;
                    }
                    // Students with no request in the year keep UltimaRequisicao unset.
                    if (estados.ContainsKey(aluno.IdEntidade))
                    {
                        t.UltimaRequisicao = estados[aluno.IdEntidade];
                    }
                    res.Add(t);
                }
            }

            return res;
        }

        /// <summary>
        /// No DeletedOn filter is applied, because GetAlunosEAutorizacoes needs the deleted rows to
        /// report AutorizacaoRemovida.
        /// </summary>
        private static List<TMLAutorizacao> GetAllAutorizacoes(int anoLetivo)
        {
            using (var con = IdentDataConnection.DBFactory.OpenDbConnection())
                return con.SelectParam<TMLAutorizacao>(x => x.AnoLetivo == anoLetivo);
        }

        /// <summary>
        /// Guardar as autorizações para os alunos onde o aluno não foi removido
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <param name="idsAlunos"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        public static void SaveAutorizacoes(int anoLetivo, List<int> idsAlunos, string user, string ip)
        {
            // Built once per call and used as the audit value for every row saved in the loop.
            var userIp = BuildUserAndIp(user, ip);

            using (var con = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                foreach (var id in idsAlunos)
                {
                    // Performs an upsert keyed by year and student: a new record is created only
                    // when no row matches.
                    var item = con.FirstOrDefault<TMLAutorizacao>(x => x.AnoLetivo == anoLetivo && x.IdAluno == id);

                    if (item == null)
                        item = new TMLAutorizacao
                        {
                            AnoLetivo = anoLetivo,
                            IdAluno = id
                        };

                    // Clearing both deletion fields revives an authorization that
                    // DeleteAutorizacoes had removed, instead of inserting a second row.
                    item.DeletedBy = "";
                    item.DeletedOn = null;

                    con.Save(item, userIp);
                }
            }
        }

        /// <summary>
        /// Eliminar logicamente as autorizações para os alunos onde o aluno não foi eliminado
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <param name="idsAlunos"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        public static void DeleteAutorizacoes(int anoLetivo, List<int> idsAlunos, string user, string ip)
        {
            var userIp = BuildUserAndIp(user, ip);

            using (var con = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                foreach (var id in idsAlunos)
                {
                    var item = con.FirstOrDefault<TMLAutorizacao>(x => x.AnoLetivo == anoLetivo && x.IdAluno == id);

                    // Students with no authorization row for the year are skipped without error,
                    // so no row is ever created here.
                    if (item != null)
                    {
                        item.DeletedBy = userIp;
                        // The delete uses the server's local time. Calling it again on an already
                        // removed row overwrites DeletedBy and DeletedOn with the new values.
                        item.DeletedOn = DateTime.Now;

                        con.Save(item, userIp);
                    }
                }
            }
        }

        /// <summary>
        /// Devolver um dicionario onde a chave é id do aluno e o valor um objecto TMLRequisicaoSimples com os dados da ultiama requisição para o aluno
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        public static Dictionary<int, TMLRequisicaoSimples> GetEstadoRequisicaoPorAluno(int anoLetivo)
        {
            using (var con = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // The projection restricts the query to the three columns TMLRequisicaoSimples
                // needs, filtered to one school year.
                var sql = con.CreateExpression<TMLRequisicao>()
                                    .Select(x => new { x.IdAluno, x.Data, x.Erro })
                                    .Where(x => x.AnoLetivo == anoLetivo)
                                    .ToSelectStatement();

                // Ordering by Erro puts successful requests (false) before failed ones, and then
                // the newest comes first. For example, a success at 10:00 and an error at 12:00
                // yield the 10:00 success. Only a student with no success gets their latest error.
                return
                    con.SqlList<TMLRequisicaoSimples>(sql)
                        .GroupBy(x => x.IdAluno)
                        .ToDictionary(x => x.Key, w => w.OrderBy(x => x.Erro).ThenByDescending(x => x.Data).FirstOrDefault());
            }
        }

        public static void SaveLogEnvio(List<TMLRequisicao> logs)
        {
            // Writes every request record through a single SaveAll call.
            IdentDataConnection.SaveAll(logs, "");
        }

        public static void SaveLogGeral(string log, string user, string ip)
        {
            // Empty or whitespace-only messages are not logged at all.
            if (String.IsNullOrWhiteSpace(log))
                return;

            // Any failure while building the audit value or saving is swallowed, so writing this
            // log never throws to the caller.
            try
            {
                // Messages longer than 8000 characters are cut. A 9000-character log keeps its
                // first 8000 characters.
                var tlog = log.Length <= 8000 ? log : log.Substring(0, 8000);

                LogPermanenteFactory.Save(BuildUserAndIp(user, ip), tlog, "8CE86EC7-9B91-4551-845B-387E2F2FC396");
            }
            catch
            {
            }
        }

        private static string BuildUserAndIp(string user, string ip)
        {
            // Every audit value in this class comes from here, so all of them share one format.
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        /// <summary>
        /// Devolver a lista de envios em um periodo de datas para os alunos encontrados
        /// </summary>
        /// <param name="dataInicio"></param>
        /// <param name="dataFim"></param>
        /// <returns></returns>
        public static List<TMLRequisicaoLog> GetLogs(DateTime dataInicio, DateTime dataFim)
        {
            // Times are dropped so whole days are compared. A start at 15:30 becomes midnight of
            // that day.
            DateTime inicio = dataInicio.Date;
            // The exclusive upper bound is midnight after the end day, so every request made
            // during the end day itself is included.
            DateTime fim = dataFim.Date.AddDays(1).Date;
            List<TMLRequisicao> logs;

            using (var con = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                logs = con.SelectParam<TMLRequisicao>(x => x.Data >= inicio && x.Data < fim);
            }

            var res = new List<TMLRequisicaoLog>();

            // Returning early keeps DaIdentAlunos from being called with an empty id list.
            if (!logs.Any())
                return res;

            // Student data is fetched in one call for the distinct ids instead of once per log
            // row.
            var alunos = UtilService.DaIdentAlunos(logs.Select(x => x.IdAluno).Distinct().ToList());

            foreach (var l in logs)
            {
                // Log rows whose student is not in the returned dictionary are left out of the
                // result.
                if (alunos.ContainsKey(l.IdAluno))
                {
                    var t = new TMLRequisicaoLog
                    {
                        Data = l.Data,
                        IdAluno = l.IdAluno,
                    };
                    var a = alunos[l.IdAluno];
                    t.Nome = a.Nome;
                    t.Processo = a.NumeroProcesso;
                    t.Erro = l.Erro;
                    // The error description is copied only for failed requests, so successful rows
                    // never carry a stale message.
                    if (l.Erro)
                        t.ErroDescricao = l.ErroDescricao;
                    res.Add(t);
                }
            }

            return res;
        }

        /// <summary>
        /// Gerar um excel Stream a partir dos dados de um período de datas
        /// </summary>
        /// <param name="dataInicio"></param>
        /// <param name="dataFim"></param>
        /// <returns></returns>
        public static Stream GetLogsExcel(DateTime dataInicio, DateTime dataFim)
        {
            // Uses the same date-range rules as GetLogs, then lays the rows out exactly as
            // GetExcelFromLogs does.
            var res = GetLogs(dataInicio, dataFim);

            var dTable = new DataTable();
            dTable.Columns.Add("Data");
            dTable.Columns.Add("Processo");
            dTable.Columns.Add("Nome");
            dTable.Columns.Add("Sucesso");
            dTable.Columns.Add("Erro Mensagem");

            foreach (var r in res)
            {
                var dr = dTable.NewRow();
                dr["Data"] = r.Data;
                dr["Processo"] = r.Processo;
                dr["Nome"] = r.Nome;
                // The column shows the inverse of Erro: "Não" for a failed request and "Sim" for a
                // successful one.
                dr["Sucesso"] = r.Erro ? "Não" : "Sim";
                dr["Erro Mensagem"] = r.ErroDescricao;

                dTable.Rows.Add(dr);
            }

            using (PrettyXLSX pxlsx = new PrettyXLSX())
            {
                pxlsx.AddShet(dTable, 31, 9, "TML_Logs");
                return pxlsx.AsStream();
            }
        }

        /// <summary>
        /// Takes a log list the caller has already built or filtered, and produces the same sheet
        /// layout as GetLogsExcel.
        /// </summary>
        public static Stream GetExcelFromLogs(List<TMLRequisicaoLog> l)
        {
            var dTable = new DataTable();
            dTable.Columns.Add("Data");
            dTable.Columns.Add("Processo");
            dTable.Columns.Add("Nome");
            dTable.Columns.Add("Sucesso");
            dTable.Columns.Add("Erro Mensagem");

            foreach (var r in l)
            {
                var dr = dTable.NewRow();
                dr["Data"] = r.Data;
                dr["Processo"] = r.Processo;
                dr["Nome"] = r.Nome;
                dr["Sucesso"] = r.Erro ? "Não" : "Sim";
                dr["Erro Mensagem"] = r.ErroDescricao;

                dTable.Rows.Add(dr);
            }

            using (PrettyXLSX pxlsx = new PrettyXLSX())
            {
                pxlsx.AddShet(dTable, 31, 9, "TML_Logs");
                return pxlsx.AsStream();
            }
        }
    }
}
