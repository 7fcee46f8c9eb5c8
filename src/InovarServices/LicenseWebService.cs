/*
 * Asks a remote licence server about a school's licence and returns the outcome as a
 * LicenseEstado. GetEstadoLicenca loads the school and posts its code, NIF and the major version
 * as JSON. It then maps the answer's state text onto LicenseWeb.State. A reply that is not 200 or
 * a thrown exception leaves the licence invalid and not valid, with a message explaining why.
 * AnonimizadorBDs separately checks whether a database has been anonymised.
 */
using System;
using System.Configuration;
using InovarDal.DALIDENT;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using RestSharp;

namespace InovarServices
{
    /// <summary>Asks the Inovar licence server (<c>Licencas:BaseUrl</c>) the state of the school's licence.</summary>
    public partial class LicenseWebService
    {
        public partial class Licenca
        {
            /// <summary>
            /// Starts as invalid, so any early return reports an invalid licence unless the
            /// server's answer sets another state.
            /// </summary>
            public LicenseWeb.State LicenseState { get; set; } = LicenseWeb.State.invalid;
            public string Mensagem { get; set; }
        }

        public partial class LicenseEstado
        {
            public Licenca Licenca { get; set; } = new Licenca();
            public bool LicencaValida { get; set; }
        }

        private partial class RespostaLicenca
        {
            public string estado { get; set; }
            public bool valida { get; set; }
            public string mensagem { get; set; }
        }

        /// <summary>The licence of the school for that major version; without an answer it is not valid.</summary>
        public LicenseEstado GetEstadoLicenca(int idEscola, int versaoMajor)
        {
            var estado = new LicenseEstado();
            try
            {
                var escola = new Escola(idEscola);
                var client = new RestClient(ConfigurationManager.AppSettings["Licencas:BaseUrl"] ?? "https://licencas.inovarmais.pt/");
                var request = new RestRequest("api/licencas/estado", Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(new { codigoEscola = escola.CodigoEscola, nif = escola.Nif, versao = versaoMajor }), ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Only a completed request answered with exactly 200 is read; e.g. a 201 or 204 is
                // also treated as no answer.
                if (response.ResponseStatus != ResponseStatus.Completed || (int)response.StatusCode != 200)
                {
                    estado.Licenca.Mensagem = "Sem resposta do servidor de licenças (" + (int)response.StatusCode + ").";
                    return estado;
                }
                var resposta = JsonConvert.DeserializeObject<RespostaLicenca>(response.Content);
                LicenseWeb.State state;
                // Enum.TryParse is case-sensitive here, so "Used" or an unknown text becomes
                // invalid; a numeric text such as "1" also parses, giving used.
                estado.Licenca.LicenseState = Enum.TryParse(resposta.estado, out state) ? state : LicenseWeb.State.invalid;
                estado.Licenca.Mensagem = resposta.mensagem;
                // LicencaValida is taken from the answer's own flag, separately from the parsed
                // state.
                estado.LicencaValida = resposta.valida;
            }
            catch (Exception e)
            {
                // Any exception, including one from loading the school, keeps the defaults of an
                // invalid, not-valid licence.
                estado.Licenca.Mensagem = e.Message;
            }
            return estado;
        }
    }

    /// <summary>Whether a database was anonymised (its AnonimizacaoBD table has a row): such data are never sent out.</summary>
    public static partial class AnonimizadorBDs
    {
        public static bool JaCorreu(BdItem bd)
        {
            // One row or more in the table counts as anonymised.
            return InovarMais.Core.Extensions.Data.DataExtensions.FirstCell(InovarMais.Core.SQL.Q(bd, "SELECT COUNT(*) FROM AnonimizacaoBD"), 0) > 0;
        }
    }
}
