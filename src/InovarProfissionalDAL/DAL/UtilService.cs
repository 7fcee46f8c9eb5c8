namespace InovarProfissionalDAL.DAL
{
    public static partial class UtilService
    {
        /// <summary>The curricular year of a professional class: 10/11/12 shown as 1/2/3 when the school counts them so.</summary>
        public static string GetDescricaoAnoCurricular(int fkAno, bool anoCurricular123)
        {
            // With anoCurricular123, 11 gives "2º ano"; 9 or 13 keep their own number.
            if (anoCurricular123 && fkAno >= 10 && fkAno <= 12)
                return (fkAno - 9) + "º ano";
            return fkAno + "º ano";
        }
    }
}
