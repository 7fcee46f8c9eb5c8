using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("galnevex.Integrations.Tests")]
