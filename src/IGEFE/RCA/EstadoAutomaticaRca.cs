/*
 * Holds the persisted state of the automatic RCA export as plain fields and moves it to and from
 * the preference store. Ler builds a new instance by reading every field under its own key. Gravar
 * writes every field back under the same keys. A caller reads, changes fields, then saves; changes
 * made without calling Gravar are not stored.
 */
using InovarServices;
using ServiceStack;
using System;

namespace galnevex.Integrations.IGEFE.RCA
{
    /// <summary>
    /// Persistência do estado do autosave RCA: datas de conclusão, tentativa do dia e reforço
    /// setembro/outubro.
    /// </summary>
    internal class EstadoAutomaticaRca
    {
        internal DateTime ConclusaoDiaria;
        internal DateTime ConclusaoSemanal;
        internal DateTime UltimaTentativa;
        /// <summary>
        /// This count is kept alongside UltimaTentativa; this class only stores it and never resets
        /// or checks it.
        /// </summary>
        internal int TentativasNoDia;
        internal DateTime UltimoMesFechado;
        internal DateTime SetembroEnviado;
        internal DateTime SetembroUltimaTentativa;
        internal DateTime OutubroEnviado;
        internal DateTime OutubroUltimaTentativa;

        /// <summary>
        /// Every key except the last-closed-month one starts with this prefix. Ler and Gravar must
        /// build identical key strings, or saved values will not be read back.
        /// </summary>
        private const string Prefixo = "IGEFE_RCA_Automatica_";
        // Reforços setembro/outubro: sufixo de versão das chaves.
        private const string VersaoSetembro = "_4";
        /// <summary>
        /// Stored without Prefixo, so this key's name stays fixed even if Prefixo changes.
        /// </summary>
        private const string ChaveUltimoMesFechado = "IGEFE_RCA_Semanal_UltimoMesFechado";

        internal static EstadoAutomaticaRca Ler() => new EstadoAutomaticaRca
        {
            ConclusaoDiaria = PreferenceService.Get<DateTime>(Prefixo + "ConclusaoDiaria"),
            ConclusaoSemanal = PreferenceService.Get<DateTime>(Prefixo + "ConclusaoSemanal"),
            UltimaTentativa = PreferenceService.Get<DateTime>(Prefixo + "UltimaTentativa"),
            TentativasNoDia = PreferenceService.Get<int>(Prefixo + "TentativasNoDia"),
            UltimoMesFechado = PreferenceService.Get<DateTime>(ChaveUltimoMesFechado),
            SetembroEnviado = PreferenceService.Get<DateTime>(Prefixo + "SetembroEnviado" + VersaoSetembro),
            SetembroUltimaTentativa = PreferenceService.Get<DateTime>(Prefixo + "SetembroUltimaTentativa" + VersaoSetembro),
            OutubroEnviado = PreferenceService.Get<DateTime>(Prefixo + "OutubroEnviado" + VersaoSetembro),
            OutubroUltimaTentativa = PreferenceService.Get<DateTime>(Prefixo + "OutubroUltimaTentativa" + VersaoSetembro)
        };

        internal void Gravar()
        {
            PreferenceService.Save(Prefixo + "ConclusaoDiaria", ConclusaoDiaria);
            PreferenceService.Save(Prefixo + "ConclusaoSemanal", ConclusaoSemanal);
            PreferenceService.Save(Prefixo + "UltimaTentativa", UltimaTentativa);
            PreferenceService.Save(Prefixo + "TentativasNoDia", TentativasNoDia);
            PreferenceService.Save(ChaveUltimoMesFechado, UltimoMesFechado);
            PreferenceService.Save(Prefixo + "SetembroEnviado" + VersaoSetembro, SetembroEnviado);
            PreferenceService.Save(Prefixo + "SetembroUltimaTentativa" + VersaoSetembro, SetembroUltimaTentativa);
            PreferenceService.Save(Prefixo + "OutubroEnviado" + VersaoSetembro, OutubroEnviado);
            PreferenceService.Save(Prefixo + "OutubroUltimaTentativa" + VersaoSetembro, OutubroUltimaTentativa);
        }
    }
}
