/*
 * Same member names and values as MyBrivozaApiCardEntityType.
 */
namespace galnevex.Integrations.MyBrivoza
{
    public enum MyBrivozaCardEntityTypeID
    {
        Aluno = 1,
        Funcionario = 2,
        Docente = 3,
    }
}
