using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALIDENT;

namespace InovarServices.GLOBAL_
{
    public partial class UtilService
    {
        /// <summary>The pupil's age in whole years on the date (0 when the pupil or the birth date is unknown).</summary>
        public int CalculaIdade(int idAluno, DateTime data)
        {
            var aluno = new IdentAluno(idAluno);
            // A birth year of 1900 or earlier is treated as unknown.
            if (aluno.IsNew || aluno.Nascimento.Year <= 1900)
            {
                return 0;
            }
            var idade = data.Year - aluno.Nascimento.Year;
            // A year is taken off until the birthday is reached: someone born 10 Mar 2010 is 14 −
            // 1 = 13 on 1 Mar 2024.
            return aluno.Nascimento.Date > data.AddYears(-idade) ? idade - 1 : idade;
        }

        /// <summary>The list in consecutive parts of at most <paramref name="tamanho"/> items.</summary>
        public IEnumerable<List<T>> GetSplittedList<T>(List<T> lista, int tamanho)
        {
            return InovarDal.Utils.UtilService.GetSplittedList(lista, tamanho);
        }
    }
}
