/*
 * Turns school student records into card requisition requests for the TML API, sends them one at a
 * time, stores each outcome as a TMLRequisicao row, and can export those outcomes to an Excel
 * sheet. SendAlunos creates an instance, which builds the API configuration and client, and
 * disposes it when done. The public Send calls BuildModels, which loads students, postal codes,
 * parishes and school data in bulk and maps them into request DTOs. The private Send then posts
 * each DTO, converts the reply with BuildResponse and inserts it with SaveToBD. The instance keeps
 * the configuration and the combined user/IP string used by these steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using galnevex.ExcelManager;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.Models;
using galnevex.Integrations.TML.ApiModels;
using galnevex.Integrations.TML.ApiModels.ApiResponses;
using galnevex.Integrations.TML.Models;
using InovarDal.DALIDENT;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarDal;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using Newtonsoft.Json;
using BD = InovarDal.DALMISI;
using UtilService = InovarServices.EnsinoBasico.UtilService;

namespace galnevex.Integrations.TML
{
    /// <summary>
    /// Each instance owns a TMLApiClient that is released in Dispose, so instances should live
    /// inside a using block, as SendAlunos does.
    /// </summary>
    public class ApiService : IDisposable
    {
        /// <summary>
        /// Used by GetFormatedDate for birth and document expiry dates, giving values such as
        /// 2010-01-01.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd";
        private TMLApiClient _apiClient;
        private TMLApiConfig _config;
        /// <summary>
        /// Set once in the constructor and passed as the audit identity to every database insert
        /// and log entry made by this instance.
        /// </summary>
        private string _userAndIp = "";
        private bool _apenasCamposObrigatorios = true;

        public ApiService(string nifEscola, string user, string ip)
        {
            // The combined user/IP value is computed once here instead of on each save.
            _userAndIp = UtilService.BuildBySubSonic(user, ip, 255);
            // The same configuration feeds the API client and supplies card, delivery, state,
            // entity and type values that BuildModels copies into every request.
            _config = TMLApiConfig.Prodution(nifEscola);
            _apiClient = new TMLApiClient(_config);
        }

        /// <summary>
        /// Static entry point that rejects an empty list before any client is created, then sends
        /// only the Aluno entity of each TMLAluno.
        /// </summary>
        public static ValidationResult<List<TMLRequisicao>> SendAlunos(string nifEscola, int anoLetivo, List<TMLAluno> alunos, string user, string ip, ProgressReporter progressReport)
        {
            if (alunos == null || !alunos.Any())
            {
                return ValidationResult<List<TMLRequisicao>>.NotValidResult("Não existem alunos a enviar.");
            }
            // The using block disposes the API client even when Send throws.
            using (var s = new ApiService(nifEscola, user, ip))
            {
                return s.Send(anoLetivo, alunos.Select(x => x.Aluno).ToList(), progressReport);
            }
        }

        /// <summary>
        /// The returned list can be shorter than the input, because BuildModels skips students that
        /// have no identity record.
        /// </summary>
        public ValidationResult<List<TMLRequisicao>> Send(int anoLetivo, List<CartaoEscolarEntidadeSimples> alunos, ProgressReporter progressReport)
        {
            var models = BuildModels( alunos);
            return Send(anoLetivo, models, progressReport);

        }
        /// <summary>
        /// Runs the per-student send loop over already built DTOs and returns one record per
        /// request, whether or not it failed.
        /// </summary>
        private ValidationResult<List<TMLRequisicao>> Send(int anoLetivo, List<RequisitionRequestDTO> alunos, ProgressReporter progressReport)
        {
            // Also catches the case where BuildModels dropped every student, so the batch ends
            // with a message instead of an empty success.
            if (alunos == null || !alunos.Any())
            {
                return ValidationResult<List<TMLRequisicao>>.NotValidResult("Não existem alunos a enviar.");
            }
            // The loop iterates over the list returned by Clone, and that list is checked again
            // for emptiness below.
            var requests = alunos.Clone();
            if (!requests.Any())
            {
                return ValidationResult<List<TMLRequisicao>>.NotValidResult("Não existem alunos a enviar.");
            }
            //reporta progresso
            if (progressReport == null)
            {
                progressReport = new ProgressReporter();
            }

            progressReport.ReportProgress(1, $"A processar dados de {requests.Count} alunos. Por favor aguarde...");
            // One GUID per call, in "N" format (32 hex digits without hyphens), handed to
            // BuildResponse for every student in this batch.
            var idPedido = Guid.NewGuid().ToString("N"); 
            var total = requests.Count;
            var i = 0;
            var list = new List<TMLRequisicao>();


            // Requests are sent sequentially. An API error does not stop the loop: it is recorded
            // in that student's record and the next student is processed.
            foreach (var request in requests)
            {
                i++;
                // i runs from 1 to total, so the third of ten students reports "A processar aluno
                // 3 de 10".
                progressReport.ReportProgress(i, total, $"A processar aluno {i} de {total}");


                var apiResponse = _apiClient.Requisitar(request);

                var obj = BuildResponse(anoLetivo, request, apiResponse,idPedido);
                list.Add(obj);

                // Each record is inserted right after its own API call, so records already
                // inserted stay in the database if a later iteration throws.
                SaveToBD( obj);
            }


            // The result is valid even when every API call failed. Callers must check Erro on each
            // item to find failures.
            return ValidationResult<List<TMLRequisicao>>.ValidResult(list);
        }
     
        /// <summary>
        /// Inserts one requisition record. An insert failure is caught and logged with the student
        /// id and exception text, so it does not abort the batch, and the record is still returned
        /// by Send.
        /// </summary>
        private void SaveToBD(TMLRequisicao toSave)
        {
            try
            {
                using (var db = DBFactory.OpenDbConnection())
                {
                   db.Insert(toSave,_userAndIp );
                }

            }
            catch (Exception ex)
            {
                Service.SaveLogGeral($"{toSave.IdAluno}-TML Erro a gravar log:{ex.ToString()}", _userAndIp, "");
            }
        }
        /// <summary>
        /// Always stores the serialized request and a local timestamp. When Error is set, Erro
        /// becomes true, the error is serialized and the description reads "Error - Cause".
        /// Otherwise Value is serialized. If both are null, neither response field is set.
        /// </summary>
        private TMLRequisicao BuildResponse(int anoLetivo, RequisitionRequestDTO requestObj, ApiResult<RequisitionResponseDTO> apiResponse, string idPedido)
        {
            var obj = new TMLRequisicao();
            obj.AnoLetivo = anoLetivo;
            obj.Data = DateTime.Now;
            obj.IdAluno = requestObj.GetIdAluno();

            obj.EnvioJson = JsonConvert.SerializeObject(requestObj);

            if (apiResponse.Error != null)
            {
                obj.Erro = true;
                obj.RespostaJson = JsonConvert.SerializeObject(apiResponse.Error);
                obj.ErroDescricao = $"{apiResponse.Error.Error} - {apiResponse.Error.Cause}";
            }
            else if (apiResponse.Value != null)
            {
                obj.RespostaJson = JsonConvert.SerializeObject(apiResponse.Value);
               
            }
            
            return obj;
        }
        /// <summary>
        /// Keeps only the first and last space-separated tokens, so "Maria de Sousa Exemplo"
        /// becomes "Maria Exemplo" and a single-word name is returned as is.
        /// </summary>
        private string GetCardName(string name)
        {
            var full = name.Split(' ');
            if (full.Length == 0)
            {
                return name;
            }
            if (full.Length == 1)
            {
                return full[0];
            }
            return full[0] + " " + full[full.Length - 1];
        }
        /// <summary>
        /// Prefers the institutional email. The personal one is used whenever the institutional one
        /// is blank, even if the personal one is blank too.
        /// </summary>
        private string GetEmailAluno(string emailInst, string emailPessoal)
        {
            if (string.IsNullOrWhiteSpace(emailInst))
            {
                return emailPessoal;
            }
            return emailInst;
        }

        /// <summary>
        /// Loads everything in bulk before the loop, so lookups per student hit dictionaries rather
        /// than the database. Students whose id is not found in the identity data are skipped
        /// without notice.
        /// </summary>
        public List<RequisitionRequestDTO> BuildModels(List<CartaoEscolarEntidadeSimples> alunos)
        {
            List<RequisitionRequestDTO> list = new List<RequisitionRequestDTO>();
            var escola = new EscolaService().TryGetDadosEscola(1);
            
            var idsAlunos = alunos.Select(x => x.IdEntidade).ToList();
            // Keyed by entity id, which the loop below uses to match each input item to its
            // identity record.
            Dictionary<int, IdentAluno> hashAlunos = UtilService.DaIdentAlunos(idsAlunos);

            var ees = alunos.Where(x => x.EE != null).Select(x => x.EE).ToList();

            // Postal code ids from students, guardian records and the school are gathered so one
            // HashCodigoPostal call serves every address built below.
            var idsCodPostais = hashAlunos.Values.Select(x => x.Id_Codigo_Postal)
                    .Concat(ees.Select(x => x.IdCodPostal)).ToList();
            idsCodPostais.Add(escola.Fk_CodigoPostal);
            var hashCodsPostais = UtilService.HashCodigoPostal(idsCodPostais);

            // Parish ids come from students and guardian records only. The school's parish and
            // municipality are loaded separately through the two objects below.
            var idsFreguesias = hashAlunos.Values.Select(x => x.Id_Freguesia_Residencia)
                    .Concat(ees.Select(x => x.IdFreguesia)).ToList();
            var hashFreguesias = GetHashDadosFreguesias(idsFreguesias);

            var concelho = new BD.Concelhos_Misi(escola.Fk_Concelho);
            var freguesia = new BD.Freguesias_Misi(escola.Fk_Freguesia);
            

            // A single Institution instance is built once and the same object is assigned to every
            // request.
            var inst = new Institution();
            inst.Name = escola.NomeImpressao;
            inst.Type = "_418";
            inst.Address = BuildAddress(escola.Morada, hashCodsPostais.Try(escola.Fk_CodigoPostal, null), freguesia.Freguesia, concelho.Concelho);

            foreach (var item in alunos)
            {
                var alunoId = item.IdEntidade;
                // Skipped students produce no request, so output positions do not line up with the
                // input. The id travels with each request through SetIdAluno instead.
                if (!hashAlunos.ContainsKey(alunoId))
                {
                    continue;
                }
                var aluno = hashAlunos[alunoId];
                var nif = aluno.NFiscal;
                var req = new RequisitionRequestDTO();
                req.SetIdAluno(alunoId);
                req.Card = new Card();
                req.Card.CardholderName = GetCardName(aluno.Nome);
                // The customer type is derived by the configuration from the student's NIF.
                req.Card.CustomerType = _config.GetCustomerCardType(nif);
                req.Card.Type = _config.CardType;

                req.Customer = new Customer();
                req.Customer.Name = aluno.Nome;
                // A zero or negative NIF is sent as null instead of as a number.
                if (nif<=0)
                {
                    req.Customer.FiscalNumber = null;
                }
                else
                {
                    req.Customer.FiscalNumber = nif;
                }
                req.Customer.BirthDate = GetFormatedDate(aluno.Nascimento);
                req.Customer.Email = GetEmailAluno(aluno.EmailInstitucional, aluno.Email);
                req.Customer.Gender = aluno.Sexo;
                req.Customer.CellPhone = RemoveSpaces( aluno.Telemovel);

                // The student's process number, sent as a string, serves as the external customer
                // id.
                req.CustomerExternalId = aluno.NumeroProcesso.ToString();
                // The student's document uses its type, number and expiry date. No issue date is
                // supplied.
                req.Customer.IdDocument = BuildDocument(aluno.Id_TipoDocIdent, aluno.OutroDocIdent, aluno.ValidadeDocIdent, null);
                req.Customer.Telefone = RemoveSpaces( aluno.TELEFONE1);
                req.Customer.Photo = GetAndBuildPhoto(item.IdEntidade);
                // The customer address is built from the guardian record. When item.EE is null,
                // this returns an empty Address.
                req.Customer.Address = BuildAddress(item.EE, hashCodsPostais, hashFreguesias);

                // The legal representative object is always present. Its fields stay unset when
                // item.EE is null.
                req.Customer.LegalRepresentative = new LegalRepresentative();
                if (item.EE != null)
                {
                    req.Customer.LegalRepresentative.Name = item.EE.Nome;
                    req.Customer.LegalRepresentative.Email = item.EE.Email;
                    req.Customer.LegalRepresentative.Phone =RemoveSpaces( item.EE.Tlf);
                    req.Customer.LegalRepresentative.IdDocument = BuildDocument(item.EE.IdTipoDocIdent, item.EE.DocIdent, null, null);
                }

                req.Delivery = new Delivery();
                req.Delivery.Type = _config.DeliveryType;
                req.Delivery.EntityStation = _config.DeliveryEntityStation;

                req.State = _config.State;
                req.Entity = _config.Entity;
                req.Institution = inst;
                req.Type = _config.Type;

                // All consent flags are sent as false for every student.
                req.Consent = new Consent()
                {
                    ServiceInformation=false,
                    ProfileAnalysis=false,
                    Newsletter=false,
                    Surveys=false
                };

                list.Add(req);
            }

            return list;
        }

        /// <summary>
        /// Blank or null input becomes "". Otherwise only space characters are removed, so "912 345
        /// 678" becomes "912345678".
        /// </summary>
        private string RemoveSpaces(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }
            return s.Replace(" ", "");
        }

        /// <summary>
        /// Converts the stored integer type to TipoIdentificacaoEnum, which drives both the number
        /// cleanup and the API document type. The source is always "FORM".
        /// </summary>
        private IdDocument BuildDocument(int idTipoDoc, string number, DateTime? expDate, DateTime? issueDate)
        {
            var doc = new IdDocument();
            var docType = (TipoIdentificacaoEnum)idTipoDoc;

            doc.Number = TryGetBIFromCC(docType, number);

            doc.ExpirationDate = GetFormatedDate(expDate);
            doc.Source = "FORM";
            doc.Type = MapDocumentType(docType);

            return doc;
        }

        /// <summary>
        /// Null dates, and dates in or before year 1900, yield "" instead of a formatted value.
        /// </summary>
        private string GetFormatedDate(DateTime? date)
        {
            if (!date.HasValue)
            {
                return "";
            }
            if (date.Value.Year <= 1900)
            {
                return "";
            }
            return date.Value.ToString(DATE_FORMAT);
        }
        /// <summary>
        /// A null guardian record gives an empty Address. An unknown parish id falls back to an
        /// empty DadosFreguesia, leaving parish and city null. An unknown postal code id passes
        /// null, leaving locality and postal code unset.
        /// </summary>
        private Address BuildAddress(CartaoEscolarDadosEE ee, Dictionary<int, BD.T_Codigos_Postai> hashCPs, Dictionary<int, DadosFreguesia> hashfreguesias)
        {
            if (ee == null)
            {
                return new Address();
            }
            var d = hashfreguesias.Try(ee.IdFreguesia, new DadosFreguesia());
            return BuildAddress(ee.Residencia, hashCPs.Try(ee.IdCodPostal, null), d.Freguesia, d.Concelho);
        }
        /// <summary>
        /// Uses the same dictionary lookups as the guardian overload, keyed by the student's
        /// residence parish and postal code.
        /// </summary>
        private Address BuildAddress(IdentAluno al, Dictionary<int, BD.T_Codigos_Postai> hashCPs, Dictionary<int, DadosFreguesia> hashfreguesias)
        {
            
            var d = hashfreguesias.Try(al.Id_Freguesia_Residencia, new DadosFreguesia());
            return BuildAddress(al.Residencia, hashCPs.Try(al.Id_Codigo_Postal, null), d.Concelho, d.Freguesia);
        }
        /// <summary>
        /// County and District are fixed to "Portugal" and "Lisboa", and floor and number are
        /// blank. Locality and postal code are filled only when a postal code record exists, joined
        /// as Codigo-CP3, e.g. 2780 and 123 give "2780-123".
        /// </summary>
        private Address BuildAddress(string street, BD.T_Codigos_Postai cp, string parish, string city)
        {
            var address = new Address();
            address.City = city;
            address.County = "Portugal";
            address.District = "Lisboa";
            address.FloorLetter = "";
            address.FloorNumber = "";
            address.Number = "";
            address.Parish = parish;
            address.Street = street;
            if (cp != null)
            {
                address.Locality = cp.Localidade;
                address.PostalCode = $"{cp.Codigo}-{cp.CP3}";
            }
            
            return address;
        }

        /// <summary>
        /// Photo data comes from the image service as a base64 string for the student. Every other
        /// photo field is a fixed value.
        /// </summary>
        private Photo GetAndBuildPhoto(int idAluno)
        {
            var p = new Photo();
            p.Data = new ImagensService().GetFotoAlunoAsBase64(idAluno);
            p.Description = "fotografia do customer";
            p.Format = "JPEG";
            p.Source = "ATTACH";
            p.State = "PENDING";
            p.Type = "PHOTO";
            return p;
        }

        /// <summary>
        /// CartaoCidadao, NaoPreenchido and any unlisted value all map to an empty type string.
        /// Only CartaoCidadaoNovo maps to "CITIZEN_CARD".
        /// </summary>
        private string MapDocumentType(TipoIdentificacaoEnum tipoDoc)
        {
            switch (tipoDoc)
            {
                case TipoIdentificacaoEnum.BI:
                    return "ID_CARD";
                case TipoIdentificacaoEnum.CartaoCidadao:
                    return "";
                case TipoIdentificacaoEnum.Passaporte:
                    return "PASSPORT";
                case TipoIdentificacaoEnum.TituloResidencia:
                    return "RESIDENCE_PERMIT";
                case TipoIdentificacaoEnum.CartaoCidadaoNovo:
                    return "CITIZEN_CARD";
                case TipoIdentificacaoEnum.NaoPreenchido:
                default:
                    return "";
            }

        }

        /// <summary>
        /// Blank input, including null, is returned unchanged. For CartaoCidadaoNovo, spaces are
        /// removed and, at 12 or more characters, the last four are dropped: "12345678 9 ZZ1"
        /// becomes "123456789ZZ1" (12 chars) and then "12345678". Shorter values are returned
        /// cleaned. Other types only lose their spaces.
        /// </summary>
        private string TryGetBIFromCC(TipoIdentificacaoEnum tipoDoc, string docIdent)
        {
            if (string.IsNullOrWhiteSpace(docIdent))
            {
                return docIdent;
            }

            if (tipoDoc == TipoIdentificacaoEnum.CartaoCidadaoNovo) //CC NOVO
            {
                var clean = RemoveSpaces(docIdent);
                if (clean.Length < 12)
                {
                    return clean;
                }
                return clean.Substring(0, clean.Length - 4);
            }
            return docIdent.Replace(" ", "");
        }

        /// <summary>
        /// Returns parish, municipality and district data keyed by parish id. An empty or null id
        /// list returns an empty dictionary without querying.
        /// </summary>
        private Dictionary<int, DadosFreguesia> GetHashDadosFreguesias(List<int> idsFregesias)
        {
            if (idsFregesias == null || !idsFregesias.Any())
            {
                return new Dictionary<int, DadosFreguesia>();
            }
            // Municipalities are matched by the first four characters of the parish code, and
            // districts by the first two of the municipality code. The integer ids are inlined as
            // a comma-separated list.
            var sql = $@"select PK_DistritosMISI IdDistrito, Distrito,  PK_ConcelhosMISI IdConcelho, Concelho,  PK_FreguesiasMISI IdFreguesia, Freguesia  from freguesias_MISI  join Concelhos_MISI on CodConc = LEFT(CodFreg,4)  join Distritos_MISI on CodDist = LEFT(CodConc,2)  Where Pk_FreguesiasMISI IN ({idsFregesias.ToCsv()})";
            var dt = InovarMais.Core.SQL.Q(BdItem.DB_MISI, sql, InovarMais.Core.SQL.EmptyParam);
            var list = dt.ToTypedList<DadosFreguesia>();
            if (list!=null && list.Any())
            {
                // Grouping by parish id keeps the first row per id, so duplicate join rows cannot
                // make ToDictionary throw on a repeated key.
                return list.GroupBy(x => x.IdFreguesia).ToDictionary(x=> x.Key,z=> z.First());
            }
            return new Dictionary<int, DadosFreguesia>();
        }
        /// <summary>
        /// Releases the API client. The null check keeps Dispose harmless when no client was
        /// created.
        /// </summary>
        public void Dispose()
        {
            if (_apiClient != null)
            {
                _apiClient.Dispose();
            }
        }

        /// <summary>
        /// Produces one sheet row per requisition record, in the order of result. Student columns
        /// are filled from the first TMLAluno with the same entity id and stay empty when none
        /// matches. "Erro" holds "Sim" only for failed records.
        /// </summary>
        public static System.IO.Stream BuildResultExcel(List<TMLAluno> als, List<TMLRequisicao> result)
        {
            var dtr = new DataTable();
            dtr.Columns.Add("Turma");
            dtr.Columns.Add("Processo");
            dtr.Columns.Add("NIF");
            dtr.Columns.Add("Nome");
            dtr.Columns.Add("Erro");
            dtr.Columns.Add("Erro Mensagem");

            // A lookup rather than a dictionary, so duplicate entity ids in als do not throw.
            var hashAls = als.ToLookup(x => x.Aluno.IdEntidade);

            foreach (var item in result)
            {
                var dr = dtr.NewRow();
                var al = hashAls[item.IdAluno].FirstOrDefault();
                if (al != null)
                {
                    dr["Turma"] = al.Aluno.NomeTurma;
                    dr["Processo"] = al.Aluno.Processo;
                    dr["Nome"] = al.Aluno.Nome;
                    dr["NIF"] = al.Aluno.NIF;
                }
                if (item.Erro)
                {
                    dr["Erro"] = "Sim";
                    dr["Erro Mensagem"] = item.ErroDescricao;
                }
                dtr.Rows.Add(dr);
            }

            using (var px = new PrettyXLSX())
            {
                px.AddShet(dtr, 31, 9, "TML", false);
                return px.AsStream();
            }
        }

      
        /// <summary>
        /// Row shape for the parish query. Property names match the SQL column aliases so
        /// ToTypedList can map them.
        /// </summary>
        class DadosFreguesia
        {
            public string Distrito { get; set; }
            public string Concelho { get; set; }
            public string Freguesia { get; set; }

            public int IdDistrito { get; set; }
            public int IdConcelho { get; set; }
            public int IdFreguesia { get; set; }
        }

        /// <summary>
        /// Overwrites the touched fields of every request with fixed sample values, changing the
        /// given list in place and returning that same list.
        /// </summary>
        private List<RequisitionRequestDTO> DummyFy(List<RequisitionRequestDTO> alunos)
        {
            foreach (var item in alunos)
            {
                item.Card.CardholderName = GetCardName("Maria de Sousa Exemplo");
                item.Card.CustomerType = 6204;

                item.Customer.Name = "Maria Sousa Exemplo";
                item.Customer.FiscalNumber = 123456789;
                item.Customer.BirthDate = "2010-01-01";
                item.Customer.Email = "aluno@escola.example";
                item.Customer.Gender = "F";
                item.Customer.IdDocument.Number = "12345678";
                item.Customer.Photo.Data = "/9j/4AAQSkZJRgABAQEASABIAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAB4AGQDASIAAhEBAxEB/8QAGwAAAgMBAQEAAAAAAAAAAAAABQYAAwQHAgH/xAA7EAACAQMDAQYEAwYFBQEAAAABAgMABBEFEiExBhNBUWFxIoGRoRQysQcVQlLB8CMzYnLRJDSC4fGi/8QAGQEAAgMBAAAAAAAAAAAAAAAAAQIAAwQF/8QAJhEAAgIBAwUAAQUAAAAAAAAAAAECEQMSITEEEyIyQVEzQmGBkf/aAAwDAQACEQMRAD8A4luJPPGPKoHHhnpzXxivxbVxjjFeRjx4z6U5Uizd6irAdxYgAAckeVZJruGL/MlUHy6n6Vr0a3udVWWW2RIraLlri4bag9sZJ/pQJQ5/s7tI1WXUbt1htleTdK7bQFRVXr7s1N0H7RtLE0drp9vNcopwZSe7X/xzyfc4rh7alc39vaWEkneWtuSIooxtDszE7j5k+Z6AU/dn47awtEfULuztogfyuQNx8hVGXI48Gzp8CnvLgbu2Ou6fqvZy7iuo57Nmtpu7eVN0e8bXQblyOWjA5x1rkaypIoZCpTqcedOU/azR72eS3tpVQnhXxhWz1BHQ0q6vYR2ty0tupgDde7OcHzA8R6H5eVDHld1JBy9Kq1Y3ZQCAMYyccE19HCY2g+PrWeR2ihWScr3LttSVPyq38h8jjkeBFWxOGjDK3U8bW6itKZiark9AgAZzmvbKFbGAR5g19V13oWIwTz0ycf0qyIA7nH5T1A5K80RbPKsgGGj3MOp3EVKrkjRHZWcHBIBBBqVCUCri6S3+HG5/JDnNYpbieSMiRyiHnap49/Wvr7UJbr5NijOlaFPJdQPfRbICDIYmJDuBjAI8ASQPYmkstSSBlvo1zJZfiTsgg27wZASWX+bHgvqcZ8M18vb+61NY9M0uGRbJPyQR5Jc+LN8+eelNGv8Ae6peR6Lpoaa5dt8u0cMw6D0A6+QwBWAfhdDuDp9rMJ5xxdSqcRrjkjPjjxP0GaVuuB4LVyD9Ohm0y7LSw7ZhjYrjI6Dp96aTeaXr8P4Yv+79TZcIJGBhlPlk9CfX70WsfwptI5ZlE8xGAqKW2A+HA4Pn9K1rpMFzlXsLgM3TMA/Q1lcnJ3R0IxjCNalRy660jE8lqyGG8jONp6MawTzX8YEUzzYU4Gc5GPD0p+7TaLd2duj3lndRR5PdTumREfIkE/AfI9PasWn3MNwSLqMF3Rkfd1EieB9xj5rmrVN1bRn7SbqLAFtdNJavDMGUTDEiEYwRyHA+p+te5LW9s0hlkjktzKvwSr+V/mOD7GjOrTLdd1JGRuQCSJsY4HUe4Io1pckN9aXOkXGDBIheA5/IRzge2QR8xTQnexXlxaVfIo294UZTcqDkZZwMqffyogDuVSm4Ank9B7cVkksrmKyiuriD/p5OO+TlQ2cEN5HIPWsaNJa8wZZPGLPHy8quTMzjfAXZMMwEoQA4wR/xUqq2u7aWINuGfHfIAR6EZqUwhnjdbK4KaeYbm9i+KW6fmC39F8z4bvkKaNF1FdUvbmdlChDHGmerfmJPp0HHpSldKI0WCOLurdDlYwc8+ZPifX6UW7Fvi7uY+MFo2+zikLDdosd4ouGjlaKWeOT4gwRhjcwAPh+YknPgKH6NYRwzp3FttjKsGlmUF2JHGB78+tbjrFppF+UvoJHt7lQAyHmP4B4eOc+deeysn47Ubu4mJKWqF1BOQCxIH0ANVylpVl2KGt6UaRbRXASK4uJpfi292gyT5+f6UVudPivZbbvdD1C6EEIhRtx5UdM7l60Lg1s2OrLd3Ol6g1pHu2yCPxPG7B9M/Wui9mu0mlaxtFjdo7qMvEwKuvup5qiWSS3o1xwY3tq3E2Xs7KSrab2a1KGQhl2vKmxsgjDcDjnmlLWbGfQtTeCdiXCKSxH8SjAb+h8xXfzqFsqs8k8SQhQwdmAB656+1c37Wa/ouqayn7sgk1eRbd4pPw6jYSSpXLtgcYP1oLI5fCdqMPu5zi5eReYMbHcOgJ/KTxz6Hoa96NeMt7brypSUIQeqg5XB9skfSr9Q0q8tniDWhtpJZCncO+U5GRhvI8/Shj7pr6ThlmdGB/3qMg58eARV0WiiSfAZj1W6itriwtLo2hE5beQDG+edj5HA59vOsTxMbh4Tbm2vU5a0/hcfzRHxHjt59M9KzWcrSmSRgN7vuPl7Ufit0ubKKG+3tBHzFJH/AJtsf5kPiM9V+nNXGbgAvbwynfs3Z8QOtSm6w0C8u43kvbBbmTdgXMFyI0uFwCJMYOc55PHPXnNSoSxcu27yViRVvZiXuNbG44Vk5J9D/wC6y6/cRWc22PmVhnZ5etBbG8dL4TSNngj2/s1CJDX2yRZbbSZk2gl2jZvVAF/QA0S/Z2e6fVpNpAXu1UEYPG7r79a828bQpCzwGWe3uhlpOUQsPBfDjBol2ZGLjWY2xu3RuAOM8HP3qjN6s1dL+orLZdLGu3k7zSXQRMLiLgA8k9OvUeNXfuC1s723vYo5bdojlN7HcfAjnnHPTnGByea3aZONPeQLyHYsc+pqy9lFzIzxjOR1Jzisvcdafh0exFy1/TNrXZhrq1ia4nJt1XOAxHw+R9POs2jdmLOLbHHf3ETn4e4ClVLHA3DA6Z5x8vWnC1vVf8JCUO1o8E44yP8A1Re0ihiYOkaZHTjp7VI5ZRVC5MMZ7vkRf2q2L2XZvTZQ7PNbyRqXA5bn088+FJ2uafBY6tpr2uDBJapJz/FnO758k/UV1PtlIl4dOs3XIluVJAGcBQWz9q5Hq98bvXWGUW3hkEUaqchI0Vh1/X1q3G20U5Ek9/4BenRGN5VP8DsMdehNMOmvmMr4jmk2z1Qx3LtLlomYnPiMnNNulOrgSRtuVh1Fa0cyXITtri+tEaOyvpbeIsW2KqkZPUjI49qlKWq9pJo7147LuzEnw7mGcnxI9KlG0CjPqu3U7BbyMbbiL4ZU8qDW1tLctiGNnGQCQOBnzNXabJPJexxRsS85EXvk4roAjVkijGyC0Eu0IigbgMgEn5UFuHgs0u87mw0+e5kEtzGV/E26n4po42IDjyZRwc9QR58arHU4LztNqEtnIskAiSRSv8S55BHgQGGR4UC12VoZ7VdMMcU8TlnmDZLg8KMHjAXP1PmKv0m9tZrqMMz2uovkC5iTKyBieGUdM/Me1JONqi7FKmpDlLEuW8cH7Vn/AA01ztitZniIYMSqBtw8iD+oNZ47+ZZHhdY5VRDmW3YE4B252n18K0W1xPZzNJdXMUMHT4Lcq/ng5b9BWLtyidVZoZFSN37u1PUtVjU3D29lAoVj3QLN44BPTnyptLBZCARu64oFZSHUIHOl6rPHKOQZYQV+nGfrV0Ns1hDNc3FxJeXe3HePhfZVUcAZ/wDtI9wrZtoW/wBod9LZvb3EUpSQl0BAyQuNrbfIndjNcrvY7trdngjLQuDuKDO0ZOR9qbO294t1q8On96ZZLZQshJ4MrEsR7A7R8q+9m3t4WvYJiVS4Csit0Tg5H1rbhjtTOd1M7baOe20D3E6Qxj42OPamm8mXT9OSytTiWQYJ8VXxPuaPR6NayWl7cwRgX8PMJRsCVe8wwbw6Ec1z29muBe3HfMVmDlXAPQg4xV3Bk5L2015DuiwFPgalZRd3AGBNJj3qVNibhjsYhn7RQyyYIt0ec+Xwqcfcinx9Mmu3tLS1aNJEHeOz5xgDHh6mlPsBEWbUJz1YRwA/7myfstO8OsWOlNdXN/P3W/akeVJyBknGB/eKiB9FrVNOlsr+SCd45TIgcFcjxPBpc1COSxaJ2bgyJll+HGOeKZtZ1mz1XVDPpvezRqm0nZt5z60s9oWluZ7a3WIiQk4XIJJPA6VGNFtPY6xHHHfq0c6r+PiAPeYwZF8GB/X1qoaTc3h7kPnkAmXGFXyAA9+Kz3kU0+l29zZuYr2KIPGw55xyD5ivFn21tbGSI6uklpORzhCyP6qR+h5FYPL9p2PBe3+jjpOifuzKQy74D4NncPbwNZu0ly0SxWloQby4bEeRnZjq59uvvigJ/aPpzIltYrdX127EKkcZycn1xWvs1bz3N9danf8A/cuqxhM5EY67R7ZGT4n5Uri1vIMZKXjE5zq2nKvazUkik/wrdkiKnkt8A5z55zR7s32bi1aOa4ku3tv8TuwBGGHHj1z40P7TRSaX2l1K5uUlNveP3yOq5AwSCD9PvV+h9sLHS7SS0ue+SQSFtyx7gRx/xW+HqmcjImptBSCwbT7qbTHmEjRyPbtIvAYODg//AKB+Vc77Vo0Ov3LJlVm2zgAfzAE/fNdDnu01G8uL+13iGcI0RddpJCAZx7ilX9oEZ760uoCQr74zt9xIv2k+1OxEKS3E6jAkcCpXzfP5yfepShHfTdKm0/T2t3vgm6TvSIxtJOMY3dcY8qE9oBFLCsULs9zuBZWySowepJNeZnu5yQ87j/TH8Ix+tW2dmd8iEF33A45OQQCKYFfkH2FtNF/hlyFkzlVJB6eJ+VW2rNDeK+/bKr7lc85/voaKPZyW86PMhCJImc9CCcH9aIah2ZncnuomKno2MbTQDxwNOgalBeWaxqQs0ahXiJ5H/I9arurSF2e2u7eOa3Zt6B1ztPjSpbWt7Hem1e1kkmij3pJEQr7c4yBnmmONmwEa9Mfmt5asCPmMZrNLA07ib4dXFqpjHp+k2Om2sj2tvDFlMs0cYUkeIzRC1aLT9MEt3IsY/PIx6bic/PyxS/HqFwITEl9bS8dYbWSRvucfWh2vxX40ua+eaVJYgCkk7BpBkgYVB8KdfU0iwSfsx5dZjivBAztrqkd1MyMjCZxtSP8AigjJySf9beXgMeVId7Ykue5/NgnaT4f3/fjT7B2YkeQqGBd8sGPJb1J/r/YCX2jT2mqG2lT4xGZDg5yucZrWkkqRz5ScnbNukSaf+DUxTPCyAAhWZD9OQT7jmrtS0zUbnTFFvNbzusiyIv5SuAwxkcHIIz06Cl+9iMKh0Tu3XLK3jkf3/fhoj1S5tZuVU4/iibBHyP8AzTCV+AVLf31u5jnttrjzU81KdNK7WRpa7JY1fDHBY7Tg89PmalQX+iyw7Pd5Fln5DDPl7Vti06K212ONie7uLc4A4yyHp9G+1SpQGQU1LT0utIvYI0AJibbjruHI+4FXaFci+sLO5XnvI1Y++MH75qVKgSnUYo7XXtKugoCyl7Z+P5hlfutMA6dT9alSgwIqeFGzkcUG7WANpsFsefxF1DFj035P2FSpUCGo0SNiwHNL1giaj2z1iRxujtoY7cDwyeT/AFqVKgDD2w0KJIEeLG+aaOBAx6Fm/wDtYb/sRdhN9vKjtk5XGDUqUQip2iY6NcW1ncpG0wgDtkZ25Zjj6YqVKlQh/9k=";
                item.Customer.Address.City = "Oeiras";
                item.Customer.Address.County = "Portugal";
                item.Customer.Address.District = "Lisboa";
                item.Customer.Address.FloorLetter = "";
                item.Customer.Address.FloorNumber = "";
                item.Customer.Address.Number = "";
                item.Customer.Address.Parish = "Oeiras";
                item.Customer.Address.Street = "Rua Exemplo";
                item.Customer.Address.Locality = "Vila Exemplo";
                item.Customer.Address.PostalCode = "1000-001";
                item.Customer.LegalRepresentative.Name = "EE aluno " + item.Customer.Name;
                item.Customer.LegalRepresentative.Email = "ee@mail.example";
                item.Customer.LegalRepresentative.Phone = "900000000";
                item.Customer.LegalRepresentative.IdDocument.Number = "12345678";
                // After this line, delivery and customer share one Address object, so a later edit
                // to either changes both.
                item.Delivery.Address = item.Customer.Address;
                    item.Entity=1;

                // When the requests come from BuildModels, they all share one Institution, so
                // these writes change it for every request in the list.
                item.Institution.Name = "Agrupamento de Escolas Exemplo";
                item.Institution.Type = "_418";
                item.Institution.Address.Street = "Rua Exemplo";
                item.Institution.Address.PostalCode = "1000-002";
                item.Institution.Address.Locality = "Vila Exemplo";
                item.Institution.Address.County = "Oeiras";
                item.Institution.Address.City = "Oeiras";
                item.Institution.Address.District = "Lisboa";
                item.Institution.Address.Parish = "Oeiras";
                item.Type = "ORIGINAL_4_18";

                item.Consent = new Consent()
                {
                    ServiceInformation=false,
                    ProfileAnalysis=false,
                    Newsletter=false,
                    Surveys=false
                };
            }
            return alunos;
        }
    }
}
