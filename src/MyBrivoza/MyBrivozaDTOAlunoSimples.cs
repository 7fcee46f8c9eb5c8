/*
 * Carries a card holder's data together with its MyBrivoza id, its Bicas and Buscas flags and the
 * state of its last card request, and checks whether a request may be sent for that holder.
 * VerificaValidoComTipoPedido first applies ValidaPorTipoPedido, which looks only at the last
 * request state and MyBrivozaID. Only if that check passes does it run Validar, which checks the
 * holder's data field by field. FromDTO builds an instance from the base entity and leaves the
 * MyBrivoza-specific fields unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using galnevex.Integrations.CartoesEscolares;
using InovarMais.Core.Extensions.Collections;
using galnevex.Integrations.Models;
using System.Text.RegularExpressions;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaDTOAlunoSimples : CartaoEscolarEntidadeSimples
    {
        public string MyBrivozaID { get; set; }

        public bool? Bicas { get; set; }

        public bool? Buscas { get; set; }

        /// <summary>
        /// Estado do último pedido de cartão. Só é carregado se esta entidade tiver começado o processo de pedido de cartão, caso contrário fica a null
        /// </summary>
        public EstadoCriacaoCartao? EstadoUltimoPedido { get; set; }

        /// <summary>
        /// Returns the first failing result. A rejection by request state ends with that single
        /// message, so data errors are reported only once the request type is allowed.
        /// </summary>
        public ValidationResult VerificaValidoComTipoPedido(MyBrivozaApiRequestType tipo)
        {
            var result = ValidaPorTipoPedido(tipo);

            if (!result.IsValid)
            {
                return result;
            }
            return Validar();
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so one result lists all missing
        /// or invalid fields. The result is valid only when the list is empty.
        /// </summary>
        public override ValidationResult Validar()
        {
            var emailRegex = new Regex(REGEX_EMAIL, RegexOptions.IgnorePatternWhitespace);
            var tlfRegex = new Regex(REGEX_TLF);

            var erros = new List<string>();

            #region Entidade

            // A NIF made only of spaces, or equal to "0", counts as missing. Surrounding spaces
            // are trimmed before both comparisons, so " 123456789 " is also rejected as invalid.
            if (string.IsNullOrWhiteSpace(NIF) || NIF.Trim() == "0")
            {
                erros.Add("O n.º de contribuinte é obrigatório.");
            }
            else if (NIF.Trim() == "123456789")
            {
                erros.Add("O n.º de contribuinte é inválido.");
            }

            #endregion

            #region Docs

            if (string.IsNullOrWhiteSpace(DocIdent))
            {
                erros.Add("O número do documento de identificação não está preenchido.");
            }
            // Accepts only the five listed identity document types. Any other TipoIdent value,
            // including one not defined in the enum, is reported.
            if (!TipoIdent.IsIn((int)CartoesEscolares.TipoIdent.Passaporte, (int)CartoesEscolares.TipoIdent.CR, (int)CartoesEscolares.TipoIdent.CC, (int)CartoesEscolares.TipoIdent.BI, (int)CartoesEscolares.TipoIdent.RespMenor))
            {
                erros.Add("O tipo de documento de identificação é inválido.");
            }
            // Compares dates only, so a document that expires today still passes. One that expired
            // yesterday fails, and so does a missing date.
            if (!ValidadeIdent.HasValue || ValidadeIdent.Value.Date < DateTime.Now.Date)
            {
                erros.Add("A data de validade do documento de identificação é inválida.");
            }

            #endregion

            #region Contactos

            // Students need an institutional email plus the guardian's email and mobile. Every
            // other entity type needs its own institutional email and mobile instead.
            if (TipoEntidade == CartaoEscolarTipoEntidade.Aluno)
            {
                #region Aluno

                if (string.IsNullOrWhiteSpace(EmailInstitucional))
                {
                    erros.Add("O email institucional do aluno é obrigatório.");
                }
                else if (!emailRegex.IsMatch(EmailInstitucional))
                {
                    erros.Add("O email institucional do aluno é inválido.");
                }


                // A missing EE produces both the guardian email error and the guardian phone
                // error, because each check tests for null on its own.
                if (EE == null || string.IsNullOrWhiteSpace(EE.Email))
                {
                    erros.Add("O email do encarregado de educação é obrigatório.");
                }
                else if (!emailRegex.IsMatch(EE.Email))
                {
                    erros.Add("O email do encarregado de educação é inválido.");
                }

                if (EE == null || string.IsNullOrWhiteSpace(EE.Tlf))
                {
                    erros.Add("O telemóvel do encarregado de educação é obrigatório.");
                }
                else if (!tlfRegex.IsMatch(EE.Tlf))
                {
                    erros.Add("O telemóvel do encarregado de educação é inválido.");
                }

                #endregion
            }
            else
            {
                #region Outro tipo de entidade

                if (string.IsNullOrWhiteSpace(EmailInstitucional))
                {
                    erros.Add("O email institucional é obrigatório.");
                }
                else if (!emailRegex.IsMatch(EmailInstitucional))
                {
                    erros.Add("O email institucional é inválido.");
                }

                if (string.IsNullOrWhiteSpace(Tlf))
                {
                    erros.Add("O telemóvel institucional é obrigatório.");
                }
                else if (!tlfRegex.IsMatch(Tlf))
                {
                    erros.Add("O telemóvel institucional é inválido.");
                }

                #endregion
            }

            #endregion

            #region Imagem

            if (!TemFoto)
            {
                erros.Add("A fotografia é obrigatória");
            }

            #endregion

            // Messages are joined with Environment.NewLine. With no errors the message is an empty
            // string.
            return new ValidationResult(!erros.Any(), string.Join(Environment.NewLine, erros));
        }

        public ValidationResult ValidaPorTipoPedido(MyBrivozaApiRequestType tipo)
        {
            // A new card is refused when the last request succeeded, is pending or failed, each
            // with its own message. With no earlier request EstadoUltimoPedido is null and the
            // check passes.
            if (tipo == MyBrivozaApiRequestType.PedirCartao)
            {
                if (EstadoUltimoPedido == EstadoCriacaoCartao.Sucesso)
                {
                    return ValidationResult.NotValidResult("Tem um pedido de cartão finalizado com sucesso");
                }

                if (EstadoUltimoPedido == EstadoCriacaoCartao.Pendente)
                {
                    return ValidationResult.NotValidResult("Tem um pedido de cartão pendente");
                }

                if (EstadoUltimoPedido == EstadoCriacaoCartao.Erro)
                {
                    return ValidationResult.NotValidResult("Tem um pedido de cartão rejeitado por erro de fotografia");
                }

                return ValidationResult.ValidResult();
            }
            else if (tipo == MyBrivozaApiRequestType.SegundaVia)
            {
                // A second copy needs only a MyBrivozaID; the state of the last request is not
                // checked here.
                if (string.IsNullOrWhiteSpace(MyBrivozaID))
                {
                    return ValidationResult.NotValidResult("Não tem um pedido de cartão efetuado com sucesso");
                }

                return ValidationResult.ValidResult();
            }

            // Every other request type, such as a status check, needs both a successful last
            // request and a MyBrivozaID.
            if ((EstadoUltimoPedido == EstadoCriacaoCartao.Sucesso) && (!string.IsNullOrWhiteSpace(MyBrivozaID)))
            {
                return ValidationResult.ValidResult();
            }

            return ValidationResult.NotValidResult("Não tem um pedido de cartão efetuado com sucesso");
        }

        /// <summary>
        /// Copies only the base fields, so MyBrivozaID, Bicas, Buscas and EstadoUltimoPedido stay
        /// null. ValidaPorTipoPedido on a fresh copy therefore passes PedirCartao and rejects
        /// SegundaVia and every other type.
        /// </summary>
        public static MyBrivozaDTOAlunoSimples FromDTO(CartaoEscolarEntidadeSimples dto)
        {
            return new MyBrivozaDTOAlunoSimples
            {
                IdEntidade = dto.IdEntidade,
                TipoEntidade = dto.TipoEntidade,
                Processo = dto.Processo,
                Nome = dto.Nome,
                NIF = dto.NIF,
                EmailInstitucional = dto.EmailInstitucional,
                DocIdent = dto.DocIdent,
                TipoIdent = dto.TipoIdent,
                ValidadeIdent = dto.ValidadeIdent,
                NomeTurma = dto.NomeTurma,
                NumOrdem = dto.NumOrdem,
                EE = dto.EE,
                TemFoto = dto.TemFoto,
                Tlf = dto.Tlf
            };
        }
    }
}
