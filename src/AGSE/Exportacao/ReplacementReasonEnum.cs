/*
 * Defines the closed set of twenty-one replacement reasons, each with a numeric code held as a
 * string from "1" to "21" and a Portuguese description, and resolves them from code strings. The
 * private constructor limits instances to the static fields. A dictionary built during static
 * initialization from the ordered item array serves lookups, and null or blank input and unknown
 * codes resolve to null.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Motivos de substituição (tipo 1–21).
    /// </summary>
    public sealed class ReplacementReasonEnum
    {
        /// <summary>
        /// Identificador numérico (1–21).
        /// </summary>
        public string Codigo { get; }

        public string Descricao { get; }

        private ReplacementReasonEnum(string codigo, string descricao)
        {
            Codigo = codigo;
            Descricao = descricao;
        }

        public static readonly ReplacementReasonEnum Tipo1 = new ReplacementReasonEnum("1", "Apoio à família.");
        public static readonly ReplacementReasonEnum Tipo2 = new ReplacementReasonEnum("2", "Casamento.");
        public static readonly ReplacementReasonEnum Tipo3 = new ReplacementReasonEnum("3", "Falecimento de familiar.");
        public static readonly ReplacementReasonEnum Tipo4 = new ReplacementReasonEnum("4", "Férias.");
        public static readonly ReplacementReasonEnum Tipo5 = new ReplacementReasonEnum("5", "Formação.");
        public static readonly ReplacementReasonEnum Tipo6 = new ReplacementReasonEnum("6", "Greve.");
        public static readonly ReplacementReasonEnum Tipo7 = new ReplacementReasonEnum("7", "JNE.");
        public static readonly ReplacementReasonEnum Tipo8 = new ReplacementReasonEnum("8", "Trabalhador-estudante.");
        public static readonly ReplacementReasonEnum Tipo9 = new ReplacementReasonEnum("9", "Transferência de escola.");
        public static readonly ReplacementReasonEnum Tipo10 = new ReplacementReasonEnum("10", "Dever cívico.");
        public static readonly ReplacementReasonEnum Tipo11 = new ReplacementReasonEnum("11", "Atividade sindical.");
        public static readonly ReplacementReasonEnum Tipo12 = new ReplacementReasonEnum("12", "Doença ou outro motivo médico.");
        public static readonly ReplacementReasonEnum Tipo13 = new ReplacementReasonEnum("13", "Parentalidade.");
        public static readonly ReplacementReasonEnum Tipo14 = new ReplacementReasonEnum("14", "Gravidez de risco.");
        public static readonly ReplacementReasonEnum Tipo15 = new ReplacementReasonEnum("15", "Suspensão preventiva.");
        public static readonly ReplacementReasonEnum Tipo16 = new ReplacementReasonEnum("16", "Pena disciplinar de suspensão.");
        public static readonly ReplacementReasonEnum Tipo17 = new ReplacementReasonEnum("17", "Exercício de funções noutra entidade ou serviço.");
        public static readonly ReplacementReasonEnum Tipo18 = new ReplacementReasonEnum("18", "Dispensa sindical (a tempo inteiro).");
        public static readonly ReplacementReasonEnum Tipo19 = new ReplacementReasonEnum("19", "Licença sem vencimento.");
        public static readonly ReplacementReasonEnum Tipo20 = new ReplacementReasonEnum("20", "Mandato eletivo (a tempo inteiro).");
        public static readonly ReplacementReasonEnum Tipo21 = new ReplacementReasonEnum("21", "Outros.");

        /// <summary>
        /// This is declared after all Tipo fields because static initializers run in textual order.
        /// Moved earlier, it would store nulls, and CreateByCodigo would then fail on item.Codigo.
        /// </summary>
        private static readonly ReplacementReasonEnum[] AllItems = new[]
        {
            Tipo1, Tipo2, Tipo3, Tipo4, Tipo5, Tipo6, Tipo7, Tipo8, Tipo9, Tipo10,
            Tipo11, Tipo12, Tipo13, Tipo14, Tipo15, Tipo16, Tipo17, Tipo18, Tipo19, Tipo20, Tipo21
        };

        /// <summary>
        /// This must follow AllItems, since CreateByCodigo reads that array when this field is
        /// initialized.
        /// </summary>
        private static readonly Dictionary<string, ReplacementReasonEnum> ByCodigo
            = CreateByCodigo();

        private static Dictionary<string, ReplacementReasonEnum> CreateByCodigo()
        {
            // The ignore-case comparer has no effect on these digit-only codes, and matching is
            // still exact text, not numeric.
            var map = new Dictionary<string, ReplacementReasonEnum>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllItems)
            {
                // A duplicate code would silently overwrite the earlier entry here.
                map[item.Codigo] = item;
            }
            return map;
        }

        public static List<ReplacementReasonEnum> GetAll()
        {
            // Returns a new list on each call, in Tipo1 to Tipo21 order, so the shared array
            // cannot be modified through it.
            return new List<ReplacementReasonEnum>(AllItems);
        }

        public static ReplacementReasonEnum GetByCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            ReplacementReasonEnum item;
            // Only surrounding whitespace is removed, so " 12 " finds Tipo12 while "07" finds
            // nothing and returns null, because no numeric parsing happens.
            return ByCodigo.TryGetValue(codigo.Trim(), out item) ? item : null;
        }

        public override string ToString()
        {
            // Yields the bare code, for example "21" for Tipo21.
            return Codigo;
        }
    }
}
