namespace InovarMais.Core.Shared
{
    /// <summary>Names a connection: each member is a &lt;connectionStrings&gt; entry of the same name; several may point at one database.</summary>
    public enum BdItem
    {
        ADN, Administracao, Aluno, Avaliacao2, BdIdent, BdMISI, BdProfissional, BdSecundario, Config, D, DadosUnicos,
        DB_MISI, DBs, Default, E_Digital, Ensino, ESECEP, Est, Executar, GESTAO_ESCOLAR, Gestao,
        GestaoEscolar, Geral, GLOB, Global, Gops, I9, I9Global, IDENT, Ident, Identificacao, Identificadores, IGEFES,
        INOVAR_MAIS, Inovar, InovarDAL, InovarGlobal, InovarPlus, InovarProfissional, InovarRecorrente,
        Ministerio, Oferta, Pessoal, Predefinida, Professional, Profissional, ProfissionalGeral, Recorrente,
        RecorrenteGeral, Regular, RepositorioFicheiros, Security, UsrGlobal
    }
}
