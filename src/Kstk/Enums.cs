/*
 * Codes for absence kinds, enrolment outcomes, teaching levels and cycle outcomes. Most members of
 * the first two enums carry Description texts for display.
 */
using System.ComponentModel;

namespace galnevex.Integrations.Kstk
{
	/// <summary>Tipo da falta cumprimento</summary>
	public enum TipoFaltas
	{
		[Description( "Injustificada" )]
		FI = 1,
		[Description( "Material" )]
		MT = 2,
		[Description( "Disciplinar" )]
		FD = 3,
		[Description( "Justificada" )]
		FJ = 4,
		[Description( "Pontualidade" )]
		FP = 5,
		[Description( "Trabalho para casa" )]
		TPC = 6,
	}

	/// <summary> Resultado da matrícula </summary>
	public enum ResultadoMatricula
	{
		[Description( "Transita" )]
		Transita = 1,
		[Description( "Não Transita" )]
		NaoTransita = 2,
		[Description( "Aprovado" )]
		Aprovado = 3,
		[Description( "Não Aprovado" )]
		NaoAprovado = 4,
		[Description( "N/A" )]
		NA = 5,
		/// <summary>
		/// AE, Pendente, SitPendente and NAE all equal 6, so these names cannot be told apart once
		/// stored or compared as numbers.
		/// </summary>
		[Description( "Admitido A Estágio" )]
		AE = 6,

		[Description( "Pendente" )]
		Pendente = 6,

		[Description( "Em Proc. Avaliação" )]
		EPA = 7,
		[Description( "Certificado Escolar" )]
		CE = 8,
		[Description( "Concluiu" )]
		Concluiu = 9,
		[Description( "Não Concluiu" )]
		NaoConcluiu = 10,
		[Description( "Admitido A Exame" )]
		AdmitidoExame = 11,
		/// <summary>
		/// Naoconcluiu repeats value 10 of NaoConcluiu, with a differently cased description.
		/// </summary>
		[Description( "Não concluiu" )]
		Naoconcluiu = 10,
		[Description( "Situação Pendente" )]
		SitPendente = 6,
		[Description( "Não Admitido A Estágio" )]
		NAE = 6,
		Sem = 12,
		Suspenso = 13,
	}

	/// <summary> Nível de ensino (FK_NivelEnsino) </summary>
	public enum NivelEnsino
	{
		PrimeiroCEB = 1,
		SegundoCEB = 2,
		PreEscolar = 4,
		Secundario = 5,
	}

	/// <summary> Resultado no fim de ciclo </summary>
	public enum ResultadoCiclo
	{
		/// <summary>
		/// These values equal the ResultadoMatricula codes 3, 4, 9 and 10.
		/// </summary>
		Aprovado = 3,
		NaoAprovado = 4,
		ConcluiuAt = 9,
		NaoConcluiAt = 10,
	}
}
