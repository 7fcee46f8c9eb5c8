using System;
using System.Linq;
using galnevex.Services.Validacao;

namespace galnevex.Integrations.IGEFE.RCA.Common
{
    /// <summary>
    /// Regras de envio dos números de documento (NIF, NISS, SNS) do aluno e do encarregado
    /// de educação na exportação RCA.
    ///
    /// Um campo opcional com valor inválido (só zeros, não numérico, tamanho ou dígito de
    /// controlo errado) omite-se do envio e fica registado como não enviado.
    /// </summary>
    public static class DocumentosRca
    {
        public const string Aluno = "Aluno";
        public const string EE = "EE";

        /// <summary>Nomes de campo usados no relatório de campos ignorados.</summary>
        public const string Nif = "NIF";
        public const string Niss = "NISS";
        public const string Sns = "SNS";

        /// <summary>Código do Cartão do Cidadão.</summary>
        private const string CartaoCidadao = "CAC";

        private const string NifGenerico = "999999990";

        /// <summary>Tipos de documento emitidos em Portugal.</summary>
        private static readonly string[] EmitidosEmPortugal = { CartaoCidadao, "AUT", "BII" };

        /// <summary>
        /// O país emissor. Os documentos emitidos em Portugal tomam sempre PT; os restantes
        /// tomam o país emissor indicado ou, na falta dele, a nacionalidade.
        /// </summary>
        public static string PaisEmissor(string tpDi, string siglaPaisEmissor, string siglaNacionalidade)
        {
            // Contains on a null type returns false, so a missing type falls through to the issuer
            // or nationality, which may itself be null or empty.
            if (EmitidosEmPortugal.Contains(tpDi))
                return "PT";

            return !string.IsNullOrEmpty(siglaPaisEmissor) ? siglaPaisEmissor : siglaNacionalidade;
        }

        /// <summary>
        /// Indica se o país emissor é escolhido pelo utilizador: só no passaporte e no cartão consular.
        /// </summary>
        public static bool PaisEmissorEscolhido(string tpDi)
        {
            return tpDi == "PAS" || tpDi == "CCE";
        }

        /// <summary>O SNS é sempre opcional, tal como o NISS do EE; os restantes só quando o documento não é o Cartão do Cidadão.</summary>
        public static bool Opcional(string alvo, string campo, string tpDi)
        {
            // Order matters: SNS is optional for everyone and NISS only for the EE. The student's
            // NISS and both NIFs are mandatory with a Cartão do Cidadão.
            if (campo == Sns) return true;
            if (alvo == EE && campo == Niss) return true;

            return tpDi != CartaoCidadao;
        }

        /// <summary>
        /// Devolve o motivo por que o valor não serve, ou null se serve. Um valor vazio
        /// devolve null.
        /// </summary>
        /// <param name="nif">Do aluno, para detetar um SNS igual ao NIF.</param>
        /// <param name="niss">Do aluno, para detetar um SNS igual ao NISS.</param>
        public static string MotivoInvalido(string campo, string valorLimpo, string nif = "", string niss = "")
        {
            string v = valorLimpo ?? "";
            if (v == "") return null; // ausência trata-se a montante

            // Zeros não são um número de documento.
            if (ValidacaoDocumentos.SoZeros(v)) return "só zeros";

            // The zeros test runs before the numeric and length tests, so "000" is reported as
            // only zeros rather than as a wrong length.
            if (!v.All(c => c >= '0' && c <= '9')) return "não numérico";

            switch (campo)
            {
                case Nif:
                    if (v.Length != 9) return "tamanho errado";
                    break;
                case Niss:
                    if (v.Length != 11) return "tamanho errado";
                    if (v[0] != '1' && v[0] != '2') return "não começa por 1 ou 2";
                    break;
                case Sns:
                    if (v.Length != 9) return "tamanho errado";
                    break;
                // An unknown field name passes once it is numeric, without length or check-digit
                // tests.
                default:
                    return null;
            }

            if (campo == Nif)
            {
                if (v == NifGenerico) return "NIF genérico";
                if (!ValidacaoDocumentos.NifValido(v)) return "dígito de controlo errado";
                return null;
            }

            if (campo == Niss)
                return ValidacaoDocumentos.NissValido(v) ? null : "dígito de controlo errado";

            // SNS de 9 dígitos sem dígito de controlo: só se valida por comparação cruzada.
            if (v == nif) return "igual ao NIF";
            // The defaults are empty and v is never empty here, so omitting nif or niss turns that
            // comparison off.
            if (v == niss) return "igual ao NISS";
            return null;
        }

        /// <summary>
        /// Aplica a regra a um campo. Devolve o valor a tentar enviar — limpo, ou "" quando
        /// o campo é opcional e falhou as regras de formato — e grava no relatório o que
        /// não foi enviado.
        /// </summary>
        public static string Preparar(string alvo, string campo, string tpDi, string valor,
                                      out Models.CampoNaoEnviado naoEnviado,
                                      string nif = "", string niss = "")
        {
            naoEnviado = null;
            string limpo = ValidacaoDocumentos.Limpar(valor);

            // Mandatory fields are returned cleaned and unchecked; only optional ones can be
            // blanked and reported.
            if (!Opcional(alvo, campo, tpDi)) return limpo; // obrigatório: o problema cai na validação normal

            string motivo = MotivoInvalido(campo, limpo, nif, niss);
            if (motivo == null) return limpo;

            // The report stores the trimmed original, not the cleaned value, so it shows what the
            // record holds.
            naoEnviado = new Models.CampoNaoEnviado {
                Alvo = alvo,
                Campo = campo,
                Valor = (valor ?? "").Trim(), // o que a ficha tinha, já cortado nas pontas
                Motivo = motivo
            };
            return ""; // rejeitado e omitido
        }
    }
}
