/*
 * String keys naming correction targets, actions and fields. Because they are const, their values
 * are copied into every assembly that uses them, so changing a value requires rebuilding those
 * assemblies.
 */
namespace galnevex.Integrations.IGEFE.Menu
{
	public static class AlvosCorrecao
	{
		public const string Aluno = "Aluno";
		public const string EE = "EE";
		public const string Configuracao = "Configuracao";
	}

	public static class AcoesCorrecao
	{
		public const string EditarCampo = "EditarCampo";
		public const string EscolherDocumento = "EscolherDocumento";
		public const string EscolherNome = "EscolherNome";
		public const string Gizmox = "Gizmox";
	}

	public static class CamposCorrecao
	{
		public const string NIF = "NIF";
		public const string NISS = "NISS";
		public const string NID = "NID";
		/// <summary>
		/// Some field keys differ from their member names. For example, CodigoPostal is "CP" and
		/// PaisNascimento is "PAISNASC".
		/// </summary>
		public const string Morada = "MORADA";
		public const string CodigoPostal = "CP";
		public const string Nome = "NOME";
		public const string Nascimento = "NASCIMENTO";
		public const string Sexo = "SEXO";
		public const string Nacionalidade = "NACIONALIDADE";
		public const string PaisNascimento = "PAISNASC";
		public const string Email = "EMAIL";
		public const string SNS = "SNS";
		public const string PaisEmissor = "PAISEMISSOR";
	}
}
