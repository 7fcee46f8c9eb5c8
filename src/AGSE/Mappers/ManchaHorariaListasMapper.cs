/*
 * Static lookup tables mapping integer codes to Portuguese labels for absence reasons, teacher
 * types, event types, event regimes and active/inactive states. Each method builds a new
 * dictionary on every call.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Mappers
{
    public class ManchaHorariaListasMapper
    {
        /// <summary>
        /// Codes run from 1 to 21 with no gaps, and 21 is the catch-all "Outros".
        /// </summary>
        public static Dictionary<int, string> GetMotivos()
        {
            return new Dictionary<int, string>
            {
                { 1, "Apoio à família" },
                { 2, "Casamento" },
                { 3, "Falecimento de familiar" },
                { 4, "Férias" },
                { 5, "Formação" },
                { 6, "Greve" },
                { 7, "JNE" },
                { 8, "Trabalhador-estudante" },
                { 9, "Transferência de escola" },
                { 10, "Dever cívico" },
                { 11, "Atividade sindical" },
                { 12, "Doença ou outro motivo medico" },
                { 13, "Parentalidade" },
                { 14, "Gravidez de risco" },
                { 15, "Suspensão preventiva" },
                { 16, "Pena disciplinar de suspensão" },
                { 17, "Exercício de funções noutra entidade ou serviço" },
                { 18, "Dispensa sindical (a tempo inteiro)" },
                { 19, "Licença sem vencimento" },
                { 20, "Mandato eletivo (a tempo inteiro)" },
                { 21, "Outros" }
            };
        }

        /// <summary>
        /// Like the other methods here, it returns a fresh dictionary on each call, so changes made
        /// by one caller do not reach another. Unknown codes need TryGetValue or ContainsKey,
        /// because the indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> GetTiposDocente()
        {
            return new Dictionary<int, string>
            {
                { 1, "Docente titular" },
                { 2, "Docente substituição" }
            };
        }

        public static Dictionary<int, string> GetTiposEvento()
        {
            return new Dictionary<int, string>
            {
                { 1, "Aula" },
                { 2, "Reunião" }
            };
        }

        public static Dictionary<int, string> GetRegimesEvento()
        {
            return new Dictionary<int, string>
            {
                { 1, "Normal" },
                { 2, "Hora extraordinária" }
            };
        }

        public static Dictionary<int, string> GetEstados()
        {
            return new Dictionary<int, string>
            {
                { 1, "Ativo" },
                { 2, "Inativo" }
            };
        }
    }
}
