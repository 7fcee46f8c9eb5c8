/*
 * Shared base for the MyBrivoza services, holding the mapping from the local
 * identification-document type id to the MyBrivoza document type.
 */
using InovarServices;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaServiceBase
    {
        /// <summary>
        /// Casts the int to TipoIdentificacaoEnum and maps five known types. Outro and any id
        /// outside those cases return null, which callers such as BuildObjectosApi turn into 0.
        /// </summary>
        internal static MyBrivozaApiIdentificationDocumentType? GetTipoDocumentoBrivoza(int idTipoDocIdent)
        {
        switch ((TipoIdentificacaoEnum)idTipoDocIdent)
        {
            case TipoIdentificacaoEnum.CartaoCidadao: return MyBrivozaApiIdentificationDocumentType.CC;
            case TipoIdentificacaoEnum.BilheteIdentidade: return MyBrivozaApiIdentificationDocumentType.BI;
            case TipoIdentificacaoEnum.Certidao: return MyBrivozaApiIdentificationDocumentType.CertidaoPermantente;
            case TipoIdentificacaoEnum.Passaporte: return MyBrivozaApiIdentificationDocumentType.Passaporte;
            case TipoIdentificacaoEnum.AutorizacaoResidencia: return MyBrivozaApiIdentificationDocumentType.AutorizacaoResidencia;
            case TipoIdentificacaoEnum.Outro: return null;
        }

            return null;
        }

    }
}
