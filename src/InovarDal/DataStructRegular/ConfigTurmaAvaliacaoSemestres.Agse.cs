namespace InovarDal.DataStructRegular
{
    public partial class ConfigTurmaAvaliacaoSemestres
    {
        /// <summary>The organisation (C_Organizacao) the class follows.</summary>
        public int IdOrganizacao { get; set; }
    }
}
