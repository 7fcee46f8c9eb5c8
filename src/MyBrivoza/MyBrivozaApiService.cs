/*
 * Entry points for sending card requests. Both public loaders build API records from the simple
 * DTOs, routing students and other entity types to separate builders, and pass the records to a
 * new MyBrivozaApiClient. BuildResultExcel then turns the returned logs into a spreadsheet stream
 * with one row per log, joined to the DTOs by IdEntidade.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.Models;
using galnevex.Services.Encryption;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.API;
using galnevex.ExcelManager;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiService
    {

        #region LOADS
        /// <summary>
        /// Second-copy requests drop records without a BrivozaID after building, so only entities
        /// the service already knows are sent. If none remain, the client returns its "no students"
        /// invalid result.
        /// </summary>
        public static ValidationResult<List<MyBrivozaResultLog>> Pedir2ViaCartoes(string nifEscola, int anoLetivo, int anoCivil, 
            List<MyBrivozaDTOAlunoSimples> alunos, string user, string ip, ProgressReporter progressReport)
        {
            List<MyBrivozaApiAluno> alunosApi = BuildObjectosApi(nifEscola, anoLetivo, anoCivil, alunos, MyBrivozaApiRequestType.SegundaVia);
            //remover os sem brivozaid
            if (alunosApi.FindAll(x => string.IsNullOrWhiteSpace(x.BrivozaID)).Any())
            {
                alunosApi.RemoveAll(x => string.IsNullOrWhiteSpace(x.BrivozaID));
            }
            var client = new MyBrivozaApiClient(user, ip);
            return client.SendToMyBrivoza(anoLetivo, alunosApi,progressReport);
        }

        /// <summary>
        /// forcarTipoPedido is passed unchanged to the builders, which decide its effect.
        /// </summary>
        public static ValidationResult<List<MyBrivozaResultLog>> SendInfoAlunos(string nifEscola, int anoLetivo, int anoCivil, 
            List<MyBrivozaDTOAlunoSimples> alunos, MyBrivozaApiRequestType tipoPedido , string user, string ip, ProgressReporter progressReport
            , bool forcarTipoPedido = false)
        {
            List<MyBrivozaApiAluno> alunosApi = BuildObjectosApi(nifEscola, anoLetivo, anoCivil, alunos, tipoPedido, forcarTipoPedido);
            var client = new MyBrivozaApiClient(user, ip);
            return client.SendToMyBrivoza(anoLetivo, alunosApi, progressReport);
        }

        /// <summary>
        /// Output follows group order, not input order: every record of the first entity type met
        /// comes first. Students go to MyBrivozaServiceAlunos; every other type goes to
        /// MyBrivozaServiceFuncionarios, which also receives anoCivil.
        /// </summary>
        private static List<MyBrivozaApiAluno> BuildObjectosApi(string nifEscola, int anoletivo, int anoCivil, 
            List<MyBrivozaDTOAlunoSimples> alunos, MyBrivozaApiRequestType tipoPedido, bool forcarTipoPedido = false)
        {
            var list = new List<MyBrivozaApiAluno>();

            foreach (var g in alunos.GroupBy(x => x.TipoEntidade))
            {
                if (g.Key == CartaoEscolarTipoEntidade.Aluno)
                {
                    list.AddRange(MyBrivozaServiceAlunos.BuildObjectosApi(nifEscola, anoletivo, g.ToList(), tipoPedido, forcarTipoPedido));
                }
                else
                {
                    list.AddRange(MyBrivozaServiceFuncionarios.BuildObjectosApi(nifEscola, anoletivo, anoCivil, g.ToList(), tipoPedido, forcarTipoPedido));
                }
            }
            return list;
        }

        #endregion


        #region RESULT



        /// <summary>
        /// Builds one row per log, not per DTO. A log whose IdEntidade matches no DTO still gets a
        /// row, with Processo and Nome left empty.
        /// </summary>
        public static Stream BuildResultExcel(List<MyBrivozaDTOAlunoSimples> als, List<MyBrivozaResultLog> result)
        {
            // The Turma column is created only when at least one DTO is a student, and each row's
            // Turma is filled only then.
            var temAlunos = als.Any(x => x.TipoEntidade == CartaoEscolarTipoEntidade.Aluno);
            var resultTable = new DataTable();
            if (temAlunos)
            {
                resultTable.Columns.Add("Turma");
            }
            resultTable.Columns.Add("Processo");
            resultTable.Columns.Add("Nome");
            resultTable.Columns.Add("Erro");
            resultTable.Columns.Add("MyBrivozaID");
            resultTable.Columns.Add("Bicas");
            resultTable.Columns.Add("Buscas");
            resultTable.Columns.Add("Resultado MyBrivoza");
            resultTable.Columns.Add("Resultado InovarSige");
            resultTable.Columns.Add("Resultado InovarAlunos");
            var alunosLookUp = als.ToLookup(x => x.IdEntidade);
            // Null becomes an empty cell, true becomes "Sim" and false becomes "Não".
            Func<bool?, string> convertBoolString = (x) => { if (x.HasValue == false) { return ""; } return x.Value ? "Sim" : "Não"; };
            foreach (var r in result)
            {
                var row = resultTable.NewRow();
                var aluno = alunosLookUp[r.IdEntidade].FirstOrDefault();
                if (aluno != null)
                {
                    if (temAlunos)
                    {
                        row["Turma"] = aluno.NomeTurma;
                    }
                    row["Processo"] = aluno.Processo;
                    row["Nome"] = aluno.Nome;
                }
                row["MyBrivozaID"] = r.MyBrivozaID;
                row["Bicas"] = convertBoolString(r.Bicas);
                row["Buscas"] = convertBoolString(r.Buscas);
                // True for any status other than OK, the refused code included.
                row["Erro"] = !(r.EstadoPedido == (int)MyBrivozaResultLog.ResultadoPedido.OK);
                row["Resultado MyBrivoza"] = r.EstadoPedidoDescricao;
                row["Resultado InovarSige"] = r.ResultadoSige;
                row["Resultado InovarAlunos"] = r.ErroInovar;
                resultTable.Rows.Add(row);
            }
            using(var p = new PrettyXLSX())
            {
                p.AddShet(resultTable, 31, 9, "MyBrivoza", false);
                // The stream is taken before the workbook is disposed at the end of the using
                // block.
                return p.AsStream();
            }
        }
        #endregion
    }
}
