namespace galnevex.Services.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>Trim that takes null (gives null): InovarMais.Core's CollectionExtensions.SafeTrim.</summary>
        public static string SafeTrim(this string value)
        {
            // Only forwards to the called method, so any change to the trimming rules belongs
            // there.
            return InovarMais.Core.Extensions.Collections.CollectionExtensions.SafeTrim(value);
        }
    }
}
