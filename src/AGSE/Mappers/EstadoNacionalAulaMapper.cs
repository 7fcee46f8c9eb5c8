/*
 * Maps a lesson's situation to a national lesson-state code string. The constructor loads a table
 * of reason ids to codes from D_MotivosSumarioNaoNumerado once. The first GetEstadoAula overload
 * consults that table before falling back to fixed codes from Exportacao.NationalStateEnum, and
 * the second overload chooses among enum codes from three flags alone. GetGruposRecrutamento is a
 * static catalogue of recruitment-group codes and names, independent of the loaded table.
 */
using InovarMais.Core.Shared;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Mappers
{
    public class EstadoNacionalAulaMapper
    {
        /// <summary>
        /// Filled in the constructor and never changed afterwards, so rows added to the source
        /// table later are not seen by an existing instance.
        /// </summary>
        private readonly Dictionary<int, string> _correspondencias;

        public EstadoNacionalAulaMapper()
        {
            _correspondencias = CarregarCorrespondencias();
        }

        private static Dictionary<int, string> CarregarCorrespondencias()
        {
            // Rows with a null or empty code are excluded, so a reason id missing from the
            // dictionary has no code configured.
            string sql = @"select Pk_MotivosSumarioNaoNumerado, EstadoNacionalAula
                           from D_MotivosSumarioNaoNumerado
                           where EstadoNacionalAula is not null and EstadoNacionalAula <> ''";

            // Runs on every construction, so each new mapper repeats this query.
            return SQL.Q(BdItem.BdIdent, sql, SQL.EmptyParam)
                  .ToDictionary("Pk_MotivosSumarioNaoNumerado", "EstadoNacionalAula");
        }

        /// <summary>
        /// A positive reason id takes priority over both flags: its mapped code is returned, or an
        /// empty string if the id has no code, without falling back to the substitution rules. A
        /// null, zero or negative id moves on to the flags instead.
        /// </summary>
        public string GetEstadoAula(int? idMotivoNaoNumerado, bool isSubstituicaoProgramada, bool isHoraExtra)
        {
            if (idMotivoNaoNumerado.HasValue && idMotivoNaoNumerado.Value > 0)
            {
                if (_correspondencias.TryGetValue(idMotivoNaoNumerado.Value, out string estadoNacional))
                {
                    return estadoNacional;
                }
                return "";
            }

            if (isSubstituicaoProgramada)
            {
                // isHoraExtra is read only for a scheduled substitution; for example, (null,
                // false, true) skips this branch and yields A01.
                return isHoraExtra
                    ? Exportacao.NationalStateEnum.A02.ToString()
                    : Exportacao.NationalStateEnum.A03.ToString();
            }

            return Exportacao.NationalStateEnum.A01.ToString();
        }

        /// <summary>
        /// The flags are checked in a fixed order of precedence. A future lesson yields P99
        /// regardless of the others, a missing teacher then yields N02, and only after that does
        /// the teacher-absence flag choose between P01 and N01; for example, (false, false, true)
        /// gives N01.
        /// </summary>
        public string GetEstadoAula(bool aulaFutura, bool semDocenteColocado, bool faltaRegistadaDocente)
        {
            if (aulaFutura)
                return Exportacao.NationalStateEnum.P99.ToString();

            if (semDocenteColocado)
                return Exportacao.NationalStateEnum.N02.ToString();

            if (!faltaRegistadaDocente)
                return Exportacao.NationalStateEnum.P01.ToString();

            return Exportacao.NationalStateEnum.N01.ToString();
        }

        /// <summary>
        /// Returns a new dictionary on each call, so callers may change it freely. Keys are unique,
        /// but some names repeat under different codes (Educação Física at 260 and 620, Música at
        /// 610 and D06, and also Alemão, Italiano and Francês), so a reverse lookup from name to
        /// code is ambiguous.
        /// </summary>
        public static Dictionary<string, string> GetGruposRecrutamento()
        {
            return new Dictionary<string, string>
            {
                { "100", "Educação Pré-Escolar" },
                { "110", "Ensino Básico - 1º Ciclo" },
                { "120", "Inglês (1.º ciclo do ensino básico)" },
                { "200", "Português e Estudos Sociais/História" },
                { "210", "Português e Francês" },
                { "220", "Português e Inglês" },
                { "230", "Matemática e Ciências da Natureza" },
                { "240", "Educação Visual Tecnológica" },
                { "250", "Educação Musical" },
                { "260", "Educação Física" },
                { "290", "Educação Moral e Religião Católica" },
                { "300", "Português" },
                { "310", "Latim e Grego" },
                { "320", "Francês" },
                { "330", "Inglês" },
                { "340", "Alemão" },
                { "350", "Espanhol" },
                { "360", "Língua Gestual Portuguesa" },
                { "400", "História" },
                { "410", "Filosofia" },
                { "420", "Geografia" },
                { "430", "Economia e Contabilidade" },
                { "500", "Matemática" },
                { "510", "Física e Química" },
                { "520", "Biologia e Geologia" },
                { "530", "Educação Tecnológica" },
                { "540", "Electrotecnia" },
                { "550", "Informática" },
                { "560", "Ciências Agro-pecuárias" },
                { "600", "Artes Visuais" },
                { "610", "Música" },
                { "620", "Educação Física" },
                { "840", "Italiano" },
                { "850", "Mandarim" },
                { "888", "TEF" },
                { "910", "Educação Especial 1" },
                { "920", "Educação Especial 2" },
                { "930", "Educação Especial 3" },
                { "D01", "Dança Clássica" },
                { "D02", "Dança Moderna" },
                { "D03", "Dança Contemporânea" },
                { "D04", "Criação Coreográfica" },
                { "D05", "Danças Tradicionais" },
                { "D06", "Música" },
                { "D07", "Expressões" },
                { "D08", "Produção" },
                { "D09", "História das Artes" },
                { "M01", "Acordeão" },
                { "M02", "Alaúde" },
                { "M03", "Bandolim" },
                { "M04", "Clarinete" },
                { "M05", "Clavicórdio" },
                { "M06", "Contrabaixo" },
                { "M07", "Cravo" },
                { "M08", "Fagote" },
                { "M09", "Flauta Transversal" },
                { "M10", "Flauta de Bisel" },
                { "M11", "Guitarra" },
                { "M12", "Guitarra Portuguesa" },
                { "M13", "Harpa" },
                { "M14", "Oboé" },
                { "M15", "Órgão" },
                { "M16", "Percussão" },
                { "M17", "Piano" },
                { "M18", "Saxofone" },
                { "M19", "Trombone" },
                { "M20", "Trompa" },
                { "M21", "Trompete" },
                { "M22", "Tuba" },
                { "M23", "Violeta/Viola de Arco" },
                { "M24", "Violino" },
                { "M25", "Violoncelo" },
                { "M26", "Canto" },
                { "M27", "Canto Gregoriano" },
                { "M28", "Formação Musical" },
                { "M29", "Análise e Técnicas de Composição" },
                { "M30", "História da Música" },
                { "M31", "Acústica" },
                { "M32", "Música de Conjunto" },
                { "M33", "Alemão" },
                { "M34", "Italiano" },
                { "M35", "Latim" },
                { "M36", "Francês" },
                { "M37", "Ballet" },
                { "M38", "Instrumentos Tradicionais" }
            };
        }
    }
}
