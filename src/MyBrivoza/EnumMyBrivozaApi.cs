/*
 * Numeric codes for document kinds, request kinds, gender and card entity types. Every value is
 * set explicitly, not by declaration order, and none of these enums defines zero.
 */
namespace galnevex.Integrations.MyBrivoza
{
	public enum MyBrivozaApiIdentificationDocumentType
	{
		CC = 3,
		BI = 4,
		Passaporte = 7,
		BI_Estrangeiro = 14,
		NISS = 5,
		NIF = 2,
		CertidaoPermantente = 10,
		AutorizacaoResidencia = 11,
		DeclaracaoAsilo = 13
	}

	public enum MyBrivozaApiRequestType
	{
		PedirCartao = 1,
		AtualizacaoDados = 2,
		SegundaVia = 3,
		VerificarEstadoCartao = 4,
	}

	public enum MyBrivozaApiGenderType
	{
		Masculino = 1,
		Feminino = 2,
	}

    public enum MyBrivozaApiCardEntityType
    {
        Aluno = 1,
        Funcionario = 2,
        Docente = 3,
    }

}
