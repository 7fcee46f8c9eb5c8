/*
 * Defines a closed set of lesson states, each pairing a code such as A01 or P99 with a Portuguese
 * description, and lets callers list them all or resolve one from a code string. The constructor
 * is private, so only the fourteen static instances exist and they can be compared by reference.
 * Lookups go through a case-insensitive dictionary that is built once from the item array during
 * static initialization.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    public sealed class NationalStateEnum
    {
        /// <summary>
        /// Código do estado: A01, N01, P99, etc.
        /// </summary>
        public string Codigo { get; }

        public string Descricao { get; }

        private NationalStateEnum(string codigo, string descricao)
        {
            Codigo = codigo;
            Descricao = descricao;
        }

        public static readonly NationalStateEnum A01 = new NationalStateEnum("A01", "Aula dada pelo docente titular.");
        public static readonly NationalStateEnum A02 = new NationalStateEnum("A02", "Aula dada por docente substituto com HE.");
        public static readonly NationalStateEnum A03 = new NationalStateEnum("A03", "Aula dada por docente substituto sem HE.");
        public static readonly NationalStateEnum A04 = new NationalStateEnum("A04", "Aula de reposição.");
        public static readonly NationalStateEnum A05 = new NationalStateEnum("A05", "Aula em visita de estudo.");
        public static readonly NationalStateEnum N01 = new NationalStateEnum("N01", "Aula não dada por falta do docente.");
        public static readonly NationalStateEnum N02 = new NationalStateEnum("N02", "Aula não dada por inexistência de docente colocado.");
        public static readonly NationalStateEnum N03 = new NationalStateEnum("N03", "Aula não dada por greve.");
        public static readonly NationalStateEnum N04 = new NationalStateEnum("N04", "Aula não dada por motivo operacional/técnico.");
        public static readonly NationalStateEnum P01 = new NationalStateEnum("P01", "Aula pendente de sumário.");
        public static readonly NationalStateEnum P02 = new NationalStateEnum("P02", "Aula pendente de validação da Direção.");
        public static readonly NationalStateEnum I01 = new NationalStateEnum("I01", "Aula com inconsistência entre fontes/dados.");
        public static readonly NationalStateEnum P98 = new NationalStateEnum("P98", "Aula com mais que um docente.");
        public static readonly NationalStateEnum P99 = new NationalStateEnum("P99", "Aula programada.");

        /// <summary>
        /// This must stay after the instance fields because static fields initialize in textual
        /// order. Declared earlier, it would be filled with nulls.
        /// </summary>
        private static readonly NationalStateEnum[] AllItems = new[]
        {
            A01, A02, A03, A04, A05, N01, N02, N03, N04, P01, P02, I01, P98, P99
        };

        /// <summary>
        /// This is built from AllItems, so it has to be declared after that array for the same
        /// reason.
        /// </summary>
        private static readonly Dictionary<string, NationalStateEnum> ByCodigo
            = CreateByCodigo();

        private static Dictionary<string, NationalStateEnum> CreateByCodigo()
        {
            var map = new Dictionary<string, NationalStateEnum>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllItems)
            {
                // The indexer is used, so a repeated code would replace the earlier item instead
                // of throwing.
                map[item.Codigo] = item;
            }
            return map;
        }

        public static List<NationalStateEnum> GetAll()
        {
            // Returns a fresh copy, so callers that change the list do not alter the shared array.
            return new List<NationalStateEnum>(AllItems);
        }

        public static NationalStateEnum GetByCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            NationalStateEnum item;
            // The lookup is trimmed and case-insensitive, so " n03 " resolves to N03. An unknown
            // code returns null rather than throwing.
            return ByCodigo.TryGetValue(codigo.Trim(), out item) ? item : null;
        }


        /// <summary>
        /// Builds a new three-item list of A05, N03 and N04 on each call.
        /// </summary>
        public static List<NationalStateEnum> GetMotivosSumariosNaoNumerados()
        {
            return new List<NationalStateEnum>
            {
                GetByCodigo("A05"),
                GetByCodigo("N03"),
                GetByCodigo("N04")
            };
        }

        /// <summary>
        /// Returns only the code, so string formatting of an instance yields values like P01.
        /// </summary>
        public override string ToString()
        {
            return Codigo;
        }
    }
}
