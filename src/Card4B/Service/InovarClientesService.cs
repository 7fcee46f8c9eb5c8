using galnevex.Integrations.Card4B.ApiModels;
using galnevex.Integrations.CartoesEscolares;
using galnevex.Integrations.TML;
using galnevex.Integrations.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.Card4B.Service
{
    /// <summary>
    /// Serviço que constrói o DTO do cliente/aluno para envio de requisição de cartão da
    /// <see cref="Integrations.Card4B"/> a partir dos dados do <see cref="CartaoEscolarDataServiceAlunos"/>.
    /// </summary>
    public class InovarClientesService
    {
        /// <summary>
        /// Ponto de entrada usado pelo <see cref="CartaoEscolarService"/> para obter o DTO antes de chamar a API.
        /// </summary>
        /// <param name="externalId">ID do aluno (Principal.FK_ValoresAluno) usado como ExternalId.</param>
        /// <returns>Resultado de validação com o DTO preenchido, ou inválido em caso de erro ou campos obrigatórios em falta.</returns>
        public static ValidationResult<RequisitionRequestDTO> GetDadosCard4B(string externalId)
        {
            // The same generic message is returned for every lookup failure, so a bad id, a
            // missing school year and a missing student look alike to the caller; only the
            // enrolment and missing-field checks return specific text.
            string erro = "Não foi possível obter a informação.";

            // Zero and negative ids are rejected along with non-numeric text, so "0" or "-5" fail
            // the same way as "abc".
            bool isValidId = int.TryParse(externalId, out int studentId) && studentId > 0; // int.TryParse retorna false se o ID não for numérico ou inválido

            if (!isValidId) // Se o ID do aluno não for válido
                return ValidationResult<RequisitionRequestDTO>.NotValidResult(erro);

            // The lookup is called with 1, and any result of zero or less is treated as no active
            // school year.
            int anoLectivoActivo = new InovarServices.EnsinoBasico.AnoLectivoService().GetAnoLectivoActivo(1); // ano lectivo activo

            if (anoLectivoActivo <= 0) // Se não houver ano lectivo activo
                return ValidationResult<RequisitionRequestDTO>.NotValidResult(erro);

            // Only this one id is requested, so at most that student is expected back.
            var dataServiceAlunos = CartaoEscolarDataServiceAlunos.GetAlunos(anoLectivoActivo, new List<int> { studentId }); // Obtém os dados do aluno através do serviço de dados

            if (dataServiceAlunos is null || !dataServiceAlunos.Any()) // Se não houver dados do aluno
                return ValidationResult<RequisitionRequestDTO>.NotValidResult(erro);

            var primeiroAlunoData = dataServiceAlunos.FirstOrDefault();

            // GetAlunos only fills NomeTurma when the student has a class in the requested year,
            // so an empty value means no enrolment in the active year.
            if (string.IsNullOrEmpty(primeiroAlunoData.NomeTurma)) // Se o aluno não estiver matrículado no ano lectivo activo
                return ValidationResult<RequisitionRequestDTO>.NotValidResult($"Aluno não matrículado em: {anoLectivoActivo}."); 

            IEnumerable<TML.ApiModels.RequisitionRequestDTO> requisitionRequestDTOGenerico;
            // The API service is built from the school NIF and disposed as soon as the models are
            // built; only its model building is used here.
            using (var apiService = new ApiService(InovarServices.GLOBAL_.EscolaService.GetNIFEscola(1, AppItem.EnsinoBasico), "API", ""))
            {
                // gera a lista de DTOs para todos os alunos (mesmo que o serviço aceite apenas um por chamada, o método é o mesmo)
                requisitionRequestDTOGenerico = apiService.BuildModels(dataServiceAlunos);
            }

            // como este serviço é específico para um aluno, alteramos o nome da variável
            var requisitionRequestDTO = requisitionRequestDTOGenerico.FirstOrDefault();

            // A null first element also gets the generic message.
            if (requisitionRequestDTO is null)
                return ValidationResult<RequisitionRequestDTO>.NotValidResult(erro);

            // The generic DTO is copied field by field. The identity document comes from
            // primeiroAlunoData instead, so the CC formatting applies. FiscalNumber falls back to
            // 0, which validation then reports as missing. A missing validity date becomes "".
            // Photo, IdDocument and Address are always created, so validation finds empty fields
            // rather than null objects.
            var requisitionRequestDTOResponse = new RequisitionRequestDTO() {
                Card = new Card() { CardholderName = requisitionRequestDTO.Card?.CardholderName },
                Customer = new Customer() // Cliente 4B
                {
                    Name = requisitionRequestDTO.Customer?.Name, // Nome do aluno
                    BirthDate = requisitionRequestDTO.Customer?.BirthDate, // Data de nascimento
                    FiscalNumber = requisitionRequestDTO.Customer?.FiscalNumber ?? 0,  // NIF do aluno
                    Gender = requisitionRequestDTO.Customer?.Gender, // Género
                    CellPhone = requisitionRequestDTO.Customer?.CellPhone, 
                    Telefone = requisitionRequestDTO.Customer?.Telefone, 
                    Photo = new Photo() // Fotografia
                    {
                        Data = requisitionRequestDTO.Customer?.Photo?.Data
                    },
                    IdDocument = new IdDocument() // Documento de identificação
                    {
                        Number = FormatarNumeroDocumento(primeiroAlunoData.TipoIdent, primeiroAlunoData.DocIdent),
                        Type = primeiroAlunoData.TipoIdent.ToString(), // Tipo de documento de identificação
                        ExpirationDate = primeiroAlunoData.ValidadeIdent?.ToString("yyyy-MM-dd") ?? ""
                    },
                    Address = new Address() //Morada
                    {
                        Street = requisitionRequestDTO.Customer?.Address?.Street,
                        City = requisitionRequestDTO.Customer?.Address?.City,
                        PostalCode = requisitionRequestDTO.Customer?.Address?.PostalCode,
                        Locality = requisitionRequestDTO.Customer?.Address?.Locality
                    }
                }
            };

            var camposObrigatorios = ValidarCamposObrigatorios(requisitionRequestDTOResponse);

            // The invalid result still carries the built DTO along with the labels of the missing
            // fields.
            if (camposObrigatorios.Any()) // Se algum campo obrigatório estiver em falta
                return ValidationResult<RequisitionRequestDTO>.NotValidResult($"Campos obrigatórios em falta ou inválidos: {string.Join(", ", camposObrigatorios)}.", requisitionRequestDTOResponse);

            return ValidationResult<RequisitionRequestDTO>.ValidResult(requisitionRequestDTOResponse);
        }

        /// <summary>
        /// Remove espaços e altera o formato de caracteres consoante o tipo de documento.
        /// Cartão do Cidadão: sem espaços e em maiúsculas.
        /// Os restantes documentos usam o valor existente na BD.
        /// </summary>
        private static string FormatarNumeroDocumento(int tipoIdent, string numero)
        {
            // Null, empty or whitespace-only numbers are returned unchanged, and validation then
            // reports them as missing.
            if (string.IsNullOrWhiteSpace(numero))
                return numero;
            // Only plain spaces are removed. For example, "12345678 9 zx1" becomes "123456789ZX1".
            if (tipoIdent == (int)TipoIdent.CC) // Cartão do Cidadão
                return numero.Replace(" ", "").ToUpper(); //Formato Idêntico ao da base de dados
            return numero;
        }

        /// <summary>
        /// Verifica os campos obrigatórios para estudantes menores segundo a documentação da API 4B.
        /// Retorna a lista das etiquetas dos campos obrigatórios em falta; vazia se tudo estiver preenchido.
        /// </summary>
        private static List<string> ValidarCamposObrigatorios(RequisitionRequestDTO d)
        {
            // Labels are added in a fixed order, and the error message lists them in that same
            // order.
            var faltam = new List<string>();

            if (string.IsNullOrWhiteSpace(d.Customer?.Photo?.Data))
                faltam.Add("Foto");
            if (string.IsNullOrWhiteSpace(d.Customer?.Name))
                faltam.Add("Nome completo");
            if (string.IsNullOrWhiteSpace(d.Card?.CardholderName))
                faltam.Add("Nome no cartão");
            if (string.IsNullOrWhiteSpace(d.Customer?.BirthDate))
                faltam.Add("Data de nascimento");
            if (string.IsNullOrWhiteSpace(d.Customer?.IdDocument?.Type))
                faltam.Add("Tipo de documento de identificação");
            if (string.IsNullOrWhiteSpace(d.Customer?.IdDocument?.Number))
                faltam.Add("Nº do documento de identificação");
            if (string.IsNullOrWhiteSpace(d.Customer?.IdDocument?.ExpirationDate))
                faltam.Add("Validade do documento");
            // A fiscal number of zero counts as missing, which matches the 0 fallback used when
            // the DTO is built.
            if ((d.Customer?.FiscalNumber ?? 0) == 0)
                faltam.Add("Nº fiscal");
            if (string.IsNullOrWhiteSpace(d.Customer?.Gender))
                faltam.Add("Género");
            if (string.IsNullOrWhiteSpace(d.Customer?.Address?.Street))
                faltam.Add("Morada");
            if (string.IsNullOrWhiteSpace(d.Customer?.Address?.City))
                faltam.Add("Localidade");
            if (string.IsNullOrWhiteSpace(d.Customer?.Address?.PostalCode))
                faltam.Add("Código postal");
            if (string.IsNullOrWhiteSpace(d.Customer?.Address?.Locality))
                faltam.Add("Localidade postal");
            // Telefone ou Telemóvel: pelo menos um dos dois é obrigatório
            if (string.IsNullOrWhiteSpace(d.Customer?.Telefone) && string.IsNullOrWhiteSpace(d.Customer?.CellPhone))
                faltam.Add("Telefone/Telemóvel (é obrigatório pelo menos um dos dois)");
            return faltam;
        }
    }
}
