using System;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA.Common
{
    // Códigos internos de situação de matrícula usados na exportação RCA.
    // Estão reunidos aqui e a condição de uso é um método nomeado, nunca um literal solto numa query.
    internal static class SituacoesMatricula
    {
        /// <summary>
        /// Only ComDataNasAulas uses this, to drop transfers from the lists used for lessons.
        /// </summary>
        internal const int Transferido = 3;

        // Estão ativas, e mais nenhuma.
        internal static readonly int[] AtivasRegular = { 1, 6 };
        internal static readonly int[] AtivasProfissional = { 1 };

        // Situações com data de saída.
        internal static readonly int[] ComDataRegular = { 2, 3, 4, 10, 11 };
        /// <summary>
        /// The two courses use different codes: 6 is active only in regular, while 7 and 8 carry an
        /// exit date only in professional.
        /// </summary>
        internal static readonly int[] ComDataProfissional = { 2, 3, 4, 7, 8 };

        /// <summary>
        /// True quando a situação entra nas matrículas do regular — activa ou com data de saída.
        /// </summary>
        internal static bool SaiNasMatriculasRegular(int situacao)
        {
            return AtivasRegular.Contains(situacao) || ComDataRegular.Contains(situacao);
        }

        /// <summary>True quando a situação entra nas matrículas do profissional — activa ou com data de saída.</summary>
        internal static bool SaiNasMatriculasProfissional(int situacao)
        {
            return AtivasProfissional.Contains(situacao) || ComDataProfissional.Contains(situacao);
        }

        /// <summary>
        /// Devolve a cópia das situações "com data" sem o Transferido, para uso nas aulas.
        /// O array de origem continua intacto.
        /// </summary>
        internal static int[] ComDataNasAulas(int[] comData)
        {
            // For example, ComDataRegular gives { 2, 4, 10, 11 }. A null argument throws
            // ArgumentNullException from Where.
            return comData.Where(x => x != Transferido).ToArray();
        }
    }
}
