namespace InovarDal.DataStructRegular
{
    public partial class ConfigTurmaAvaliacaoSemestres
    {
        /// <summary>The evaluation organisation (IdentOrmModel.Organizacao) the class follows.</summary>
        public int IdOrganizacao { get; set; }
    }
}
