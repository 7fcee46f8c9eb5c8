/*
 * Links local student and staff records with the Brivoza API and the SIGE system, with Buscas and
 * Bicas authorization rows stored locally per student and school year. Successful PedirCartao
 * request logs become a batch of missing MyBrivozaIDs sent to the API. Buscas and Bicas values
 * pulled from the API are written into local authorization rows. Card-creation outcomes are
 * stamped onto request logs, and DTO lists of entities to send are built with each entity's
 * MyBrivozaID and latest request state. Authorization rows are soft-deleted, so every lookup of
 * the active row filters on DeletedOn being null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.Models;
using InovarDal;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.API.SIGEWeb.Client;
using InovarServices.API.SIGEWeb.Models;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using EnsinoBasicoImagensService = InovarServices.EnsinoBasico.ImagensService;

namespace galnevex.Integrations.MyBrivoza
{
    /// <summary>
    /// Student versus staff behaviour is chosen by CartaoEscolarTipoEntidade and handed to
    /// MyBrivozaServiceAlunos or MyBrivozaServiceFuncionarios.
    /// </summary>
    public class MyBrivozaService
    {
        /// <summary>
        /// Atualizar o MyBrivozaID no SIGE de registos que não têm
        /// </summary>
        public static void TryUpdateMyBrivozaIDEmFalta(Brivoza api)
        {
            // Any exception, including one thrown by the API call, is swallowed, so callers cannot
            // tell whether anything was sent.
            try
            {
                // Reads successful logs of the PedirCartao request type only; a null or empty
                // result ends the method without calling the API.
                var logs = MyBrivozaLogService.GetPedidosSucessoMaisRecentesPorTipos(new[] { (int)MyBrivozaApiRequestType.PedirCartao }.ToList());
                if (logs == null || !logs.Any())
                {
                    return;
                }

                // Groups the logs per entity type and id and keeps the one with the highest Id. It
                // then keeps only logs with a MyBrivozaID and a blank ResultadoSige. Example:
                // entity (Aluno, 7) with logs 3 and 9 keeps log 9 only, and if log 9 already has a
                // ResultadoSige the entity is dropped even when log 3 had none.
                var apiFormat = logs
                                            .GroupBy(x => new { x.TipoEntidade, x.IdEntidade })
                                            .Select(x => x.OrderBy(z => z.Id).Last())
                                            .Where(x => !string.IsNullOrWhiteSpace(x.MyBrivozaID) && string.IsNullOrWhiteSpace(x.ResultadoSige.SafeTrim()))
                                            .Select(x =>
                                            {
                                                // Students are identified by their local id as text;
                                                // every other entity type is identified by its NIF.
                                                var externalID = (x.TipoEntidade == (int)CartaoEscolarTipoEntidade.Aluno) ? x.IdEntidade.ToString() : x.NIF;
                                                return new ApiSigeBrivozaMyBrivozaID
                                                {
                                                    ExternalID = externalID,
                                                    MyBrivozaID = x.MyBrivozaID,
                                                    NIF = x.NIF
                                                };
                                            })
                                            .ToList();
                // When no log qualifies, the API is not called at all.
                if (!apiFormat.Any())
                {
                    return;
                }

                api.TryUpdateMyBrivozaIDEmFalta(apiFormat);
            }
            catch
            {
                // ignorar
            }
        }

        /// <summary>
        /// Fetches the school year's data through the API and returns the API's message as an
        /// invalid result on failure. A null or empty list still counts as valid, with the "no
        /// records" message. Exceptions thrown while writing the rows are not caught here.
        /// </summary>
        public static ValidationResult TryGetDadosMobiBrivoza(int anoLetivo, string user, Brivoza api)
        {
            var retMobi = api.TryGetDadosMobiBrivoza(anoLetivo, user);
            if (!retMobi.IsValid)
            {
                return ValidationResult.NotValidResult(retMobi.Message);
            }

            if (retMobi.ResultObject != null && retMobi.ResultObject.Any())
            {
                UpdateBuscasBicasFromSige(anoLetivo, retMobi.ResultObject, user);
                return new ValidationResult(true, "Dados sincronizados com sucesso");
            }

            return new ValidationResult(true, "Sem registos para atualizar");
        }

        public static byte[] GetFoto(int idEntidade, CartaoEscolarTipoEntidade tipoEntidade)
        {
            // Students get the basic-education photo; any other entity type, Docente or
            // Funcionario, is read from the staff image service.
            return (tipoEntidade == CartaoEscolarTipoEntidade.Aluno) ? new EnsinoBasicoImagensService().GetFotoAluno(idEntidade) : new InovarServices.Pessoal.ImagensService().GetFotoPessoal(idEntidade);
        }

        /// <summary>
        /// Maps a request type to its display label; any value not listed yields an empty string.
        /// </summary>
        public static string GetDescricaoTipoPedido(MyBrivozaApiRequestType tipo)
        {
            if (tipo == MyBrivozaApiRequestType.PedirCartao)
            {
                return "Cartão";
            }

            if (tipo == MyBrivozaApiRequestType.AtualizacaoDados)
            {
                return "Atualização";
            }

            if (tipo == MyBrivozaApiRequestType.SegundaVia)
            {
                return "2ª via";
            }

            return "";
        }

        /// <summary>
        /// Maps a request state to its display label; any value not listed yields an empty string.
        /// </summary>
        public static string GetDescricaoEstadoPedido(EstadoPedido tipo)
        {
            if (tipo == EstadoPedido.ErroPedido)
            {
                return "Erro";
            }

            if (tipo == EstadoPedido.FalhaPedido)
            {
                return "Falhou";
            }

            if (tipo == EstadoPedido.Sucesso)
            {
                return "Sucesso";
            }

            return "";
        }

        /// <summary>
        /// Uses one connection for the whole list and no transaction, so updates already run stay
        /// applied if a later one fails. Items whose Resultado is null are skipped and their logs
        /// keep their previous state.
        /// </summary>
        public static void UpdateLogsCriacaoCartoes(List<ApiSigeBrivozaCriarCartoesResult> arg)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                foreach (var item in arg)
                {
                    var idPedido = item.IdPedidoBrivoza;
                    EstadoCriacaoCartao estado;
                    int? codErro = null;
                    string descErro = null;
                    if (item.Resultado != null)
                    {
                        if (item.Resultado.Ok)
                        {
                            estado = EstadoCriacaoCartao.Sucesso;
                        }
                        else
                        {
                            estado = EstadoCriacaoCartao.Erro;
                            descErro = item.Resultado.Message;

                            // The error code defaults to Interno and is replaced by ErroBrivoza
                            // only when that value is positive: 0 or -1 keeps Interno, 12 is
                            // stored as 12. On success both code and description stay null, which
                            // clears any earlier error on the row.
                            codErro = (int)EstadoCriacaoCartaoErro.Interno;
                            if (item.ErroBrivoza.HasValue)
                            {
                                if (item.ErroBrivoza.Value > 0)
                                {
                                    codErro = item.ErroBrivoza.Value;
                                }
                            }
                        }

                        // Every log row sharing the IdPedidoBrivoza is updated, and onlyFields
                        // limits the UPDATE to these four columns so the rest of the row keeps its
                        // values.
                        db.UpdateOnly(new MyBrivozaResultLog { EstadoCriacaoCartao = (int)estado, EstadoCriacaoCartaoErro = codErro, EstadoCriacaoCartaoErroDescricao = descErro, DataEstadoCartao = DateTime.Now }, onlyFields: f => new { f.EstadoCriacaoCartao, f.EstadoCriacaoCartaoErro, f.EstadoCriacaoCartaoErroDescricao, f.DataEstadoCartao }, where: w => w.IdPedidoBrivoza == idPedido);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a single entity and reuses the batch DTO builder on a one-item list, so the
        /// result carries the same MyBrivozaID and latest-state enrichment as the batch path.
        /// </summary>
        public static CartaoEscolarEntidadeSimples GetUserToSend(int anoletivo, CartaoEscolarTipoEntidade tipoEntidade, int idEntidade)
        {
            CartaoEscolarEntidadeSimples entidade = null;

            if (tipoEntidade == CartaoEscolarTipoEntidade.Aluno)
            {
                entidade = MyBrivozaServiceAlunos.GetUserToSend(anoletivo, idEntidade);
            }
            else
            {
                entidade = MyBrivozaServiceFuncionarios.GetUserToSend(idEntidade);
            }

            return GetUsersToSendDtos(new List<CartaoEscolarEntidadeSimples> { entidade }, tipoEntidade).FirstOrDefault();
        }

        /// <summary>
        /// Students need only the school year; the staff lookup also takes the civil year and a
        /// false flag.
        /// </summary>
        private static List<CartaoEscolarEntidadeSimples> GetUsersToSendByTipoEntidade(int anoletivo, int anoCivil, CartaoEscolarTipoEntidade tipoEntidade, List<int> idsEntidades)
        {
            if (tipoEntidade == CartaoEscolarTipoEntidade.Aluno)
            {
                return MyBrivozaServiceAlunos.GetUsersToSend(anoletivo, idsEntidades);
            }

            return MyBrivozaServiceFuncionarios.GetUsersToSend(anoletivo, anoCivil, idsEntidades, false);
        }

        private static Dictionary<int, string> GetMyBrivozaIds(CartaoEscolarTipoEntidade tipoEntidade, List<int> idsEntidades)
        {
            if (tipoEntidade == CartaoEscolarTipoEntidade.Aluno)
            {
                return MyBrivozaServiceAlunos.GetMyBrivozaIds(idsEntidades);
            }

            return MyBrivozaServiceFuncionarios.GetMyBrivozaIds(idsEntidades);
        }

        /// <summary>
        /// A null or empty id list returns an empty list without touching the database.
        /// </summary>
        public static List<MyBrivozaDTOAlunoSimples> GetUsersToSend(int anoletivo, int anoCivil, CartaoEscolarTipoEntidade tipoEntidade, List<int> idsEntidades)
        {
            var ret = new List<MyBrivozaDTOAlunoSimples>();
            if (idsEntidades == null || !idsEntidades.Any())
            {
                return ret;
            }

            var users = GetUsersToSendByTipoEntidade(anoletivo, anoCivil, tipoEntidade, idsEntidades);

            return GetUsersToSendDtos(users, tipoEntidade);
        }

        /// <summary>
        /// Builds DTOs with two batched lookups, MyBrivozaIDs and latest requests, then merges them
        /// per user instead of querying once per user.
        /// </summary>
        private static List<MyBrivozaDTOAlunoSimples> GetUsersToSendDtos(List<CartaoEscolarEntidadeSimples> users, CartaoEscolarTipoEntidade tipoEntidade)
        {
            var ret = new List<MyBrivozaDTOAlunoSimples>();
            if (users == null || !users.Any())
            {
                return ret;
            }

            var idsEntidades = users.Select(x => x.IdEntidade).ToList();
            var mybrivozaIds = GetMyBrivozaIds(tipoEntidade, idsEntidades);

            // Staff requests may be logged as either Docente or Funcionario, so both types are
            // searched for either staff type; any other type searches only Aluno.
            var tipoEntidadePesquisa = new List<CartaoEscolarTipoEntidade> { CartaoEscolarTipoEntidade.Aluno };
            if (tipoEntidade == CartaoEscolarTipoEntidade.Docente ||
                tipoEntidade == CartaoEscolarTipoEntidade.Funcionario)
            {
                tipoEntidadePesquisa = new List<CartaoEscolarTipoEntidade> { CartaoEscolarTipoEntidade.Docente, CartaoEscolarTipoEntidade.Funcionario };
            }

            var ultimosPedidos = MyBrivozaLogService.GetPedidoMaisRecentePorEntidades(tipoEntidadePesquisa, idsEntidades);

            foreach (var user in users)
            {
                var dto = MyBrivozaDTOAlunoSimples.FromDTO(user);
                // Entities with no MyBrivozaID get an empty string as the fallback value.
                dto.MyBrivozaID = mybrivozaIds.Try(dto.IdEntidade, "");
                // When no request is logged for the entity, EstadoUltimoPedido keeps its default
                // value.
                if (ultimosPedidos.ContainsKey(dto.IdEntidade))
                {
                    dto.EstadoUltimoPedido = ultimosPedidos[dto.IdEntidade];
                }

                ret.Add(dto);
            }

            return ret;
        }

        public static bool UsaMyBrivoza(string nifEscola)
        {
            return MyBrivozaEscolas.UsaMyBrivoza(nifEscola);
        }

        public static bool UsaMyBrivoza()
        {
            // Resolves the school's NIF through EscolaService and checks it against the schools
            // list.
            var nifEscola = EscolaService.GetNIFEscola(1, AppItem.SiGeEnsinoBasico);
            return UsaMyBrivoza(nifEscola);
        }

        /// <summary>
        /// A null, empty or whitespace-only MyBrivozaID counts as missing.
        /// </summary>
        public static bool TemMyBrivozaID(CartaoEscolarTipoEntidade tipoEntidade, int idEntidade)
        {
            return !string.IsNullOrWhiteSpace(GetMyBrivozaID(tipoEntidade, idEntidade));
        }

        public static string GetMyBrivozaID(CartaoEscolarTipoEntidade tipoEntidade, int idEntidade)
        {
            if (tipoEntidade == CartaoEscolarTipoEntidade.Aluno)
            {
                return MyBrivozaServiceAlunos.GetMyBrivozaID(idEntidade);
            }

            return MyBrivozaServiceFuncionarios.GetMyBrivozaID(idEntidade);
        }

        /// <summary>
        /// A zero student id or school year is treated as absent and nothing is deleted.
        /// </summary>
        public static void DeleteAutorizacaoAtiva(int idAluno, int anoLetivo, string user, string ip)
        {
            if (idAluno == 0 || anoLetivo == 0)
            {
                return;
            }

            var userandip = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
            using (var db = DBFactory.OpenDbConnection())
            {
                DeleteAutorizacaoAtiva(db, idAluno, anoLetivo, userandip);
            }
        }

        /// <summary>
        /// Soft-deletes the active row with the audit string; nothing happens when no active row
        /// exists.
        /// </summary>
        private static void DeleteAutorizacaoAtiva(System.Data.IDbConnection db, int idAluno, int anoLetivo, string userAndIp)
        {
            var atual = GetRegistoDBAtivoByAluno(idAluno, anoLetivo, db);
            if (atual != null)
            {
                db.SoftDelete(atual, userAndIp);
            }
        }

        /// <summary>
        /// Checks run in order: missing data, no MyBrivozaID, neither Buscas nor Bicas chosen,
        /// terms and responsibility not both accepted. The first failing check returns its message.
        /// </summary>
        public static ValidationResult SaveAutorizacao(MyBrivozaDTOAutorizacao dto, string user, string ip)
        {
            if (dto == null || dto.IdAluno == 0 || dto.AnoLetivo == 0)
            {
                return ValidationResult.NotValidResult("Dados incorretos");
            }

            if (!TemMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, dto.IdAluno))
            {
                return ValidationResult.NotValidResult("Não possui registo no sistema. Por favor, contacte os serviços administrativos.");
            }

            if (!dto.Buscas && !dto.Bicas)
            {
                return ValidationResult.NotValidResult("É necessário aceitar um dos serviços.");
            }

            if (!dto.AceitaTermosCondicoes || !dto.AceitaResponsabilidade)
            {
                return ValidationResult.NotValidResult("É necessário aceitar os termos e a responsabilidade.");
            }

            var dbRegisto = ConvertToModel(dto);

            var userandip = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
            using (var db = DBFactory.OpenDbConnection())
            {
                using (var transacao = db.BeginTransaction())
                {
                    try
                    {
                        // An existing active row stops the save. Returning here disposes the
                        // transaction without committing it.
                        var atual = GetRegistoDBAtivoByAluno(dbRegisto.IdAluno, dbRegisto.AnoLetivo, db);
                        if (atual != null)
                        {
                            return ValidationResult.NotValidResult("Já tem um registo criado.");
                        }

                        DeleteAutorizacaoAtiva(db, dbRegisto.IdAluno, dbRegisto.AnoLetivo, userandip);
                        // Inserts the new row using the combined user and ip string as the audit
                        // value.
                        db.Save(dbRegisto, userandip);
                        transacao.Commit();
                    }
                    catch (Exception)
                    {
                        // Any failure rolls back and returns a generic message; the exception
                        // detail is not kept.
                        transacao.Rollback();
                        return ValidationResult.NotValidResult("Não foi possível gravar os dados");
                    }
                }
            }

            return ValidationResult.ValidResult();
        }

        /// <summary>
        /// Returns the student's active authorization, or a blank one for that student and year,
        /// and always fills TemMyBrivozaID and CanUsarBicas.
        /// </summary>
        public static MyBrivozaDTOAutorizacao GetRegistoAtivoByAlunoOrEmpty(int idAluno, int anoLetivo)
        {
            var dbRegisto = ConvertFromModel(GetRegistoDBAtivoByAluno(idAluno, anoLetivo));
            if (dbRegisto == null)
            {
                dbRegisto = new MyBrivozaDTOAutorizacao { IdAluno = idAluno, AnoLetivo = anoLetivo };
            }

            dbRegisto.TemMyBrivozaID = TemMyBrivozaID(CartaoEscolarTipoEntidade.Aluno, idAluno);

            var idade = new InovarServices.GLOBAL_.UtilService().CalculaIdade(idAluno, DateTime.Now.Date);
            // Age is calculated at today's date: a student aged 13 gets false, one aged 14 or more
            // gets true.
            dbRegisto.CanUsarBicas = (idade >= 14);

            return dbRegisto;
        }

        /// <summary>
        /// Shares one connection across all rows and hands each row's ExternalID and MyBrivozaID to
        /// the student helper for matching and writing.
        /// </summary>
        public static void UpdateBuscasBicasFromSige(int anoLEtivo, List<ApiSigeBrivozaMobiBrivoza> users, string user)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                foreach (var dto in users)
                {
                    MyBrivozaServiceAlunos.UpdateBuscasBicas(db, anoLEtivo, dto.ExternalID, dto.MyBrivozaID, dto.Buscas, dto.Bicas, user);
                }
            }
        }

        /// <summary>
        /// Works as an upsert on the active row. A scalar Id of 0 means no active row exists, so a
        /// new row is inserted; otherwise only the four columns of the active row are updated. Both
        /// acceptance flags are set to true here, whereas SaveAutorizacao requires the user to
        /// accept them.
        /// </summary>
        public static void UpdateBuscasBicas(int idAluno, bool buscas, bool bicas, System.Data.IDbConnection db, int anoLetivo, string user)
        {
            if (db.GetScalar<MyBrivozaAutorizacao, int>(x => x.Id, w => w.IdAluno == idAluno && w.AnoLetivo == anoLetivo && w.DeletedOn == null) == 0)
            {
                var save = new MyBrivozaAutorizacao
                {
                    IdAluno = idAluno,
                    AnoLetivo = anoLetivo,
                    Buscas = buscas,
                    Bicas = bicas,
                    AceitaResponsabilidade = true,
                    AceitaTermosCondicoes = true
                };
                db.Save(save, user);
            }
            else
            {
                var save = new MyBrivozaAutorizacao { Buscas = buscas, Bicas = bicas, AceitaResponsabilidade = true, AceitaTermosCondicoes = true };
                db.UpdateOnly(save, f => new { f.Buscas, f.Bicas, f.AceitaResponsabilidade, f.AceitaTermosCondicoes }, w => w.IdAluno == idAluno && w.AnoLetivo == anoLetivo && w.DeletedOn == null);
            }
        }

        /// <summary>
        /// Returns active rows for the listed students in one year; db.Select fills a list before
        /// the connection is disposed.
        /// </summary>
        public static IEnumerable<MyBrivozaAutorizacao> GetModelsAtivosFromDB(List<int> idsAlunos, int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Select<MyBrivozaAutorizacao>(x => idsAlunos.Contains(x.IdAluno) && x.AnoLetivo == anoLetivo && x.DeletedOn == null);
            }
        }

        /// <summary>
        /// Opens its own connection; the overload below takes the caller's connection so the read
        /// can run inside an open transaction.
        /// </summary>
        private static MyBrivozaAutorizacao GetRegistoDBAtivoByAluno(int idAluno, int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return GetRegistoDBAtivoByAluno(idAluno, anoLetivo, db);
            }
        }

        private static MyBrivozaAutorizacao GetRegistoDBAtivoByAluno(int idAluno, int anoLetivo, System.Data.IDbConnection db)
        {
            // Returns the first active row found, or null when there is none.
            return db.FirstOrDefault<MyBrivozaAutorizacao>(x => x.IdAluno == idAluno && x.AnoLetivo == anoLetivo && x.DeletedOn == null);
        }

        /// <summary>
        /// Copies the same seven fields as ConvertToModel; a null model gives null, which
        /// GetRegistoAtivoByAlunoOrEmpty replaces with a blank DTO.
        /// </summary>
        private static MyBrivozaDTOAutorizacao ConvertFromModel(MyBrivozaAutorizacao model)
        {
            if (model == null)
            {
                return null;
            }

            return new MyBrivozaDTOAutorizacao
            {
                Id = model.Id,
                IdAluno = model.IdAluno,
                AnoLetivo = model.AnoLetivo,
                AceitaResponsabilidade = model.AceitaResponsabilidade,
                AceitaTermosCondicoes = model.AceitaTermosCondicoes,
                Bicas = model.Bicas,
                Buscas = model.Buscas
            };
        }

        /// <summary>
        /// A null DTO gives null; Id is copied, so the model keeps the DTO's identity.
        /// </summary>
        private static MyBrivozaAutorizacao ConvertToModel(MyBrivozaDTOAutorizacao dto)
        {
            if (dto == null)
            {
                return null;
            }

            return new MyBrivozaAutorizacao
            {
                Id = dto.Id,
                IdAluno = dto.IdAluno,
                AnoLetivo = dto.AnoLetivo,
                AceitaResponsabilidade = dto.AceitaResponsabilidade,
                AceitaTermosCondicoes = dto.AceitaTermosCondicoes,
                Bicas = dto.Bicas,
                Buscas = dto.Buscas
            };
        }
    }
}
