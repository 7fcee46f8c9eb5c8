namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
	/// <summary>
	/// Members after Semanal take implicit values, so inserting one renumbers the rest.
	/// </summary>
	internal enum Periodicidade
	{
		Semanal = 0,
		Quinzenal,
		Unica,
		/// <summary>significa "do tipo semanal mas com horários diferentes em diferentes semanas"</summary>
		Irregular,
		SemanalComPausas,
		Semestral,
		SemanalSubstituida,
	}
}
