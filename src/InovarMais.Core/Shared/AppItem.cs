namespace InovarMais.Core.Shared
{
    /// <summary>The Inovar applications: profissional = 1, regular = 2; names of one application share its value.</summary>
    public enum AppItem
    {
        Profissional = 1, PROFISSIONAL = 1, EnsinoProfissional = 1, MedioProfissional = 1, AppProfissional = 1, GABINETE = 1, E_Digital = 1,
        Regular = 2, GD = 2, MedioRegular = 2, AppSecundario = 2, Ident = 2,
        Identificacao = 3, Recorrente = 4, CopiaSeguranca = 6, BECNEE = 7, BE = 8, Ensino = 9,
        EnsinoBasico = 10, SiGeEnsinoBasico = 11,
        OLMatrizPrincipal = 2, OLMatrizSecundaria = 1
    }
}
