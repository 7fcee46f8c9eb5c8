/*
 * Defines the fourteen justification codes for an absence as fixed instances, each carrying a
 * string code and a Portuguese description. The private constructor means these instances are the
 * whole set. A dictionary keyed by code, built once at class initialization from AllItems, backs
 * GetByCodigo, and GetAll returns the instances in code order. ToString yields the code, so an
 * instance can stand in for its code in text.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Tipo de justificação de falta (atributo justification do objeto Absence).
    /// </summary>
    public sealed class JustificationEnum
    {
        public static readonly JustificationEnum Tipo1 = new JustificationEnum("1", "Doença do aluno");
        public static readonly JustificationEnum Tipo2 = new JustificationEnum("2", "Isolamento profilático");
        public static readonly JustificationEnum Tipo3 = new JustificationEnum("3", "Falecimento de familiar");
        public static readonly JustificationEnum Tipo4 = new JustificationEnum("4", "Nascimento de irmão");
        public static readonly JustificationEnum Tipo5 = new JustificationEnum("5", "Realização de tratamento ambulatório");
        public static readonly JustificationEnum Tipo6 = new JustificationEnum("6", "Consultas ou exames médicos");
        public static readonly JustificationEnum Tipo7 = new JustificationEnum("7", "Assistência na doença a membro do agregado familiar");
        public static readonly JustificationEnum Tipo8 = new JustificationEnum("8", "Ato decorrente da religião professada pelo aluno");
        public static readonly JustificationEnum Tipo9 = new JustificationEnum("9", "Participação em atividades culturais, associativas ou desportivas");
        public static readonly JustificationEnum Tipo10 = new JustificationEnum("10", "Preparação e participação em atividades desportivas de alta competição");
        public static readonly JustificationEnum Tipo11 = new JustificationEnum("11", "Cumprimento de obrigações legais");
        public static readonly JustificationEnum Tipo12 = new JustificationEnum("12", "Suspensão preventiva");
        public static readonly JustificationEnum Tipo13 = new JustificationEnum("13", "Participação em visitas de estudo");
        public static readonly JustificationEnum Tipo14 = new JustificationEnum("14", "Outros");

        /// <summary>
        /// Must stay after the fourteen instances and before ByCodigo, because static fields
        /// initialize in textual order. An instance left out of this array cannot be found by
        /// GetByCodigo or returned by GetAll.
        /// </summary>
        private static readonly JustificationEnum[] AllItems = new JustificationEnum[]
        {
            Tipo1, Tipo2, Tipo3, Tipo4, Tipo5, Tipo6, Tipo7, Tipo8, Tipo9, Tipo10,
            Tipo11, Tipo12, Tipo13, Tipo14
        };

        private static readonly Dictionary<string, JustificationEnum> ByCodigo = CreateByCodigo();

        public string Codigo { get; }
        public string Descricao { get; }

        private JustificationEnum(string codigo, string descricao)
        {
            Codigo = codigo;
            Descricao = descricao;
        }

        private static Dictionary<string, JustificationEnum> CreateByCodigo()
        {
            var map = new Dictionary<string, JustificationEnum>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllItems)
            {
                // Assigning by index means a duplicated code would keep the later instance rather
                // than throw.
                map[item.Codigo] = item;
            }
            return map;
        }

        public static List<JustificationEnum> GetAll()
        {
            // A new list on each call, so adding or removing items in it leaves the shared array
            // intact.
            return new List<JustificationEnum>(AllItems);
        }

        public static JustificationEnum GetByCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            JustificationEnum result;
            // Codes are matched as text after trimming, so "10" or " 10 " finds Tipo10, while
            // "010" does not. Blank or unknown input returns null.
            return ByCodigo.TryGetValue(codigo.Trim(), out result) ? result : null;
        }

        public override string ToString()
        {
            // Gives the code, e.g. "14" for Tipo14, not the description.
            return Codigo;
        }
    }
}
