/*
 * Keeps a single access key as a persisted model under a fixed key. SaveAccessKey wraps the raw
 * string in the model and overwrites the stored value. GetAccessKey reads it back with no default
 * instance, unlike the Kaizen config lookup.
 */
using InovarDal.Utils;
using RestSharp;

namespace galnevex.Integrations.MiddlewareAI
{
    public class MiddlewareAIAccessKeyService
    {
        private const string ModelPersistenceKey = "MiddlewareAI_AccessKey";
        public class MiddlewareAIAccessKey
        {
            public string Key { get; set; }
        }

        public static MiddlewareAIAccessKey GetAccessKey()
        {
            return NewModelPersistence.DeSerializeModel<MiddlewareAIAccessKey>(ModelPersistenceKey);
        }

        public static void SaveAccessKey(string key)
        {
            // The key is not validated; a null or empty value is stored as given.
            var accessKey = new MiddlewareAIAccessKey();
            accessKey.Key = key;
            NewModelPersistence.SerializeModel(accessKey, ModelPersistenceKey);
        }
    }
}
