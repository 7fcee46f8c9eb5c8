/*
 * Maps class ids to their ministry class codes. Codes are loaded with one factory call per app and
 * keyed by class id plus app, so the same id in different apps stays distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using InovarDal.DataAcessFactorys;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;

namespace galnevex.Integrations.IGEFE.RCA.Exportacao;

public class LookupCodigoTurmaME
{
    private readonly Dictionary<string, string> _hash = new();

    public LookupCodigoTurmaME(List<Tuple<int, AppItem>> idsTurmaPorApp)
    {
        foreach(var grp in idsTurmaPorApp.GroupBy(x => x.Item2))
        {
            var codigosTurma = TurmasIgefeFactory.GetCodigosDGEstE(grp.Select(x => x.Item1).ToList(), (int)grp.Key);

            foreach (CodigoTurmaDGEstE codigoTurma in codigosTurma)
                _hash[GetKey(codigoTurma.IdTurma, grp.Key)] = codigoTurma.Codigo;
        }
    }

    private static string GetKey(int idTurma, AppItem appItem)
    {
        // For example, class 42 with an app item whose integer value is 1 gives the key "42#1".
        return $"{idTurma}#{(int)appItem}";
    }

    public string GetCodigoTurmaME(int idTurma, AppItem appItem)
    {
        return _hash.Try(GetKey(idTurma, appItem));
    }
}
