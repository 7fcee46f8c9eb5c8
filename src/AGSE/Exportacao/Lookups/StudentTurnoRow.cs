/*
 * Holds one enrolment line of a shift and decides, by calendar day, whether the student was
 * present on a lesson date.
 */
using System;
using galnevex.Integrations.IGEFE.RCA.Common;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;

namespace galnevex.Integrations.AGSE.Exportacao.Lookups
{
	/// <summary>
	/// A row of the students query of LessonSummaryDataLoader.GetAlunosPorTurno
	/// </summary>
	public class StudentTurnoRow
	{
		public int FK_OfertaTurno { get; set; }
		public int App { get; set; }
		public int FK_Aluno { get; set; }
		public int pk_linhamatricula { get; set; }
		public DateTime? DataMatricula { get; set; }
		public DateTime? DataSaida { get; set; }

		/// <summary>
		/// A student enrolled after the lesson day is excluded. An exit on the lesson day itself
		/// also excludes, because the exit must be strictly later.
		/// </summary>
		internal bool EsteveNaAula( DateTime dataAula )
		{
			if ( DataMatricula != null && DataMatricula.Value.Date > dataAula.Date ) return false;
			return DataSaida == null || DataSaida.Value.Date > dataAula.Date;
		}
	}
}
