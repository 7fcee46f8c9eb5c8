/*
 * Represents the seven weekday codes of a lesson as fixed instances with a code and a Portuguese
 * description. Codes are resolved from text through a case-insensitive dictionary built once at
 * class initialization. They run from Sunday as "1" to Saturday as "7", one more than .NET's
 * numeric DayOfWeek value for the same day.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Dia da semana (atributo idDay do objeto Lesson).
    /// </summary>
    public sealed class DayIdEnum
    {
        public static readonly DayIdEnum Domingo = new DayIdEnum("1", "Domingo");
        public static readonly DayIdEnum SegundaFeira = new DayIdEnum("2", "Segunda-feira");
        public static readonly DayIdEnum TercaFeira = new DayIdEnum("3", "Terça-feira");
        public static readonly DayIdEnum QuartaFeira = new DayIdEnum("4", "Quarta-feira");
        public static readonly DayIdEnum QuintaFeira = new DayIdEnum("5", "Quinta-feira");
        public static readonly DayIdEnum SextaFeira = new DayIdEnum("6", "Sexta-feira");
        public static readonly DayIdEnum Sabado = new DayIdEnum("7", "Sábado");

        /// <summary>
        /// The array and the lookup dictionary depend on the seven instances above being set first,
        /// since static fields initialize in the order written.
        /// </summary>
        private static readonly DayIdEnum[] AllItems = new DayIdEnum[]
        {
            Domingo, SegundaFeira, TercaFeira, QuartaFeira, QuintaFeira, SextaFeira, Sabado
        };

        private static readonly Dictionary<string, DayIdEnum> ByCodigo = CreateByCodigo();

        public string Codigo { get; }
        public string Descricao { get; }

        private DayIdEnum(string codigo, string descricao)
        {
            Codigo = codigo;
            Descricao = descricao;
        }

        private static Dictionary<string, DayIdEnum> CreateByCodigo()
        {
            var map = new Dictionary<string, DayIdEnum>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllItems)
            {
                // Assigning by index means a repeated code would keep the later item instead of
                // throwing.
                map[item.Codigo] = item;
            }
            return map;
        }

        public static List<DayIdEnum> GetAll()
        {
            // A new list on each call, so callers cannot alter the shared array.
            return new List<DayIdEnum>(AllItems);
        }

        public static DayIdEnum GetByCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            DayIdEnum result;
            // Input is trimmed and compared as text, so " 2 " gives SegundaFeira. "02", "Monday"
            // or a blank string all give null.
            return ByCodigo.TryGetValue(codigo.Trim(), out result) ? result : null;
        }

        public override string ToString()
        {
            // Returns the code, e.g. "1" for Domingo, not the name.
            return Codigo;
        }
    }
}
