/*
 * Gathers student data for the MyBrivoza card integration. It lists a class's students with their
 * MyBrivoza ID, latest request state and Bicas/Buscas authorizations, reads and saves the
 * MyBrivozaID column of IdentAluno, and builds the API request objects. GetAlunosTurma and
 * BuildObjectosApi first load everything in bulk by distinct student id, then fill each item from
 * dictionaries keyed by IdEntidade. BuildObjectosApi takes the delivery code from MyBrivozaEscolas
 * and the document type from the base class, and skips students depending on whether they already
 * hold a MyBrivoza ID.
 */
using galnevex.Integrations.CartoesEscolares;
using InovarDal;
using InovarDal.DALIDENT;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaServiceAlunos : MyBrivozaServiceBase
    {
        /// <summary>
        /// Wraps the id in a one-item list and returns the first match, or the type's default when
        /// GetAlunos finds nothing.
        /// </summary>
        internal static CartaoEscolarEntidadeSimples GetUserToSend(int anoletivo, int idAluno)
        {
            var all = CartaoEscolarDataServiceAlunos.GetAlunos(anoletivo, new List<int>() { idAluno });
            return all.FirstOrDefault();
        }

        internal static List<CartaoEscolarEntidadeSimples> GetUsersToSend(int anoletivo, List<int> idsAlunos)
        {
            return CartaoEscolarDataServiceAlunos.GetAlunos(anoletivo, idsAlunos);
        }

        public static List<MyBrivozaDTOAlunoSimples> GetAlunosTurma(int anoletivo, AppItem app, int idTurma, string nomeTurma)
        {
            var result = new List<MyBrivozaDTOAlunoSimples>();

            var all = CartaoEscolarDataServiceAlunos.GetAlunos(app, idTurma, nomeTurma, true);
            if (all == null || !all.Any())
                return result;

            // Duplicate rows for the same student collapse here, so each bulk query below receives
            // every id once.
            var ids = all.Select(x => x.IdEntidade).Distinct().ToList();
            var myBrivozaIds = GetMyBrivozaIds(ids);
            // When a student has several active authorization rows, GroupBy plus First keeps only
            // the first one in the order the query returns them.
            var autorizacoes = MyBrivozaService.GetModelsAtivosFromDB(ids, anoletivo).GroupBy(x => x.IdAluno).ToDictionary(x => x.Key, z => z.First());
            var ultimosPedidos = MyBrivozaLogService.GetPedidoMaisRecentePorEntidades(new[] { CartaoEscolarTipoEntidade.Aluno }.ToList(), ids);
            foreach (var u in all)
            {
                var p = MyBrivozaDTOAlunoSimples.FromDTO(u);
                // Passes "" as the fallback for students with no entry in the ID dictionary.
                p.MyBrivozaID = myBrivozaIds.Try(u.IdEntidade, "");

                if (ultimosPedidos.ContainsKey(p.IdEntidade))
                    p.EstadoUltimoPedido = ultimosPedidos[p.IdEntidade];

                // Students without an active authorization keep whatever Bicas and Buscas values
                // FromDTO gave them.
                if (autorizacoes.ContainsKey(p.IdEntidade))
                {
                    var autorizacao = autorizacoes[p.IdEntidade];
                    p.Bicas = autorizacao.Bicas;
                    p.Buscas = autorizacao.Buscas;
                }

                result.Add(p);
            }

            return result;
        }

        internal static Dictionary<int, string> GetMyBrivozaIds(IEnumerable<int> idsAlunos)
        {
            // A null or empty input returns an empty dictionary without touching the database.
            if (idsAlunos == null || !idsAlunos.Any())
                return new Dictionary<int, string>();

            return DB.Select(IdentAluno.Columns.Pk_IdentAluno, IdentAluno.Columns.MyBrivozaID)
            .From(IdentAluno.Schema)
            .Where(IdentAluno.Columns.Pk_IdentAluno).In(idsAlunos)
            .ExecuteDataSet().Tables[0].ToDictionary<int, string>(IdentAluno.Columns.Pk_IdentAluno, IdentAluno.Columns.MyBrivozaID);
        }

        internal static bool TemMyBrivozaID(int idAluno)
        {
            // Null, empty or whitespace-only stored values all count as having no ID.
            return !string.IsNullOrWhiteSpace(GetMyBrivozaID(idAluno));
        }

        internal static string GetMyBrivozaID(int idAluno)
        {
            return DB.Select(IdentAluno.Columns.MyBrivozaID)
            .From(IdentAluno.Schema)
            .Where(IdentAluno.Columns.Pk_IdentAluno).IsEqualTo(idAluno)
            .ExecuteScalar<string>();
        }

        /// <summary>
        /// Each key is matched against the NFiscal column, not the primary key, so keys are fiscal
        /// numbers. Entries whose key is 0 or whose value is blank are skipped, and each remaining
        /// entry issues its own UPDATE.
        /// </summary>
        internal static void UpdateMyBrivozaID(Dictionary<int, string> nifAlunosMybrivozaID, string user, string ip)
        {
            foreach (var nifA in nifAlunosMybrivozaID)
            {
                var idAluno = nifA.Key;
                var mybrivozaId = nifA.Value;
                if (idAluno != 0 && !string.IsNullOrWhiteSpace(mybrivozaId))
                    DB.Update<IdentAluno>().Set(IdentAluno.Columns.MyBrivozaID).EqualTo(mybrivozaId)
                    .Where(IdentAluno.Columns.NFiscal).IsEqualTo(idAluno).Execute();
            }
        }

        internal static void UpdateBuscasBicas(System.Data.IDbConnection db, int anoLetivo, string externalID, string myBrivozaID, bool buscas, bool bicas, string user)
        {
            int idAluno = 0;
            // externalID must parse as an int student id. For example, "123" becomes 123, while
            // "abc" returns before any write.
            if (!int.TryParse(externalID, out idAluno))
                return;

            // A blank myBrivozaID leaves the stored ID unchanged, but the Bicas/Buscas update
            // below still runs.
            if (!string.IsNullOrWhiteSpace(myBrivozaID))
            {
                //guarda no aluno o myBrivozaID, se este for diferente ele é atualizado, caso contrário fica igual
                DB.Update<IdentAluno>().Set(IdentAluno.Columns.MyBrivozaID).EqualTo(myBrivozaID)
                .Where(IdentAluno.Columns.Pk_IdentAluno).IsEqualTo(idAluno).Execute();
            }

            MyBrivozaService.UpdateBuscasBicas(idAluno, buscas, bicas, db, anoLetivo, user);
        }

        /// <summary>
        /// Turns the selected students into API request objects. The result is empty when the list
        /// is empty or the school has no MyBrivoza code.
        /// </summary>
        internal static List<MyBrivozaApiAluno> BuildObjectosApi(string nifEscola, int anoletivo, List<MyBrivozaDTOAlunoSimples> alunos, MyBrivozaApiRequestType tipoPedido, bool forcarTipoPedido = false)
        {
            var result = new List<MyBrivozaApiAluno>();
            if (alunos == null || !alunos.Any())
                return new List<MyBrivozaApiAluno>();

            // A school missing from the full table sends no students at all.
            var deliveryId = MyBrivozaEscolas.GetCodigoMyBrivoza(nifEscola);
            if (!deliveryId.HasValue)
                return result;

            var ids = alunos.Select(x => x.IdEntidade).Distinct().ToList();
            var autorizacoes = MyBrivozaService.GetModelsAtivosFromDB(ids, anoletivo).GroupBy(x => x.IdAluno).ToDictionary(x => x.Key, z => z.First());
            // Identity records and postal codes are each loaded once for the whole batch and then
            // read per student.
            var allAlunos = UtilService.DaIdentAlunos(ids);
            var cps = UtilService.HashCodigoPostal(allAlunos.Values.Select(x => x.Id_Codigo_Postal));
            foreach (var a in alunos)
            {
                var idEntidade = a.IdEntidade;

                // Students with no identity record are silently left out of the result.
                if (!allAlunos.ContainsKey(idEntidade))
                    continue;

                //aplica-se se estiver a editar o aluno
                var aluno = allAlunos[idEntidade];

                var api = new MyBrivozaApiAluno();
                api.IdEntidade = idEntidade;
                api.CardEntityTypeID = (int)MyBrivozaApiCardEntityType.Aluno;
                api.ProcessNumber = a.Processo;
                api.NameOnCard = "";
                api.BrivozaID = aluno.MyBrivozaID;

                //se estiver a forçar tipo de pedido é porque é sempre para mandar, não foi feita a verificação do ID. Não mudar
                if (!forcarTipoPedido)
                {
                    // Without forcing, a PedirCartao request skips students who already have an
                    // ID, and AtualizacaoDados or SegundaVia skip those who have none. Any other
                    // request type passes through, and forcing sends everyone.
                    if (tipoPedido == MyBrivozaApiRequestType.PedirCartao && !string.IsNullOrWhiteSpace(api.BrivozaID))
                        continue; //já existe brivozaID, tem de ser outro tipo de pedido
                    else if ((tipoPedido == MyBrivozaApiRequestType.AtualizacaoDados || tipoPedido == MyBrivozaApiRequestType.SegundaVia) && string.IsNullOrWhiteSpace(api.BrivozaID))
                        continue; // não existe brivozaID, tem de ser outro tipo de pedido
                }

                api.RequestTypeID = (int)tipoPedido;
                api.NIF = aluno.NFiscal.ToString();
                api.PhoneNumber = aluno.Telemovel;
                api.DeliveryLocalTypeID = deliveryId.Value;
                // Any Sexo value other than "F", including null or empty, is sent as Masculino.
                api.GenderTypeID = aluno.Sexo == "F" ? (int)MyBrivozaApiGenderType.Feminino : (int)MyBrivozaApiGenderType.Masculino;
                api.BirthDate = aluno.Nascimento;
                api.EmailAddress = aluno.EmailInstitucional;
                // Without an EE both parent contact fields become empty strings instead of null.
                api.ParentEmailAddress = a.EE != null ? a.EE.Email : "";
                api.ParentPhoneNumber = a.EE != null ? a.EE.Tlf : "";
                api.CardPhoto = GetFotoBase64(idEntidade);

                api.Name = new MyBrivozaApiName();
                api.Name.SetNames(aluno.Nome);

                api.IdentificationDocument = new MyBrivozaApiDocIdent();
                api.IdentificationDocument.Number = aluno.OutroDocIdent;
                // Outro and unmapped document types come back as null, and GetValueOrDefault turns
                // that into the enum's default, so TypeID is sent as 0.
                api.IdentificationDocument.TypeID = (int)GetTipoDocumentoBrivoza(aluno.Id_TipoDocIdent).GetValueOrDefault();
                api.IdentificationDocument.ExpiryDate = aluno.ValidadeDocIdent;
                // Dates in year 1900 or earlier, such as DateTime.MinValue, leave IssueDate unset.
                if (aluno.Data_Bi.Year > 1900)
                    api.IdentificationDocument.IssueDate = aluno.Data_Bi; //pediram para enviar mesmo que não tenha o código do BI que quem sabe o IGEFE manda

                api.Address = new MyBrivozaApiAddress();
                api.Address.Street = aluno.Residencia;
                // If the postal code id is not found, TownCouncil and both zip fields stay unset
                // while Street is still sent.
                if (cps.ContainsKey(aluno.Id_Codigo_Postal))
                {
                    var cp = cps[aluno.Id_Codigo_Postal];
                    api.Address.TownCouncil = cp.Localidade;
                    api.Address.ZipCode = cp.Codigo.SafeTrim();
                    api.Address.ZipCodeExtension = cp.CP3.SafeTrim();
                }

                // Without an active authorization, Bicas and Buscas keep the defaults of a new
                // MyBrivozaApiAluno.
                if (autorizacoes.ContainsKey(idEntidade))
                {
                    var autorizacao = autorizacoes[idEntidade];
                    api.Bicas = autorizacao.Bicas;
                    api.Buscas = autorizacao.Buscas;
                }

                result.Add(api);
            }

            return result;
        }

        private static string GetFotoBase64(int idAluno)
        {
            return new ImagensService().GetFotoAlunoAsBase64(idAluno);
        }
    }
}
