/*
 * Sends card requests to the MyBrivoza web service and records the outcome. SendToMyBrivoza drops
 * records without NIF, splits the rest into batches of five, encrypts each batch as JSON and posts
 * it as a multipart form field. Each reply is decrypted and matched to the sent records by NIF in
 * BuildFinalResultBrivoza, giving one result log per record. Logs whose returned ID differs from
 * the stored BrivozaID then update the local database and are pushed to SIGE. Both steps write
 * their outcome into the same log objects before every log of the batch is saved.
 */
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.Models;
using galnevex.Services.Encryption;
using InovarDal;
using InovarDal.DataAcessFactorys;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.API;
using InovarServices.API.SIGEWeb;
using InovarServices.API.SIGEWeb.Client;
using InovarServices.API.SIGEWeb.Models;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using DALIDENT = InovarDal.DALIDENT;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiClient
    {
        /// <summary>
        /// Status stored for records the service answered without any of the recognised success
        /// phrases.
        /// </summary>
        private const int EstadoPedidoRecusado = 3;

        bool _temSigeAtivado;
        string _urlSige;
        string _keySige;
        string _tokenSige;
        string _nifEscola;
        string _userAndIp;
        /// <summary>
        /// SIGE client created once per instance; SendToSige checks its LigacaoAtivada and BaseUrl
        /// before each call.
        /// </summary>
        InovarServices.API.SIGEWeb.Client.Brivoza _apiSige;
        MyBrivozaConfig _config;
        AESEncryption _encryptor;

        /// <summary>
        /// Builds the audit string from user and IP, loads the stored configuration or falls back
        /// to defaults, and creates the encryptor from its AppKey. The same encryptor encrypts
        /// requests and decrypts replies, so the service must use that same key.
        /// </summary>
        public MyBrivozaApiClient(string user, string ip)
        {
            _userAndIp = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 255);
            _apiSige = new Brivoza();
            _config = MyBrivozaConfig.GetConfig();
            // A missing configuration is not an error here; SendToMyBrivoza still refuses to run
            // if the resulting Url is blank.
            if (_config == null)
            {
                _config = MyBrivozaConfig.CreateDefaultConfig();
            }
            _encryptor = MyBrivozaMessageEncryption.GetEncryptor(_config.AppKey);
        }
   

        /// <summary>
        /// Returns an invalid result with a message when no Url is set, the list is null or empty,
        /// or no record has a NIF. Otherwise it returns a valid result holding one log per record
        /// sent, across all batches. A failed batch doesn't stop the loop: its records become ERRO
        /// logs.
        /// </summary>
        public ValidationResult<List<MyBrivozaResultLog>> SendToMyBrivoza(int anoLetivo, List<MyBrivozaApiAluno> alunos, ProgressReporter progressReport)
        {
            if (string.IsNullOrWhiteSpace(_config.Url))
            {
                return ValidationResult<List<MyBrivozaResultLog>>.NotValidResult("Não existe configuração definida.");
            }

            if (alunos == null || !alunos.Any())
            {
                return ValidationResult<List<MyBrivozaResultLog>>.NotValidResult("Não existem alunos a enviar.");
            }

            var tosend = Extensions.Clone(alunos);
            // Records with null or empty NIF are removed up front because replies are matched by
            // NIF. A whitespace-only NIF gets through here and is logged as ERRO later.
            if (tosend.Any(x => string.IsNullOrEmpty(x.NIF)))
            {
                tosend.RemoveAll(x => string.IsNullOrEmpty(x.NIF));
            }
            
            if (!tosend.Any())
            {
                return ValidationResult<List<MyBrivozaResultLog>>.NotValidResult("Não existem alunos com NIF preenchido.");
            }

            // A local reporter stands in so the progress calls below need no null checks.
            if (progressReport == null)
            {
                progressReport = new ProgressReporter();
            }

            progressReport.ReportProgress(1, $"A processar dados de {tosend.Count} alunos. Por favor aguarde...");
            // One id shared by every log of this call, so all batches of one run can be grouped.
            var idPedido = Guid.NewGuid().ToString("N");
            var resultItems = new List<MyBrivozaResultLog>();
            var totalRegistos = tosend.Count;
            var registosProcessados = 0;
            var tamPedidos = 5;
            foreach (var items in new InovarServices.GLOBAL_.UtilService().GetSplittedList(tosend, tamPedidos))
            {
                // The whole batch becomes one encrypted string; IdEntidade is not in it because of
                // JsonIgnore.
                var stringEncryptado = _encryptor.Encrypt(JsonConvert.SerializeObject(items));
                // The count grows before the batch is sent, so progress reflects records handed
                // over, not records confirmed.
                registosProcessados += items.Count;
                progressReport.ReportProgress(registosProcessados, totalRegistos, $"A processar {registosProcessados} registos de {totalRegistos}");
                // The endpoint path is fixed; the encrypted payload travels only as the form field
                // rt.
                IRestRequest request = new RestRequest("CreateSchoolCard/32", Method.POST)
                                        .AddHeader("Accept", "*/*")
                                        .AddHeader("Content-Type", "multipart/form-data")
                                        .AddHeader("User-Agent", "Inovar");
                // Forces multipart encoding even though only one simple parameter is added.
                request.AlwaysMultipartFormData = true;
                request.AddParameter("rt", stringEncryptado);
                var client = new RestClient(_config.Url);
                // A null or invalid result is turned by BuildFinalResultBrivoza into an ERRO log
                // for every record in this batch.
                var result = client.TryExecuteRequest(request);
                var resultLog = BuildFinalResultBrivoza(idPedido, anoLetivo, items, result);
                if (resultLog.Any())
                {
                    // Keeps logs with a non-blank returned ID that differs, ignoring case, from
                    // the BrivozaID sent for the same IdEntidade. For example, sent null and
                    // returned "A7" qualifies, while sent "a7" and returned "A7" does not.
                    var toUpdateMyBrivozaId = resultLog.FindAll(x => !string.IsNullOrWhiteSpace(x.MyBrivozaID) && items.Any(z => z.IdEntidade == x.IdEntidade && !x.MyBrivozaID.Equals(z.BrivozaID, StringComparison.OrdinalIgnoreCase)));
                    // The database update and the SIGE push run before SaveLog because both write
                    // ErroInovar and ResultadoSige into these log objects, which SaveLog then
                    // persists.
                    UpdateMyBrivozaId_BD(toUpdateMyBrivozaId);
                    SendToSige(toUpdateMyBrivozaId);
                    SaveLog(resultLog);
                    resultItems.AddRange(resultLog);
                }
            }
            return ValidationResult<List<MyBrivozaResultLog>>.ValidResult(resultItems);   
        }

        /// <summary>
        /// Cuts both description fields to 1000 characters before saving. A save failure goes to
        /// the permanent log instead of being thrown, so the remaining batches still run.
        /// </summary>
        private void SaveLog(List<MyBrivozaResultLog> log)
        {
            try
            {
                foreach (var a in log)
                {
                    a.EstadoPedidoDescricao = a.EstadoPedidoDescricao.SafeSubstring(0, 1000);
                    a.EstadoCriacaoCartaoErroDescricao = a.EstadoCriacaoCartaoErroDescricao.SafeSubstring(0, 1000);
                }
                InovarDal.IdentDataConnection.SaveAll(log, _userAndIp);
            }
            catch (Exception ex)
            {
                LogPermanenteFactory.Save(_userAndIp, "Erro ao gravar o log:" + ex.ToString(), "MyBrivoza");
            }
        }

        /// <summary>
        /// Student logs update the MyBrivozaID of their IdentAluno row one at a time; a failed
        /// update stores its message in ErroInovar and the loop moves on. Every other entity-type
        /// group is handed to MyBrivozaServiceFuncionarios.
        /// </summary>
        private void UpdateMyBrivozaId_BD(List<MyBrivozaResultLog> alunos)
        {
            if (alunos == null)
                return;

            foreach (var g in alunos.GroupBy(x => x.TipoEntidade))
            {
                if (g.Key == (int)CartaoEscolarTipoEntidade.Aluno)
                {
                    foreach (var a in g)
                    {
                        try
                        {
                            DALIDENT.DB.Update<DALIDENT.IdentAluno>()
                           .Set(DALIDENT.IdentAluno.Columns.MyBrivozaID).EqualTo(a.MyBrivozaID)
                           .Set(DALIDENT.IdentAluno.Columns.ModifiedBy).EqualTo(_userAndIp)
                           .Set(DALIDENT.IdentAluno.Columns.ModifiedOn).EqualTo(DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff"))
                           .Where(DALIDENT.IdentAluno.Columns.Pk_IdentAluno).IsEqualTo(a.IdEntidade)
                           .Execute();
                        }
                        catch (Exception exe)
                        {
                            a.ErroInovar = exe.Message;
                        }
                    }
                    // Keeps the student group away from the staff handler below.
                    continue;
                }
                MyBrivozaServiceFuncionarios.UpdateMyBrivozaId_BD(g.ToList(), _userAndIp);
            }
        }

        /// <summary>
        /// Maps the entity type code to the SIGE user type; any code other than staff or guardian,
        /// unknown ones included, maps to student.
        /// </summary>
        private TipodeUtilizador GetTipoUtilizador(int idTipoEntidade)
        {
            if (idTipoEntidade == (int)CartaoEscolarTipoEntidade.Funcionario)
            {
                return TipodeUtilizador.Funcionario;
            }

            if (idTipoEntidade == (int)CartaoEscolarTipoEntidade.Encarregado)
            {
                return TipodeUtilizador.Encarregado;
            }

            return TipodeUtilizador.Aluno;
        }

        /// <summary>
        /// Pushes the changed IDs to SIGE in one call, identifying students by IdEntidade and
        /// everyone else by NIF. Each log then gets ResultadoSige: the shared error when the link
        /// is off or the call fails, "not found" when SIGE returned its ExternalID, and "updated"
        /// otherwise.
        /// </summary>
        private void SendToSige(List<MyBrivozaResultLog> alunos)
        {
            if (_apiSige == null)
            {
                return;
            }

            if (alunos == null || !alunos.Any())
            {
                return;
            }

            var naoEncontradosNoSige = new List<string>();
            var alunosSige = alunos.Select(x => {
                string idExt = x.TipoEntidade == (int)CartaoEscolarTipoEntidade.Aluno ? x.IdEntidade.ToString() : x.NIF;
                return new ApiSigeBrivozaMyBrivozaID
                {
                    ExternalID = idExt,
                    MyBrivozaID = x.MyBrivozaID,
                    NIF = x.NIF,
                    TipoUtilizador = GetTipoUtilizador(x.TipoEntidade)
                };
            }).ToList();

            var err = string.Empty;
            // With the link off, no call is made and every log receives this same message.
            if (!_apiSige.LigacaoAtivada || string.IsNullOrWhiteSpace(_apiSige.BaseUrl))
            {
                err  = "A interligação com o InovarSige não está ativa";
            }
            else
            {
                var result = _apiSige.TryUpdateMyBrivozaID(alunosSige);
                if (!result.Ok)
                {
                    err = result.Message;
                }
                else if (result.Value != null)
                {
                    // SIGE's returned list is read as the ExternalIDs it could not find.
                    naoEncontradosNoSige = result.Value.Select(x => x.ExternalID).ToList();
                }
            }

            foreach (var t in alunos)
            {
                // Must build the ExternalID exactly as above, or the not-found lookup would never
                // match.
                string idExt = t.TipoEntidade == (int)CartaoEscolarTipoEntidade.Aluno ? t.IdEntidade.ToString() : t.NIF;
                if (!string.IsNullOrEmpty(err))
                {
                    t.ResultadoSige = err;
                }
                else if (naoEncontradosNoSige.Contains(idExt))
                {
                    t.ResultadoSige = "Utilizador não encontrado";
                }
                else
                {
                    t.ResultadoSige = "MyBrivozaID atualizado";
                }
            }
        }
    


        /// <summary>
        /// Builds one log per sent record, in send order. A failed call, or a reply that decrypts
        /// to null, marks every record ERRO with the same message. Otherwise a blank NIF or an
        /// unmatched NIF gives ERRO. A matched reply sets the returned ID, request id and type,
        /// plus an OK or refused status.
        /// </summary>
        private List<MyBrivozaResultLog> BuildFinalResultBrivoza(string idPedido, int anoLetivo, List<MyBrivozaApiAluno> toSend,  ValidationResult<IRestResponse> resultBrivoza)
        {
            var logs = new List<MyBrivozaResultLog>();
            List<ResponseData> result = new List<ResponseData>();
            bool hasError = resultBrivoza == null || !resultBrivoza.IsValid;
            // Built even on success and used only when hasError is set.
            var erroDescr = "Não foi possível comunicar com o serviço MyBrivoza: " + (resultBrivoza != null ? resultBrivoza.Message : "");
            if (!hasError)
            {
                // The body is a JSON string literal wrapping the encrypted reply, so it is
                // deserialized to a plain string before being decrypted into the response type.
                var content = JsonConvert.DeserializeObject<string>(resultBrivoza.ResultObject.Content);
                var resultAll = _encryptor.Decrypt<MyBrivozaApiAlunoResponse>(content);
                if(resultAll == null)
                {
                    hasError = true;
                }
                else
                {
                    result = resultAll.ResponseData;
                }
            }
            
            // Duplicate fiscal numbers are allowed; only the first entry per NIF is used below.
            var resultBrivozaLookUp = result.ToLookup(x => x.FiscalNumber);
            var dataLog = DateTime.Now;
            foreach (var aluno in toSend)
            {
                var log = new MyBrivozaResultLog();
                logs.Add(log);
                log.IdPedido = idPedido;
                log.NIF = aluno.NIF;
                log.AnoLetivo  = anoLetivo;
                log.IdEntidade = aluno.IdEntidade;
                log.TipoEntidade = aluno.CardEntityTypeID;
                log.Data = dataLog;
                log.TipoPedido = aluno.RequestTypeID;
                log.Bicas = aluno.Bicas;
                log.Buscas = aluno.Buscas;
                if (hasError)
                {
                    log.SetEstadoPedido((int)MyBrivozaResultLog.ResultadoPedido.ERRO, erroDescr);
                    continue;
                }
                // Can only be whitespace by now, since empty NIFs were removed before sending.
                if (string.IsNullOrWhiteSpace(aluno.NIF))
                {
                    log.SetEstadoPedido((int)MyBrivozaResultLog.ResultadoPedido.ERRO, "Não tem NIF preenchido");
                    continue;
                }

                //procura a resposta do NIF na result
                var r = resultBrivozaLookUp[aluno.NIF].FirstOrDefault();
                if (r == null)
                {
                    log.SetEstadoPedido((int)MyBrivozaResultLog.ResultadoPedido.ERRO, "Sem resposta do serviço");
                    continue;
                }
                log.MyBrivozaID = r.CustomerID;
                // A missing request id is stored as 0 and a missing type falls back to the type
                // sent. TipoPedido is then replaced by the type the service reports.
                log.IdPedidoBrivoza = r.RequestID.HasValue ? r.RequestID.Value : 0;
                log.TipoPedidoBrivoza = r.RequestTypeID.HasValue ? r.RequestTypeID.Value : aluno.RequestTypeID;
                log.TipoPedido = log.TipoPedidoBrivoza;
                bool hasSuccess = false;
                if (!string.IsNullOrWhiteSpace(r.Message))
                {
                    // Lowercased so the lowercase phrases match any casing. For example, "Pedido
                    // criado com Sucesso" counts as OK, as do the two already-active-card phrases.
                    // Any other or empty message is stored as refused.
                    var mess = r.Message.ToLower();
                    hasSuccess = mess.Contains("sucesso") || mess.Contains("já existe um pedido de cartão escolar em curso para esta entidade.") || mess.Contains("entidade já tem um cartão escolar activo associado.");
                }
                log.SetEstadoPedido(hasSuccess ? (int)MyBrivozaResultLog.ResultadoPedido.OK : EstadoPedidoRecusado, r.Message);
            }
            return logs;
        }
    }
}
