using System;

namespace InovarServices
{
    /// <summary>Identification document types (the codes kept in IdentAluno.Id_TipoDocIdent and Me_TipoIdentificacao.Cod).</summary>
    public enum TipoIdentificacaoEnum
    {
        /// <summary>
        /// BI and BilheteIdentidade share 1, AutorizacaoResidencia and TituloResidencia share 4;
        /// ToString on those values may return either name, so compare values, not names.
        /// </summary>
        NaoPreenchido = 0,
        BI = 1,
        BilheteIdentidade = 1,
        Passaporte = 2,
        Certidao = 3,
        AutorizacaoResidencia = 4,
        TituloResidencia = 4,
        CartaoCidadao = 5,
        CartaoCidadaoNovo = 6,
        /// <summary>
        /// Outro is 9, so codes 7 and 8 cast to unnamed values.
        /// </summary>
        Outro = 9
    }

    /// <summary>NIFs of schools named in code.</summary>
    public static partial class NIFs
    {
        /// <summary>
        /// Any use of these constants compiles with an obsolete warning.
        /// </summary>
        [Obsolete("NIF de escola fixo no código")]
        public const string EscolasAltaTro = "600079643";

        [Obsolete("NIF de escola fixo no código")]
        public const string CymeRix = "600080200";
    }

    /// <summary>Progress of a long job, as the site shows it: the last percentage and message.</summary>
    public class ProgressReporter
    {
        public int Percentagem { get; private set; }

        public string Mensagem { get; private set; }

        public void ReportProgress(int percentagem, string mensagem)
        {
            Percentagem = percentagem;
            Mensagem = mensagem;
        }

        public void ReportProgress(int feitos, int total, string mensagem)
        {
            // Integer division rounds down: 1 of 3 gives 33. A total of zero or less reports 100.
            ReportProgress(total <= 0 ? 100 : feitos * 100 / total, mensagem);
        }
    }
}
