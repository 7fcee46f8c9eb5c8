/*
 * Keeps one summary row per school year describing the last automatic generation of the timetable
 * grid. GravarGeracao takes the grid rows captured before generation and reads the current ones.
 * Calcular diffs the two sets by timetable id, and Gravar writes the counts with a timestamp. Get
 * reads that row back, turning any failure into an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;

namespace galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo
{
    // Resumo da geração automática da mancha horária
    public class ManchaHorariaEstadoService
    {
        // Último resumo gerado para o ano letivo
        public static Result<EstadoManchaHoraria> Get(int anoLetivo)
        {
            // Any failure, including a connection error, becomes a generic error result instead of
            // an exception.
            try
            {
                ManchaHorariaEstado linha;

                using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                    linha = db.Select<ManchaHorariaEstado>(x => x.AnoLetivo == anoLetivo).FirstOrDefault();

                // With no row for the year the result is still successful but its value is null,
                // so callers must treat "never generated" separately from an error.
                return Result<EstadoManchaHoraria>.FromOk(linha == null ? null : new EstadoManchaHoraria()
                {
                    DataGeracao = linha.DataGeracao,
                    TotalHorarios = linha.TotalHorarios,
                    TotalAlterados = linha.TotalAlterados,
                    TotalNovos = linha.TotalNovos,
                    TotalApagados = linha.TotalApagados
                });
            }
            catch
            {
                return Result<EstadoManchaHoraria>.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Has no try of its own: exceptions reach the caller, and GravarGeracao catches them.
        /// </summary>
        internal static void Gravar(int anoLetivo, EstadoManchaHoraria totais, DateTime data, string user, string ip)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Reuses the year's existing row or starts a new one, so each year keeps a single
                // summary that each generation overwrites.
                var linha = db.Select<ManchaHorariaEstado>(x => x.AnoLetivo == anoLetivo).FirstOrDefault() ?? new ManchaHorariaEstado() { AnoLetivo = anoLetivo };

                linha.DataGeracao = data;
                linha.TotalHorarios = totais.TotalHorarios;
                linha.TotalAlterados = totais.TotalAlterados;
                linha.TotalNovos = totais.TotalNovos;
                linha.TotalApagados = totais.TotalApagados;

                // OrmLite Save inserts or updates depending on whether the row already has its
                // key.
                db.Save(linha, InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250));
            }
        }

        // Grava o resumo da última geração, comparando com o estado anterior
        internal static void GravarGeracao(int anoLetivo, List<ManchaHoraria> antes, string user, string ip)
        {
            try
            {
                // The "after" state is read here, so this must run once generation has finished,
                // with antes captured before it started.
                Gravar(anoLetivo, Calcular(antes, HorarioBaseManagerService.GetAtuais(anoLetivo)), DateTime.Now, user, ip);
            }
            catch (Exception ex)
            {
                // O resumo é informativo: nunca pode falhar a geração
                galnevex.Integrations.AGSE.HorariosImportacaoService.RegistarErro(anoLetivo, user, ip, ex, "ErroEstadoGeracao");
            }
        }

        // Compara o estado da mancha antes e depois da geração
        internal static EstadoManchaHoraria Calcular(List<ManchaHoraria> antes, List<ManchaHoraria> depois)
        {
            var idsAntes = IdsPorHorario(antes);
            var idsDepois = IdsPorHorario(depois);

            // Example: before A:{1,2}, B:{3} and after A:{1,4}, C:{5} give TotalHorarios 2,
            // TotalNovos 1 (C), TotalApagados 1 (B) and TotalAlterados 1 (A). Only timetables
            // present on both sides can count as altered.
            return new EstadoManchaHoraria()
            {
                TotalHorarios = idsDepois.Count,
                TotalNovos = idsDepois.Keys.Count(h => !idsAntes.ContainsKey(h)),
                TotalApagados = idsAntes.Keys.Count(h => !idsDepois.ContainsKey(h)),
                TotalAlterados = idsDepois.Count(kv => idsAntes.ContainsKey(kv.Key) && !idsAntes[kv.Key].SetEquals(kv.Value))
            };
        }

        private static Dictionary<String, HashSet<int>> IdsPorHorario(List<ManchaHoraria> manchas)
        {
            // Only row ids are kept per IdHorario, so a row whose other fields change but whose id
            // stays the same does not count as altered.
            return manchas.GroupBy(x => x.IdHorario).ToDictionary(g => g.Key, g => new HashSet<int>(g.Select(x => x.Id)));
        }
    }
}
