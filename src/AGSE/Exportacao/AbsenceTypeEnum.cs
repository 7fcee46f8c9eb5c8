/*
 * Models the five absence types as a closed set of instances, each with a string code and a
 * description. They are looked up by code in a case-insensitive dictionary built once when the
 * class initializes. LessonMappingHelpers.GetTipoFalta maps internal ids onto these codes.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Exportacao
{
    /// <summary>
    /// Tipo de falta (atributo idType do objeto Absence).
    /// </summary>
    public sealed class AbsenceTypeEnum
    {
        public static readonly AbsenceTypeEnum Tipo1 = new AbsenceTypeEnum("1", "Falta injustificada");
        public static readonly AbsenceTypeEnum Tipo2 = new AbsenceTypeEnum("2", "Falta justificada");
        public static readonly AbsenceTypeEnum Tipo3 = new AbsenceTypeEnum("3", "Falta disciplinar");
        public static readonly AbsenceTypeEnum Tipo4 = new AbsenceTypeEnum("4", "Falta material");
        public static readonly AbsenceTypeEnum Tipo5 = new AbsenceTypeEnum("5", "Falta pontualidade");

        /// <summary>
        /// Static fields initialize in the order written, so this array must come after the five
        /// instances and ByCodigo after this array; moving either earlier would fill it with nulls.
        /// </summary>
        private static readonly AbsenceTypeEnum[] AllItems = new AbsenceTypeEnum[]
        {
            Tipo1, Tipo2, Tipo3, Tipo4, Tipo5
        };

        private static readonly Dictionary<string, AbsenceTypeEnum> ByCodigo = CreateByCodigo();

        public string Codigo { get; }
        public string Descricao { get; }

        private AbsenceTypeEnum(string codigo, string descricao)
        {
            Codigo = codigo;
            Descricao = descricao;
        }

        private static Dictionary<string, AbsenceTypeEnum> CreateByCodigo()
        {
            var map = new Dictionary<string, AbsenceTypeEnum>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in AllItems)
            {
                // Assigning by index instead of calling Add means a repeated code keeps the last
                // item rather than throwing.
                map[item.Codigo] = item;
            }
            return map;
        }

        public static List<AbsenceTypeEnum> GetAll()
        {
            // Returns a copy, so callers cannot change the shared array.
            return new List<AbsenceTypeEnum>(AllItems);
        }

        public static AbsenceTypeEnum GetByCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            AbsenceTypeEnum result;
            // Surrounding spaces are removed before lookup, e.g. " 2 " finds Tipo2. Blank or
            // unknown codes give null rather than throwing.
            return ByCodigo.TryGetValue(codigo.Trim(), out result) ? result : null;
        }

        public override string ToString()
        {
            // Returns the code, so string interpolation yields e.g. "3" rather than the
            // description.
            return Codigo;
        }
    }
}
