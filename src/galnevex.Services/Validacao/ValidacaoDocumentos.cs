using System.Linq;

namespace galnevex.Services.Validacao
{
    /// <summary>Checks of Portuguese document numbers.</summary>
    public static partial class ValidacaoDocumentos
    {
        /// <summary>True for a non-empty text of zeros only.</summary>
        public static bool SoZeros(string valor)
        {
            return !string.IsNullOrEmpty(valor) && valor.All(c => c == '0');
        }

        /// <summary>The number without spaces, dots and dashes; "" for null.</summary>
        public static string Limpar(string valor)
        {
            return new string((valor ?? "").Where(c => !char.IsWhiteSpace(c) && c != '.' && c != '-').ToArray());
        }

        /// <summary>NIF: 9 digits, mod 11 check digit.</summary>
        public static bool NifValido(string nif)
        {
            if (nif == null || nif.Length != 9 || !nif.All(char.IsDigit)) return false;
            int soma = 0;
            for (int i = 0; i < 8; i++) soma += (nif[i] - '0') * (9 - i);
            int resto = soma % 11;
            int controlo = resto < 2 ? 0 : 11 - resto;
            return controlo == nif[8] - '0';
        }

        /// <summary>NISS: 11 digits, weighted by the primes 29, 23, 19, 17, 13, 11, 7, 5, 3, 2; check digit 9 - sum mod 10.</summary>
        public static bool NissValido(string niss)
        {
            if (niss == null || niss.Length != 11 || !niss.All(char.IsDigit)) return false;
            int[] pesos = { 29, 23, 19, 17, 13, 11, 7, 5, 3, 2 };
            int soma = 0;
            for (int i = 0; i < 10; i++) soma += (niss[i] - '0') * pesos[i];
            return 9 - soma % 10 == niss[10] - '0';
        }
    }
}
