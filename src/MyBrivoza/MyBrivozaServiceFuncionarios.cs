/*
 * Collects active teaching and non-teaching staff from the personnel tables and turns them into
 * MyBrivoza card request objects. GetFuncionarios lists teachers for a school year and other staff
 * for a civil year, then attaches each person's stored MyBrivoza id and latest request state.
 * BuildObjectosApi reads the same staff rows again and filters them by request type against
 * whether an id is already stored. It then maps personal, document, address and photo data into
 * API objects. UpdateMyBrivozaId_BD writes the returned ids back to the personnel table and
 * records a per-log error message instead of stopping.
 */
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.Models;
using InovarDal.DALMISI;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.Pessoal;
using System;
using System.Collections.Generic;
using System.Linq;
using DALPESSOAL = InovarDal.DALPESSOAL;
using ImagensService = InovarServices.Pessoal.ImagensService;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaServiceFuncionarios : MyBrivozaServiceBase
    {
        /// <summary>
        /// Rows of GetBaseQuery are mapped onto this type. In the year queries, Docente holds "S"
        /// for teachers and "N" for other staff.
        /// </summary>
        private class DadosPessoal
        {
            // Pessoal
            public int Pk_Pessoal { get; set; }
            public int Numproc { get; set; }
            public string Nome { get; set; }
            public string Sexo { get; set; }
            public DateTime Data_Nas { get; set; }
            public string Morada { get; set; }
            public string Telef { get; set; }
            public string Email { get; set; }
            public string TelemovelInstitucional { get; set; }
            public string EmailInstitucional { get; set; }
            public string NumeroIdentificacao { get; set; }
            public int Id_CodPostal { get; set; }
            public DateTime Data_Val { get; set; }
            public string Docente { get; set; }
            /// <summary>
            /// Turned into the NIF text with ToString; null becomes an empty string in both
            /// builders.
            /// </summary>
            public double? Cf { get; set; }
            public int CodTipoIdentificacao { get; set; }
            public string Nacionalidade { get; set; }
            public string MyBrivozaID { get; set; }

            /// <summary>
            /// Data_Emi and Data_Val are used only when their year is after 1900; earlier dates
            /// count as unset.
            /// </summary>
            public DateTime Data_Emi { get; set; }
        }

        /// <summary>
        /// Returns an empty list when no staff are found. Passes verificaFoto as true, so each
        /// entry's TemFoto is filled.
        /// </summary>
        public static List<MyBrivozaDTOAlunoSimples> GetFuncionarios(int anoletivo, int anoCivil)
        {
            List<MyBrivozaDTOAlunoSimples> funcionarios = new List<MyBrivozaDTOAlunoSimples>();
            List<galnevex.Integrations.CartoesEscolares.CartaoEscolarEntidadeSimples> users = GetUsersToSend(anoletivo, anoCivil, null, true);

            if (users == null || !users.Any())
            {
                return funcionarios;
            }

            // Distinct keeps repeated people from repeating ids in the lookups below.
            var ids = users.Select(x => x.IdEntidade).Distinct().ToList();

            CartaoEscolarTipoEntidade[] entidadesFiltro = new CartaoEscolarTipoEntidade[]
            {
                CartaoEscolarTipoEntidade.Funcionario
                , CartaoEscolarTipoEntidade.Docente
            };

            var tiposEntidade = entidadesFiltro.ToList();

            var myBrivozaIDs = GetMyBrivozaIds(ids);
            var ultimosPedidos = MyBrivozaLogService.GetPedidoMaisRecentePorEntidades(tiposEntidade, ids);

            foreach (var item in users)
            {
                var dto = MyBrivozaDTOAlunoSimples.FromDTO(item);
                dto.MyBrivozaID = myBrivozaIDs.Try(item.IdEntidade, "");

                // Only people with a logged request get EstadoUltimoPedido; the rest keep the
                // DTO's default.
                if (ultimosPedidos.ContainsKey(dto.IdEntidade))
                {
                    dto.EstadoUltimoPedido = ultimosPedidos[dto.IdEntidade];
                }

                // Every staff entry gets both flags set to true, matching what BuildObjectosApi
                // sends.
                dto.Bicas = true;
                dto.Buscas = true;

                funcionarios.Add(dto);
            }

            return funcionarios;
        }

        internal static CartaoEscolarEntidadeSimples GetUserToSend(int idEntidade)
        {
            return GetDocenteNaoDocenteSimples(idEntidade);
        }

        /// <summary>
        /// A non-empty id list takes precedence and ignores the years and verificaFoto. A null or
        /// empty list falls back to all active staff for the given years.
        /// </summary>
        internal static List<CartaoEscolarEntidadeSimples> GetUsersToSend(int anoletivo, int anoCivil, List<int> idsEntidades = null, bool verificaFoto = false)
        {
            if (idsEntidades != null && idsEntidades.Any())
            {
                return GetDocentesNaoDocentesSimples(idsEntidades);
            }

            return GetDocentesNaoDocentesSimples(anoletivo, anoCivil, verificaFoto);
        }

        /// <summary>
        /// Null or empty input returns an empty dictionary without querying, so no empty IN clause
        /// is built. The result is keyed by Pk_Pessoal.
        /// </summary>
        internal static Dictionary<int, string> GetMyBrivozaIds(IEnumerable<int> idsEntidades)
        {
            if (idsEntidades == null || !idsEntidades.Any())
            {
                return new Dictionary<int, string>();
            }

            return DALPESSOAL.DB.Select(DALPESSOAL.Pessoal.Columns.Pk_Pessoal, DALPESSOAL.Pessoal.Columns.MyBrivozaID)
                .From(DALPESSOAL.Pessoal.Schema)
                .Where(DALPESSOAL.Pessoal.Columns.Pk_Pessoal)
                .In(idsEntidades)
                .ExecuteDataSet().Tables[0]
                .ToDictionary<int, string>(DALPESSOAL.Pessoal.Columns.Pk_Pessoal, DALPESSOAL.Pessoal.Columns.MyBrivozaID);
        }

        /// <summary>
        /// A blank or whitespace-only stored id counts as having no id.
        /// </summary>
        internal static bool TemMyBrivozaID(int idEntidade)
        {
            return !string.IsNullOrWhiteSpace(GetMyBrivozaID(idEntidade));
        }

        internal static string GetMyBrivozaID(int idEntidade)
        {
            // Reads only the id column of the row whose Pk_Pessoal matches.
            return DALPESSOAL.DB.Select(DALPESSOAL.Pessoal.Columns.MyBrivozaID)
                .From(DALPESSOAL.Pessoal.Schema)
                .Where(DALPESSOAL.Pessoal.Columns.Pk_Pessoal).IsEqualTo(idEntidade)
                .ExecuteScalar<string>();
        }

        /// <summary>
        /// Returns an empty list when there are no staff or when the school NIF has no MyBrivoza
        /// code. Staff not found among the active rows for the given years are skipped.
        /// </summary>
        internal static List<MyBrivozaApiAluno> BuildObjectosApi(string nifEscola, int anoletivo, int anoCivil, List<MyBrivozaDTOAlunoSimples> funcionarios, MyBrivozaApiRequestType tipoPedido, bool forcarTipoPedido = false)
        {
            var objectos = new List<MyBrivozaApiAluno>();

            if (funcionarios == null || !funcionarios.Any())
            {
                return new List<MyBrivozaApiAluno>();
            }

            var deliveryId = MyBrivozaEscolas.GetCodigoMyBrivoza(nifEscola);

            if (!deliveryId.HasValue)
            {
                return objectos;
            }

            // GetDados joins two queries, so the same person may come back more than once.
            // Grouping by Pk_Pessoal and keeping the first row stops ToDictionary from failing on
            // a duplicate key.
            var dados = GetDados(anoletivo, anoCivil).GroupBy(x => x.Pk_Pessoal).ToDictionary(x => x.Key, z => z.First());

            // Loads all needed postal codes in one lookup keyed by Id_CodPostal, instead of one
            // query per person.
            var hashCodigoPostal = UtilService.HashCodigoPostal(dados.Values.Select(x => x.Id_CodPostal));

            foreach (var funcionario in funcionarios)
            {
                int idPessoal = funcionario.IdEntidade;

                if (!dados.ContainsKey(idPessoal))
                {
                    continue;
                }

                var pessoal = dados[idPessoal];

                // Docente maps to the teacher card type; any other entity type maps to the staff
                // card type.
                var tipoEntidadeC = funcionario.TipoEntidade == CartaoEscolarTipoEntidade.Docente ? (int)MyBrivozaApiCardEntityType.Docente : (int)MyBrivozaApiCardEntityType.Funcionario;

                var objC = new MyBrivozaApiAluno();

                objC.IdEntidade = idPessoal;
                objC.CardEntityTypeID = tipoEntidadeC; // 2 - Funcionário; 3 - Docente
                objC.ProcessNumber = funcionario.Processo;
                objC.NameOnCard = "";

                objC.BrivozaID = pessoal.MyBrivozaID;

                // Unless forcarTipoPedido is set, requests are filtered by stored id. A new-card
                // request skips people who already have an id. Data updates and second copies skip
                // people without one. For example, PedirCartao with BrivozaID "abc" skips that
                // person. Other request types are never filtered.
                if (!forcarTipoPedido)
                {
                    if (tipoPedido == MyBrivozaApiRequestType.PedirCartao)
                    {
                        if (!string.IsNullOrWhiteSpace(objC.BrivozaID))
                        {
                            continue;
                        }
                    }
                    else if ((tipoPedido == MyBrivozaApiRequestType.AtualizacaoDados || tipoPedido == MyBrivozaApiRequestType.SegundaVia) && string.IsNullOrWhiteSpace(objC.BrivozaID))
                    {
                        continue;
                    }
                }
                
                objC.RequestTypeID = (int)tipoPedido;
                // Empty when Cf is null.
                objC.NIF = pessoal.Cf.HasValue ? pessoal.Cf.ToString() : "";
                objC.PhoneNumber = pessoal.TelemovelInstitucional;
                objC.DeliveryLocalTypeID = deliveryId.Value;


                // A blank sex defaults to Masculino. Only "F", trimmed and case-insensitive, gives
                // Feminino: " f " becomes Feminino and "X" becomes Masculino.
                if (string.IsNullOrWhiteSpace(pessoal.Sexo))
                {
                    objC.GenderTypeID = (int)MyBrivozaApiGenderType.Masculino;
                }
                else
                {
                    objC.GenderTypeID = (pessoal.Sexo.Trim().Equals("F", StringComparison.OrdinalIgnoreCase)) ? (int)MyBrivozaApiGenderType.Feminino : (int)MyBrivozaApiGenderType.Masculino;
                }

                objC.BirthDate = pessoal.Data_Nas;
                objC.EmailAddress = pessoal.EmailInstitucional;


                // Fetches the photo one person at a time, once per object built.
                objC.CardPhoto = GetFotoBase64(idPessoal);


                objC.Name = new MyBrivozaApiName();
                // The card name is left empty while the full name goes through SetNames.
                objC.Name.SetNames(pessoal.Nome);

                objC.IdentificationDocument = new MyBrivozaApiDocIdent();
                objC.IdentificationDocument.Number = pessoal.NumeroIdentificacao;
                // When GetTipoDocumentoBrivoza gives null, GetValueOrDefault makes TypeID 0.
                objC.IdentificationDocument.TypeID = (int)GetTipoDocumentoBrivoza(pessoal.CodTipoIdentificacao).GetValueOrDefault();

                // Dates at or before 1900 are treated as unset and are not sent.
                if (pessoal.Data_Val.Year > 1900)
                {
                    objC.IdentificationDocument.ExpiryDate = pessoal.Data_Val;
                }

                if (pessoal.Data_Emi.Year > 1900)
                {
                    objC.IdentificationDocument.IssueDate = pessoal.Data_Emi;
                }

                objC.Address = new MyBrivozaApiAddress();
                objC.Address.Street = pessoal.Morada;

                // When the postal code id is not in the lookup, the address carries only the
                // street.
                if (hashCodigoPostal.ContainsKey(pessoal.Id_CodPostal))
                {
                    var cp = hashCodigoPostal[pessoal.Id_CodPostal];

                    objC.Address.TownCouncil = cp.Localidade;
                    objC.Address.ZipCode = cp.Codigo.SafeTrim();
                    objC.Address.ZipCodeExtension = cp.CP3.SafeTrim();
                }

                objC.Bicas = true;
                objC.Buscas = true;

                objectos.Add(objC);
            }

            return objectos;
        }

        /// <summary>
        /// Updates each log independently. A failure stores the exception message on that log and
        /// the loop goes on to the next one. ModifiedOn is written as text in the format yyyyMMdd
        /// HH:mm:ss.fff.
        /// </summary>
        internal static void UpdateMyBrivozaId_BD(List<MyBrivozaResultLog> logs, string userAndIp)
        {
            foreach (var log in logs)
            {
                try
                {
                    DALPESSOAL.DB.Update<DALPESSOAL.Pessoal>()
                    .Set(DALPESSOAL.Pessoal.Columns.MyBrivozaID).EqualTo(log.MyBrivozaID)
                    .Set(DALPESSOAL.Pessoal.Columns.ModifiedBy).EqualTo(userAndIp)
                    .Set(DALPESSOAL.Pessoal.Columns.ModifiedOn).EqualTo(DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff"))
                    .Where(DALPESSOAL.Pessoal.Columns.Pk_Pessoal).IsEqualTo(log.IdEntidade)
                    .Execute();
                }
                catch (Exception ex)
                {
                    log.ErroInovar = ex.Message;
                }
            }
        }

        private static string GetFotoBase64(int idEntidade)
        {
            return new ImagensService().GetFotoPessoalAsBase64(idEntidade);
        }

        private static List<CartaoEscolarEntidadeSimples> GetDocentesNaoDocentesSimples(int anoLetivo, int anoCivil, bool verificaTemFoto)
        {
            var dados = GetDados(anoLetivo, anoCivil);

            return BuildDtos(dados, verificaTemFoto);
        }

        private static List<CartaoEscolarEntidadeSimples> GetDocentesNaoDocentesSimples(List<int> idsEntidades)
        {
            var dados = GetDados(idsEntidades);

            return BuildDtos(dados, false);
        }

        private static CartaoEscolarEntidadeSimples GetDocenteNaoDocenteSimples(int idEntidade)
        {
            return GetDocentesNaoDocentesSimples(new List<int> { idEntidade }).FirstOrDefault();
        }

        /// <summary>
        /// When verificaTemFoto is set, the ids that have photos are fetched in one call, and
        /// TemFoto is set from that list. Otherwise TemFoto keeps its default.
        /// </summary>
        private static List<CartaoEscolarEntidadeSimples> BuildDtos(List<DadosPessoal> dados, bool verificaTemFoto)
        {
            var lista = new List<CartaoEscolarEntidadeSimples>();

            var listaIds = dados.Select(x => x.Pk_Pessoal).Distinct().ToList();
            var listaIdsComFoto = new List<int>();

            if (verificaTemFoto)
            {
                listaIdsComFoto = ImagensService.IdsPessoalComFotos(listaIds);
            }

            foreach (var row in dados)
            {
                var dto = new CartaoEscolarEntidadeSimples();

                // Docente "S" or "s" gives Docente. A null, blank or any other value gives
                // Funcionario.
                dto.TipoEntidade = !string.IsNullOrWhiteSpace(row.Docente) && row.Docente.ToUpper() == "S" ? CartaoEscolarTipoEntidade.Docente : CartaoEscolarTipoEntidade.Funcionario;
                dto.IdEntidade = row.Pk_Pessoal;
                dto.Nome = row.Nome;
                dto.Processo = row.Numproc;
                dto.NIF = row.Cf.HasValue ? row.Cf.ToString() : "";

                dto.TipoIdent = row.CodTipoIdentificacao;
                dto.DocIdent = row.NumeroIdentificacao;

                var valDate = row.Data_Val;

                // A validity date at or before 1900 is treated as unset, so ValidadeIdent stays
                // unassigned.
                if (valDate.Year > 1900)
                {
                    dto.ValidadeIdent = valDate;
                }

                dto.EmailInstitucional = row.EmailInstitucional;
                dto.Email = row.Email;
                dto.Tlf = row.TelemovelInstitucional;

                if (verificaTemFoto)
                {
                    dto.TemFoto = listaIdsComFoto.Contains(row.Pk_Pessoal);
                }

                lista.Add(dto);
            }

            return lista;
        }

        /// <summary>
        /// Runs the same SQL twice: teachers with Docente "S" for anoLetivo, and non-teachers with
        /// Docente "N" for anoCivil. Both runs keep only active, non-deleted people with a
        /// service-time row for that year. The teacher rows come first in the returned list.
        /// </summary>
        private static List<DadosPessoal> GetDados(int anoLetivo, int anoCivil)
        {
            string qWHERE = GetBaseQuery() + " WHERE (" + DALPESSOAL.Pessoal.ActivoColumn.QualifiedName + " <> 0) AND (" + DALPESSOAL.Pessoal.DeletedColumn.QualifiedName + " = 0) AND (" + DALPESSOAL.PessoalTempoServico.AnoColumn.QualifiedName + " = @ano)  AND (" + DALPESSOAL.Pessoal.DocenteColumn.QualifiedName + " = @tipo) ";

            var docentes = SQL.Q(BdItem.InovarDAL, qWHERE, SQL.Parameter("ano", anoLetivo), SQL.Parameter("tipo", "S")).ToTypedList<DadosPessoal>();

            var naoDocentes = SQL.Q(BdItem.InovarDAL, qWHERE, SQL.Parameter("ano", anoCivil), SQL.Parameter("tipo", "N")).ToTypedList<DadosPessoal>();

            return docentes.Concat(naoDocentes).ToList();
        }

        private static List<DadosPessoal> GetDados(List<int> ids)
        {
            // The ids are written straight into the IN clause as CSV, and no active or year filter
            // applies. In this class it is only called with non-empty lists: one id from
            // GetDocenteNaoDocenteSimples, or a list checked with Any in GetUsersToSend.
            string qWHERE = GetBaseQuery() + " WHERE " + DALPESSOAL.Pessoal.Pk_PessoalColumn.QualifiedName + "IN (" + ids.ToCsv() + ")";

            return SQL.Q(BdItem.InovarDAL, qWHERE, SQL.EmptyParam).ToTypedList<DadosPessoal>();
        }

        private static DadosPessoal GetDados(int idEntidade)
        {
            // The id is passed as a parameter. The method returns the first matching row, or null
            // when there is none.
            string qWHERE = GetBaseQuery() + " WHERE " + DALPESSOAL.Pessoal.Pk_PessoalColumn.QualifiedName + " = @id ";

            var lista = SQL.Q(BdItem.InovarDAL, qWHERE, SQL.Parameter("id", idEntidade)).ToTypedList<DadosPessoal>();

            return lista.FirstOrDefault();
        }

        /// <summary>
        /// DISTINCT removes repeats caused by several service-time rows, since none of that table's
        /// columns are selected. The INNER JOIN leaves out people with no service-time rows. The
        /// LEFT JOINs keep people without a nationality or identification type. The type code is
        /// aliased CodTipoIdentificacao to match the DadosPessoal property.
        /// </summary>
        private static string GetBaseQuery()
        {
            return @"SELECT Distinct " + DALPESSOAL.Pessoal.Pk_PessoalColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.MyBrivozaIDColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.ModifiedOnColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.NumprocColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.NomeColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.SexoColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.Data_NasColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.MoradaColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.TelefColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.TelemovelInstitucionalColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.EmailInstitucionalColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.NumeroIdentificacaoColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.Id_CodPostalColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.Data_EmiColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.Data_ValColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.DocenteColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.CfColumn.QualifiedName + ", " +
                DALPESSOAL.Me_Nacionalidade.NacionalidadeColumn.QualifiedName + ", " +
                DALPESSOAL.Pessoal.Columns.Fk_TabelaUtilizadores + ", " +
                DALPESSOAL.Me_TipoIdentificacao.CodColumn.QualifiedName + " CodTipoIdentificacao FROM " + DALPESSOAL.Tables.Pessoal + " INNER JOIN " + DALPESSOAL.Tables.PessoalTempoServico + " ON " + DALPESSOAL.Pessoal.Pk_PessoalColumn.QualifiedName + " = " + DALPESSOAL.PessoalTempoServico.Fk_PessoalColumn.QualifiedName + " LEFT OUTER JOIN " + DALPESSOAL.Tables.Me_Nacionalidade + " ON " + DALPESSOAL.Pessoal.NacionalidadeColumn.QualifiedName + " = " + DALPESSOAL.Me_Nacionalidade.Pk_NacionalidadeColumn.QualifiedName +
                " LEFT OUTER JOIN " + DALPESSOAL.Tables.Me_TipoIdentificacao + " ON " + DALPESSOAL.Pessoal.Fk_TipoIdentificacaoColumn.QualifiedName + " = " + DALPESSOAL.Me_TipoIdentificacao.Pk_Me_TipoIdentificacaoColumn.QualifiedName;
        }
    }
}
