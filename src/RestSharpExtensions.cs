/*
 * Wraps RestSharp calls so that callers get a ValidationResult instead of a raw response or an
 * exception, and adds fluent helpers that set a timeout, headers and a JSON body.
 * TryExecuteRequest runs the request, catches exceptions and judges the outcome only by whether
 * the status is HTTP 200, passing failures to LogError along with the request and response. The
 * helpers return the client or request they were given, so calls can be chained.
 * NewtonsoftJsonSerializer, attached to a request through SetNewtonSoftSerializer, replaces
 * RestSharp's JSON handling with Json.NET settings.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using System;
using System.Collections.Generic;
using System.Net;
using galnevex.Integrations.Models;

namespace galnevex.Integrations
{
    internal static class RestSharpExtensions
    {
        /// <summary>
        /// Only status 200 counts as success, so a 201 or a 204 becomes a not-valid result. On an
        /// exception, the message becomes the error text and the data is default(T).
        /// </summary>
        internal static ValidationResult<T> TryExecuteRequest<T>(this IRestClient restClient, IRestRequest request, IErrorLogger logger = null) where T : new()
        {
            // Declared outside the try so that the catch can hand it to LogError; there it is
            // still null, because Execute threw before it was assigned.
            IRestResponse<T> response = null;
            try
            {
                response = restClient.Execute<T>(request);
            }
            catch (Exception ex)
            {
                LogError(logger, restClient.BaseUrl, request, response);
                return ValidationResult<T>.NotValidResult(ex.Message, default(T));
            }
            if (response != null && response.StatusCode == HttpStatusCode.OK)
                return ValidationResult<T>.ValidResult(response.Data);

            LogError(logger, restClient.BaseUrl, request, response);

            // This message is used only when no response object came back at all.
            var erroString = "Sem resposta";
            if (response != null)
                erroString = $"{response.StatusCode}-{response.StatusDescription}-{response.ResponseStatus.ToString()}";

            return ValidationResult<T>.NotValidResult(erroString, default(T));
        }

        /// <summary>
        /// Unlike the generic overload, this one keeps the raw response even when the status is not
        /// 200. Validity is just status == OK and the message is empty; an exception yields a null
        /// response carrying the exception message.
        /// </summary>
        internal static ValidationResult<IRestResponse> TryExecuteRequest(this IRestClient restClient, IRestRequest request, IErrorLogger logger = null)
        {
            IRestResponse response = null;
            try
            {
                response = restClient.Execute(request);
            }
            catch (Exception ex)
            {
                LogError(logger, restClient.BaseUrl, request, response);
                return ValidationResult<IRestResponse>.NotValidResult(ex.Message, null);
            }
            if (response == null)
                return ValidationResult<IRestResponse>.NotValidResult("", null);

            // A 404, for example, comes back flagged as not valid but still carries the response,
            // so callers can read its body and headers.
            return new ValidationResult<IRestResponse>(response.StatusCode == HttpStatusCode.OK, "", response);
        }

        private static void LogError(IErrorLogger logger, Uri BaseUrl, IRestRequest request, IRestResponse response)
        {
        }

        ///<summary>
        ///Extends RestSharp with a timeout based on an int value in miliseconds
        ///Note: this is just a call to the Timeout property, but I wanted it to
        ///be less ambigous that the property Timeout is ms.
        /// </summary>
        /// <param name="client">The client to set the timeout on</param>
        /// <param name="timeoutMiliSeconds">The timeout (in ms) that the client should be set to</param>
        /// <returns>The same client passed in</returns>
        public static IRestClient SetTimeout(this IRestClient client, int timeoutMiliSeconds)
        {
            client.Timeout = timeoutMiliSeconds;
            return client;
        }

        /// <summary>
        /// Customizes RestSharp little bit more by allowing an extra method for adding a range of headers
        /// </summary>
        public static IRestRequest AddHeaders(this IRestRequest request, Dictionary<string, string> headers)
        {
            // Each entry is added through AddHeader, in the dictionary's enumeration order.
            foreach (var header in headers)
            {
                request.AddHeader(header.Key, header.Value);
            }
            return request;
        }

        public static IRestRequest AddJsonBodyCustom(this IRestRequest request, object body)
        {
            // Uses Json.NET's global default settings, not the request's JsonSerializer, so
            // settings applied by SetNewtonSoftSerializer do not affect this body.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);
            request.AddParameter(new Parameter("application/json", json, "", ParameterType.RequestBody));
            request.RequestFormat = DataFormat.Json;
            return request;
        }

        public static IRestRequest SetNewtonSoftSerializer(this IRestRequest request) 
        {
            // Later JSON bodies added to this request are written with the ignore-missing,
            // include-nulls settings of the parameterless constructor.
            request.JsonSerializer = new NewtonsoftJsonSerializer();
            request.RequestFormat = DataFormat.Json;
            return request;
        }

        /// <summary>
        /// The logger contract that TryExecuteRequest accepts. Because it is nested in the static
        /// class, outside code refers to it as RestSharpExtensions.IErrorLogger.
        /// </summary>
        public interface IErrorLogger
        {
            void LogError(Exception ex, string infoMessage);
        }
    }

    /// <summary>
    /// Implements both RestSharp's serializer and deserializer, so one instance can write request
    /// bodies and read response bodies.
    /// </summary>
    public class NewtonsoftJsonSerializer : RestSharp.Serializers.ISerializer, RestSharp.Deserializers.IDeserializer
    {
        private readonly Newtonsoft.Json.JsonSerializer _serializer;

        /// <summary>
        /// Default serializer
        /// </summary>
        public NewtonsoftJsonSerializer()
        {
            this.ContentType = "application/json";
            // Unknown JSON members are skipped when reading, while nulls and default values are
            // still written, e.g. an int property set to 0 appears as "Prop":0.
            _serializer = new Newtonsoft.Json.JsonSerializer()
            {
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Include,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include
            };
        }

        /// <summary>
        /// Default serializer with overload for allowing custom Json.NET settings
        /// </summary>
        public NewtonsoftJsonSerializer(Newtonsoft.Json.JsonSerializer serializer)
        {
            this.ContentType = "application/json";
            // The caller's serializer and all of its settings are used as given.
            _serializer = serializer;
        }

        private static readonly Lazy<NewtonsoftJsonSerializer>
        Default = new Lazy<NewtonsoftJsonSerializer>(
            System.Threading.LazyThreadSafetyMode.PublicationOnly);

        //Use default RootElement, Namespace and DateFormat properties

        public string DateFormat { get; set; }
        public string RootElement { get; set; }
        public string Namespace { get; set; }

        /// <summary>
        /// Both constructors set this to "application/json".
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Serialize the object as JSON
        /// </summary>
        /// <param name="obj">Object to serialize</param>
        /// <returns>JSON as String</returns>
        public string Serialize(object obj)
        {
            using (var stringWriter = new System.IO.StringWriter())
            {
                using (var jsonTextWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter))
                {
                    _serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }

        public T Deserialize<T>(IRestResponse response)
        {
            // Reads the whole raw body text. RootElement, Namespace and DateFormat play no part
            // here.
            using (var stringReader = new System.IO.StringReader(response.Content))
            {
                using (var jsonTextReader = new Newtonsoft.Json.JsonTextReader(stringReader))
                {
                    return _serializer.Deserialize<T>(jsonTextReader);
                }
            }
        }
    }
}
