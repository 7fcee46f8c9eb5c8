using System.Collections.Generic;

namespace InovarServices.EnsinoSecundario
{
    /// <summary>The internal codes (C_Curso.Codigo_Interno) of the secondary courses.</summary>
    public static partial class CodigosCursoSecundario
    {
        // The scientific-humanistic courses and their area: Ciências e Tecnologias, Ciências Socioeconómicas,
        // Línguas e Humanidades, Artes Visuais.
        private static readonly Dictionary<int, string> AreasCientificoHumanisticos = new Dictionary<int, string>
        {
            { 1, "CT" }, { 2, "CSE" }, { 3, "LH" }, { 4, "AV" }
        };

        private static readonly HashSet<int> Artisticos = new HashSet<int> { 640, 641, 642, 643, 644, 645, 646 };

        private static readonly HashSet<int> ArticuladosSecundario = new HashSet<int> { 648, 649 };

        /// <summary>The area of a scientific-humanistic course, or "".</summary>
        public static string AreaCientificoHumanistico(int codigoInterno)
        {
            string area;
            // Any other code, including every non-scientific-humanistic course, gives "".
            return AreasCientificoHumanisticos.TryGetValue(codigoInterno, out area) ? area : "";
        }

        public static bool IsArtistico(int codigoInterno)
        {
            // True only for the codes 640 to 646 listed in Artisticos.
            return Artisticos.Contains(codigoInterno);
        }

        public static bool IsArticuladoSecundario(int codigoInterno)
        {
            // True only for 648 and 649.
            return ArticuladosSecundario.Contains(codigoInterno);
        }
    }

    /// <summary>The courses of Decreto-Lei 91/2013 annex 28 (PIP).</summary>
    public static partial class Cursos9128
    {
        private static readonly HashSet<int> Codigos = new HashSet<int> { 9128 };

        public static bool IsCurso9128(int codigoInterno)
        {
            // Only code 9128 matches.
            return Codigos.Contains(codigoInterno);
        }
    }
}
