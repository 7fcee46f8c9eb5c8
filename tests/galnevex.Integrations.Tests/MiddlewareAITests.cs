/*
 * Tests the access-key and sub-key services against a MiddlewareAIServer that accepts the access
 * key "acesso-escola". Each test saves an access key, asks GetOrCreateSubKey for a named sub-key,
 * and checks what the server recorded in SubKeys. Dispose stops the server before the base class
 * disposes.
 */
using System;
using galnevex.Integrations.MiddlewareAI;
using Servers.MiddlewareAI;
using Xunit;

namespace galnevex.Integrations.Tests
{
    public class MiddlewareAITests : BaseDados
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own server and
        /// an empty SubKeys.
        /// </summary>
        private readonly MiddlewareAIServer _servidor = new MiddlewareAIServer(0, "acesso-escola");

        public MiddlewareAITests()
        {
            Definir("AIMiddleware:BaseUrl", _servidor.BaseUrl);
        }

        [Fact]
        public void GetOrCreateSubKey_pede_a_sub_key_com_a_access_key_e_reutiliza_a_enquanto_valida()
        {
            // Before any access key is saved, GetAccessKey is null and GetOrCreateSubKey returns
            // null rather than throwing.
            Assert.Null(MiddlewareAIAccessKeyService.GetAccessKey());
            Assert.Null(MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromDays(30)));

            MiddlewareAIAccessKeyService.SaveAccessKey("acesso-escola");
            Assert.Equal("acesso-escola", MiddlewareAIAccessKeyService.GetAccessKey().Key);

            string subKey = MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromDays(30));

            Assert.Equal("escola-1", _servidor.SubKeys[subKey].Name);
            // A second call with the same name reuses the cached sub-key. A new name makes the
            // server issue another one, which gives two entries in total.
            Assert.Equal(subKey, MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromDays(30)));
            Assert.NotEqual(subKey, MiddlewareAISubKeyService.GetOrCreateSubKey("escola-2", TimeSpan.FromDays(30)));
            Assert.Equal(2, _servidor.SubKeys.Count);
        }

        [Fact]
        public void Uma_sub_key_a_menos_de_um_dia_de_expirar_e_renovada()
        {
            MiddlewareAIAccessKeyService.SaveAccessKey("acesso-escola");

            // A 12-hour life falls under the one-day threshold in the test name, so the next call
            // issues a new sub-key instead of reusing this one.
            string curta = MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromHours(12));

            Assert.NotEqual(curta, MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromHours(12)));
        }

        [Fact]
        public void Uma_access_key_recusada_pelo_servidor_da_erro()
        {
            MiddlewareAIAccessKeyService.SaveAccessKey("outra");

            var erro = Assert.Throws<InvalidOperationException>(() => MiddlewareAISubKeyService.GetOrCreateSubKey("escola-1", TimeSpan.FromDays(30)));

            // The HTTP 401 status ends up in the exception message, and the server stores no
            // sub-key.
            Assert.Contains("401", erro.Message);
            Assert.Empty(_servidor.SubKeys);
        }

        public override void Dispose()
        {
            // The server is disposed before base.Dispose, the reverse of the setup order.
            _servidor.Dispose();
            base.Dispose();
        }
    }
}
