using System.Linq;

namespace galnevex.Services.Validacao
{
    public static partial class ValidacaoDocumentos
    {
        /// <summary>Cartão de Cidadão: 12 characters (8 digits, check digit, 2 letters or digits, check digit), Luhn over base 36.</summary>
        public static bool CcValido(string cc)
        {
            var v = Limpar(cc).ToUpperInvariant();
            if (v.Length != 12 || !v.Take(9).All(char.IsDigit) || !char.IsDigit(v[11]) || !v.All(char.IsLetterOrDigit)) return false;
            int soma = 0;
            bool segundo = false;
            // From the right, the value of every second character is doubled.
            for (int i = v.Length - 1; i >= 0; i--)
            {
                // Letters take base 36 values: A is 10 and Z is 35.
                int valor = char.IsDigit(v[i]) ? v[i] - '0' : v[i] - 'A' + 10;
                if (segundo)
                {
                    valor *= 2;
                    if (valor > 9) valor -= 9;
                }
                soma += valor;
                segundo = !segundo;
            }
            return soma % 10 == 0;
        }

        /// <summary>Check digit of the Bilhete de Identidade (weights 9..2 over the first 8 digits, mod 11), or -1 when it cannot be computed.</summary>
        public static int DigitoBI(string bi)
        {
            var v = Limpar(bi);
            if (v.Length < 8 || v.Length > 9 || !v.All(char.IsDigit)) return -1;
            int soma = 0;
            for (int i = 0; i < 8; i++) soma += (v[i] - '0') * (9 - i);
            int digito = 11 - soma % 11;
            // For a sum of 100 the remainder is 1 and 11 - 1 = 10, so the digit is 0. A remainder
            // of 0 also gives 0.
            return digito >= 10 ? 0 : digito;
        }

        /// <summary>N.º de utente (SNS): 9 digits.</summary>
        public static bool SnsValido(string sns)
        {
            // This is not passed through Limpar, so separators or spaces make it invalid.
            return sns != null && sns.Length == 9 && sns.All(char.IsDigit);
        }
    }
}
