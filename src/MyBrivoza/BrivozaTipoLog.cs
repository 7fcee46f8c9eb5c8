/*
 * Log outcome codes 0 to 3; Sucesso is the default value.
 */
namespace galnevex.Integrations.MyBrivoza
{
	public enum BrivozaTipoLog
	{
		Sucesso = 0,
		Corrigir = 1,
		EmCurso = 2,
		Insucesso = 3,
	}
}
