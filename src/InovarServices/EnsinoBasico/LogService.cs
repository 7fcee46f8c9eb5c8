/*
 * Writes one row per user action to the log table, stamped with the current time. Every SetLog on
 * an instance records the same user and IP, both given once to the constructor.
 */
using System;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The users' action log (table Logs of the regular database).</summary>
    public partial class LogService
    {
        private readonly string _utilizador;
        private readonly string _ip;

        public LogService(string utilizador, string ip)
        {
            _utilizador = utilizador;
            _ip = ip;
        }

        public void SetLog(string accao, string descricao)
        {
            // DateTime.Now is the server's local time, not UTC.
            SQL.X(BdItem.Regular, "INSERT INTO Logs (Data, Utilizador, IP, Accao, Descricao) VALUES (@data, @utilizador, @ip, @accao, @descricao)",
                SQL.Parameter("data", DateTime.Now), SQL.Parameter("utilizador", _utilizador), SQL.Parameter("ip", _ip),
                SQL.Parameter("accao", accao), SQL.Parameter("descricao", descricao));
        }
    }
}
