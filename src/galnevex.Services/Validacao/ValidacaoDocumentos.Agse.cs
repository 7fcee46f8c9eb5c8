using System.Linq;

namespace galnevex.Services.Validacao
{
    public static partial class ValidacaoDocumentos
    {
        /// <summary>Cartão de Cidadão: 8 digits, a check digit, 2 letters or digits and a check digit (Luhn over the values, letters A=10…).</summary>
        public static bool CcValido(string cc)
        {
            var limpo = Limpar(cc).ToUpperInvariant();
            if (limpo.Length != 12 || !limpo.All(char.IsLetterOrDigit)) return false;
            int soma = 0;
            for (int i = limpo.Length - 1, n = 0; i >= 0; i--, n++)
            {
                int v = char.IsDigit(limpo[i]) ? limpo[i] - '0' : limpo[i] - 'A' + 10;
                if (n % 2 == 1) { v *= 2; if (v > 9) v -= 9; }
                soma += v;
            }
            return soma % 10 == 0;
        }

        /// <summary>The check digit of a BI number (mod 11 over its first 8 digits), or -1.</summary>
        public static int DigitoBI(string bi)
        {
            var limpo = (bi ?? "").Trim();
            if (limpo.Length < 8 || !limpo.All(char.IsDigit)) return -1;
            int soma = 0;
            for (int i = 0; i < 8; i++) soma += (limpo[i] - '0') * (9 - i);
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>SNS user number: 9 digits.</summary>
        public static bool SnsValido(string sns)
        {
            return sns != null && sns.Length == 9 && sns.All(char.IsDigit);
        }
    }
}
