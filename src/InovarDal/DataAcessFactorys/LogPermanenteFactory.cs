/*
 * Writes one permanent log line to the identity database, stamped with the local server clock at
 * the moment of the call.
 */
using System;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarDal.DataAcessFactorys
{
    /// <summary>The permanent log (table LogPermanente of the identity database).</summary>
    public static partial class LogPermanenteFactory
    {
        public static void Save(string utilizador, string texto, string origem)
        {
            // Null arguments are stored as database NULL through SQL.Parameter.
            SQL.X(BdItem.Ident, "INSERT INTO LogPermanente (Data, Utilizador, Texto, Origem) VALUES (@data, @utilizador, @texto, @origem)",
                SQL.Parameter("data", DateTime.Now), SQL.Parameter("utilizador", utilizador), SQL.Parameter("texto", texto), SQL.Parameter("origem", origem));
        }
    }
}
